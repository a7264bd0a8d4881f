using System;
using System.Windows;
using PritaRel.Tools;

namespace UFE_PritaRel.Scripting
{

    /// <summary>
    /// Exception wrapping another exception that was passed to a message box.
    /// </summary>
    public class MessageBoxException : Exception
    {
        /// <summary>
        /// The original exception is kept as InnerException, so its type and stack trace are
        /// preserved.
        /// </summary>
        public MessageBoxException(Exception x_ex) : base(
            "An exception was passed to a message box",
            x_ex) { /* Nothing to do */}

    }
}
