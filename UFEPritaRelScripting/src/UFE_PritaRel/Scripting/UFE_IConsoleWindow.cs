/*
 * Output target that accepts either a single character or a whole string.
 */
namespace UFE_PritaRel.Scripting
{
    public interface UFE_IConsoleWindow
    {
        void AppendText(char x_value);
        void AppendText(string x_value);
    }
}
