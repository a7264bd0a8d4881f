using System.IO;
using System.Text;

namespace UFE_PritaRel.Scripting
{
    /// <summary>
    /// Provides a simple TextWriter implementation that logs/outputs information for the script window to display
    /// </summary>
    public class UFE_ScriptWindowWriter : TextWriter
    {
        /// <summary>
        /// The script window that we use to instantiate our script with
        /// </summary>
        private UFE_IScriptWindow m_scriptWindow;

        /// <summary>
        /// Instantiates a new instance of the writer
        /// </summary>
        /// <param name="x_scriptWindow">The script window that we chant to output data to</param>
        public UFE_ScriptWindowWriter(UFE_IScriptWindow x_scriptWindow)
        {
            m_scriptWindow = x_scriptWindow;
        }

        /// <summary>
        /// Overriding the single-char Write is enough for every TextWriter write overload to reach
        /// the window, because the base class routes them through this method.
        /// </summary>
        public override void Write(char x_value)
        {
            m_scriptWindow.AppendText(x_value);
        }

        /// <summary>
        /// Whole strings are passed in one call rather than char by char.
        /// </summary>
        public override void Write(string x_value)
        {
            m_scriptWindow.AppendText(x_value);
        }

        /// <summary>
        /// Callers see ASCII as the declared encoding, but characters are handed over unconverted.
        /// </summary>
        public override Encoding Encoding
        {
            get { return System.Text.Encoding.ASCII; }
        }
    }
}
