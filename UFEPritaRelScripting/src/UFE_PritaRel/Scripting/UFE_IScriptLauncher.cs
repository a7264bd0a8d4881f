/*
 * Exposes the synchronization, board scripting and application scripting objects that ScriptRunner
 * builds and passes to RunScript as launcher.
 */
using System.Runtime.Remoting.Messaging;
using PritaRel.Board;
using PritaRel.Scripting;

namespace UFE_PritaRel.Scripting
{
    public interface UFE_IScriptLauncher
    {
        UFE_ScriptSynchronization ScriptSync { get; }
        BoardScripting BoardLinkScripting { get; }
        UFE_BaseSynchronization AppScriptingObject { get; }
    }
}
