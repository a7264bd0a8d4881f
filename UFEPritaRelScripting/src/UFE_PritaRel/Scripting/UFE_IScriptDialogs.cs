/*
 * Dialogs a running script can show: a message, an OK/Cancel choice, or a request for typed input.
 */
namespace UFE_PritaRel.Scripting
{
    public interface UFE_IScriptDialogs
    {
        void ShowDialog(string x_message);

        bool ShowOkCancelDialog(string x_message);

        T ShowInputDialog<T>(string x_message);
    }
}
