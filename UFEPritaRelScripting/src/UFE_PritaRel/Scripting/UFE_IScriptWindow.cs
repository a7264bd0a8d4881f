/*
 * Extends the console window contract with read-only access to a script file name, synchronization
 * objects, board-link scripting and an exception-message flag.
 */
namespace UFE_PritaRel.Scripting
{
    public interface UFE_IScriptWindow : UFE_IConsoleWindow
    {
        string ScriptFileName { get; }
        UFE_ScriptSynchronization ScriptSync { get; }
        PritaRel.Scripting.BoardLinkScripting BoardLinkScripting { get; }
        UFE_BaseSynchronization AppScriptingObject { get; }
        bool GetExceptionFullMessage { get; }
    }
}
