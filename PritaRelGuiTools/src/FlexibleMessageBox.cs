/*
 * Shows modal GTK message dialogs, or, when ShowMessageBoxes is off, writes the message to the
 * console and returns a caller-supplied default. Every Show overload funnels into the full Show,
 * which records the first error or exception as PendingException until FlushPendingException
 * clears it. When an abort callback is registered, Show can also add a Cancel button that triggers
 * it. ShowAlways skips all of that and goes straight to the dialog.
 */
using System;
using Gtk;
using UFE_PritaRel.Config;
using System.Diagnostics;

namespace PritaRel.GuiTools
{
    public enum MessageBoxButtons
    {
        OK,
        YesNo,
        OKCancel,
        YesNoCancel,
    }

    public enum DialogResult
    {
        OK,
        Cancel,
        Yes,
        No,
        Abort
    }

    public static class FlexibleMessageBox
    {
        /// <summary>
        /// When false, Show prints to the console instead of opening a dialog; ShowAlways ignores
        /// this flag.
        /// </summary>
        public static bool ShowMessageBoxes { get; set; } = true;

        public enum MessageSeverity
        {
            Warning,
            Error
        }
        /// <summary>
        /// Holds only the first exception recorded by Show since the last flush; later ones are
        /// dropped until FlushPendingException resets it to null.
        /// </summary>
        public static Exception PendingException { get; private set; }

        /// <summary>
        /// Returns the recorded exception, or null if there is none, and clears it so the next Show
        /// can record again.
        /// </summary>
        public static Exception FlushPendingException()
        {
            var ex = PendingException;
            PendingException = null;
            return ex;
        }


        /// <summary>
        /// When non-null, Show adds a Cancel button to OK and YesNo dialogs and invokes this after
        /// any Cancel answer; only one callback is kept, so a new registration replaces the old
        /// one.
        /// </summary>
        private static Action m_userAbortCallback;
        public static void EnableUserAbort(Action x_userAbortCallback)
        {
            m_userAbortCallback = x_userAbortCallback;
        }

        public static void DisableUserAbort()
        {
            m_userAbortCallback = null;
        }

        /// <summary>
        /// Defaults to Error severity, so a call like Show("disk full") also records a pending
        /// exception with the message "The application raised an error: disk full".
        /// </summary>
        public static DialogResult Show(string x_text,
            MessageSeverity x_messageSeverity = MessageSeverity.Error)
        {
            return Show(x_text, string.Empty, MessageBoxButtons.OK, DialogResult.OK, x_messageSeverity);
        }

        public static DialogResult Show(string x_text, string x_caption,
            MessageSeverity x_messageSeverity = MessageSeverity.Error)
        {
            return Show(x_text, x_caption, MessageBoxButtons.OK, DialogResult.OK, x_messageSeverity);
        }

        public static DialogResult Show(string x_text, string x_caption, MessageBoxButtons x_buttons,
            DialogResult x_scriptDefault,
            MessageSeverity x_messageSeverity = MessageSeverity.Warning, Exception x_exception = null)
        {
            // Keeps the first failure: a passed exception wins over a synthesized one, and Warning
            // messages with no exception record nothing.
            if (PendingException == null)
            {
                if (x_exception != null)
                {
                    PendingException = x_exception;
                }
                else if (x_messageSeverity == MessageSeverity.Error)
                {
                    PendingException = new Exception("The application raised an error: " + x_text);
                }
            }

            if (ShowMessageBoxes)
            {
                // With an abort callback set, OK becomes OKCancel and YesNo becomes YesNoCancel,
                // with a hint appended; dialogs that already offer Cancel keep their text but
                // still trigger the callback on Cancel.
                if (m_userAbortCallback != null)
                {
                    bool abortDisplayed = false;
                    if (x_buttons == MessageBoxButtons.OK)
                    {
                        x_buttons = MessageBoxButtons.OKCancel;
                        abortDisplayed = true;
                    }
                    else if (x_buttons == MessageBoxButtons.YesNo)
                    {
                        x_buttons = MessageBoxButtons.YesNoCancel;
                        abortDisplayed = true;
                    }

                    if (abortDisplayed)
                    {
                        x_text += "\n\n(Press Cancel to abort script)";
                    }
                }

                var df = ShowMessageBox(x_text, x_caption, x_buttons);
                // Cancel also covers closing the window, since ShowMessageBox maps DeleteEvent to
                // Cancel; the result is still returned after the callback runs.
                if (df == DialogResult.Cancel)
                {
                    m_userAbortCallback?.Invoke();
                }

                return df;
            }
            else
            {
                // Example: caption "Save", text "Overwrite?", default Yes and Warning severity
                // print "MessageBox Warning: Save ; Overwrite? => Yes"; an empty or null caption
                // adds no separator.
                if (!string.IsNullOrWhiteSpace(x_caption))
                    x_caption += " ; ";

                Console.WriteLine($"MessageBox {x_messageSeverity}: {x_caption}{x_text} => {x_scriptDefault}");
                return x_scriptDefault;
            }
        }


        /// <summary>
        /// Configuration errors show only their message; other exceptions show the stack trace,
        /// message and source. Either way the exception is passed on so it can become the pending
        /// exception.
        /// </summary>
        public static DialogResult Show(Exception x_exception, string x_caption)
        {
            if (x_exception is ConfigException x_configException)
            {
                return Show(x_exception.Message, x_caption, MessageBoxButtons.OK, DialogResult.OK,
                    MessageSeverity.Warning, x_exception);
            }
            else
            {
                string text = x_exception.StackTrace + "\nException '" + x_exception.Message + "' thrown by " +
                              x_exception.Source;
                return Show(text, x_caption, MessageBoxButtons.OK, DialogResult.OK, MessageSeverity.Warning,
                    x_exception);
            }
        }


        /// <summary>
        /// Always opens a dialog, bypassing ShowMessageBoxes, the pending exception and the abort
        /// callback.
        /// </summary>
        public static DialogResult ShowAlways(string x_text, string x_caption,
            MessageBoxButtons x_buttons = MessageBoxButtons.OK)
        {
            return ShowMessageBox(x_text, x_caption, x_buttons);
        }

        public static DialogResult ShowAlways(Exception x_exception, string x_caption,
            MessageBoxButtons x_buttons = MessageBoxButtons.OK)
        {
            string x_text = x_exception.StackTrace + "\nException '" + x_exception.Message + "' thrown by " +
                            x_exception.Source;
            return ShowMessageBox(x_text, x_caption, x_buttons);
        }

        /// <summary>
        /// Maps the button set to a GTK ButtonsType, runs a modal Info dialog centered over the
        /// active window, and translates the GTK response back into a DialogResult.
        /// </summary>
        private static DialogResult ShowMessageBox(string x_text, string x_caption, MessageBoxButtons x_buttons)
        {
            DialogResult dialogResultRes;

            ButtonsType gtkButtonsType;
            switch (x_buttons)
            {
                case MessageBoxButtons.OK:
                    gtkButtonsType = ButtonsType.Ok;
                    break;
                case MessageBoxButtons.YesNo:
                    gtkButtonsType = ButtonsType.YesNo;
                    break;
                case MessageBoxButtons.OKCancel:
                    gtkButtonsType = ButtonsType.OkCancel;
                    break;
                case MessageBoxButtons.YesNoCancel:
                    // GTK has no Yes/No/Cancel preset, so this starts with Yes/No and the Cancel
                    // button is added after the dialog is built.
                    gtkButtonsType = ButtonsType.YesNo;
                    break;
                default:
                    throw new ArgumentException($"Unsupported value for argument {nameof(x_buttons)}: {x_buttons}");
            }

            var activeWindow = GuiUtils.ActiveWindow;
            using (MessageDialog md = new MessageDialog(
                activeWindow,
                DialogFlags.Modal, MessageType.Info,
                gtkButtonsType
                , false, x_text))
            {
                try
                {
                    if (x_buttons == MessageBoxButtons.YesNoCancel)
                    {
                        md.AddButton("_Cancel", ResponseType.Cancel);
                    }
                    md.Title = x_caption;
                    md.Parent = activeWindow;
                    md.WindowPosition = Gtk.WindowPosition.CenterOnParent;
                    var mdResult = (ResponseType) md.Run();

                    switch (mdResult)
                    {
                        case ResponseType.Ok:
                            dialogResultRes = DialogResult.OK;
                            break;
                        case ResponseType.Cancel:
                        case ResponseType.DeleteEvent:
                            dialogResultRes = DialogResult.Cancel;
                            break;
                        case ResponseType.Yes:
                            dialogResultRes = DialogResult.Yes;
                            break;
                        case ResponseType.No:
                            dialogResultRes = DialogResult.No;
                            break;
                        case ResponseType.Reject:
                            dialogResultRes = DialogResult.Abort;
                            break;
                        default:
                            // Any other response, such as an unrecognised button id, throws; the
                            // finally block still destroys the dialog first.
                            throw new ArgumentException(
                                $"Unsupported value for MessageDialog returned value: {mdResult}");
                    }
                }
                finally
                {
                    md.Destroy();
                }
            }


            return dialogResultRes;
        }
    }
}
