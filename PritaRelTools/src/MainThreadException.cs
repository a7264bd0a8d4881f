/*
 * Wraps any exception, prefixing its message with a GUI-thread label and keeping the original as
 * InnerException.
 */
using System;

namespace PritaRel.Tools
{
    public class MainThreadException : Exception
    {
        public MainThreadException(Exception x_ex) : base("Gui Thread Exception : " + x_ex.Message, x_ex)
        {
        }
    }
}
