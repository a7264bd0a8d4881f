/*
 * Defines a contract for showing message boxes from plain text or an exception, with optional
 * title, severity and button choices. It also lets callers check for and run work on the GUI
 * thread. Buttons, results and severity are local enums, so callers need no UI library.
 */
using System;

namespace PritaRel.Board
{
    public interface IUserFeedback
    {
        void ShowMessageBox(string message, string v);
        void ShowMessageBox(Exception x_e, string v);
        void ShowMessageBox(string message, __MessageSeverity__ severity = __MessageSeverity__.Error);
        __DialogResult__ ShowMessageBox(string message, string title, __MessageBoxButtons__ oKCancel,
            __DialogResult__ oK);

        __DialogResult__ ShowMessageBox(string message, string title, __MessageBoxButtons__ oKCancel,
            __DialogResult__ cancel, __MessageSeverity__ error);

        bool IsGuiThread { get; }
        void RunOnGuiThread(Action action);
        T RunOnGuiThread<T>(Func<T> func);
    }

    public enum __MessageBoxButtons__
    {
        OK = 0,
        YesNo = 1,
        OKCancel = 2,
        YesNoCancel = 3
    }

    public enum __DialogResult__
    {
        OK = 0,
        /// <summary>
        /// Only OK and Cancel exist, so Yes or No answers have no matching result.
        /// </summary>
        Cancel = 1
    }

    public enum __MessageSeverity__
    {
        Warning = 0,
        Error = 1
    }
}
