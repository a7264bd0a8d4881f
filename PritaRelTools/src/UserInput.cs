/*
 * Routes messages and questions either to a dialog callback or to an automatic path, chosen by
 * AutoRespond. In Disabled mode Show asks the user through the RequestUserInputHandler, adding an
 * Abort button when an abort callback is set. In the other modes Show returns the caller's
 * scripted default and only logs to the console or forwards text to the
 * AutoRequestUserInputHandler. Errors and exceptions passed to Show are kept as PendingException
 * until FlushPendingException takes them, so a caller can check whether a series of Show calls
 * reported a failure. CastInput is a separate helper that parses text into a requested primitive
 * type.
 */
using System;

namespace PritaRel.Tools
{
    public class UserInput
    {
        public delegate void AutoRequestUserInputHandler(string x_text, MessageSeverity x_severity);
        public delegate UserInputResponse RequestUserInputHandler(string x_text, string x_title, UserInputChoices x_buttons);

        AutoRespondType m_autoRespond;
        RequestUserInputHandler m_requestUserInput;
        AutoRequestUserInputHandler m_autoRequestUserInput;
        Action m_userAbortCallback;

        /// <summary>
        /// Refuses a mode whose handler is missing: both auto modes need m_autoRequestUserInput,
        /// Disabled needs m_requestUserInput, and Enabled needs neither. The field changes only
        /// after both checks pass.
        /// </summary>
        public AutoRespondType AutoRespond
        {
            get
            {
                return m_autoRespond;
            }
            set
            {
                switch (value)
                {
                    case AutoRespondType.AutoUserInput:
                    case AutoRespondType.AutoUserInputWithException:
                        if (m_autoRequestUserInput == null)
                        {
                            throw new NullReferenceException("Impossible to set AutoRespond to AutoUserInput mode, the handler 'm_autoRequestUserInput' is null");
                        }
                        break;
                }
                if ((value == AutoRespondType.Disabled) && (m_requestUserInput == null))
                {
                    throw new NullReferenceException("Impossible to set AutoRespond to Enabled mode, the handler 'm_requestUserInput' is null");
                }
                m_autoRespond = value;
            }
        }

        public MessageSeverity LogMessageSeverityLevel
        {
            get;
            set;
        }

        public Exception PendingException
        {
            get;
            private set;
        }

        public UserInput()
        {
            // Enabled mode needs no handler, so this instance answers every Show with its default
            // and at most logs to the console.
            AutoRespond = AutoRespondType.Enabled;
            LogMessageSeverityLevel = MessageSeverity.Info;
        }

        public UserInput(RequestUserInputHandler x_handler)
        {
            if (x_handler == null)
            {
                throw new NullReferenceException("The handler 'x_handler' is null");
            }
            // The handler is stored before AutoRespond is set because the setter checks it; with
            // the two lines swapped the constructor would throw.
            m_requestUserInput = x_handler;
            AutoRespond = AutoRespondType.Disabled;
            LogMessageSeverityLevel = MessageSeverity.Info;
        }

        public UserInput(AutoRequestUserInputHandler x_handler, Boolean x_withExceptionCatch = false)
        {
            if (x_handler == null)
            {
                throw new NullReferenceException("The handler 'x_handler' is null");
            }
            m_autoRequestUserInput = x_handler;
            // x_withExceptionCatch selects the mode that forwards exceptions straight to the
            // handler instead of keeping them pending.
            AutoRespond = (x_withExceptionCatch) ? AutoRespondType.AutoUserInputWithException : AutoRespondType.AutoUserInput;
            LogMessageSeverityLevel = MessageSeverity.Info;
        }

        /// <summary>
        /// Message with a single OK choice. The severity defaults to Error, which records a
        /// PendingException when none is pending, in every mode except AutoUserInputWithException.
        /// </summary>
        public UserInputResponse Show(string x_text, MessageSeverity x_messageSeverity = MessageSeverity.Error)
        {
            return Show(x_text, null, UserInputChoices.OK, UserInputResponse.OK, x_messageSeverity, null);
        }

        public UserInputResponse Show(string x_text, string x_title, MessageSeverity x_messageSeverity = MessageSeverity.Error)
        {
            return Show(x_text, x_title, UserInputChoices.OK, UserInputResponse.OK, x_messageSeverity, null);
        }

        public UserInputResponse Show(Exception x_exception, string x_title)
        {
            // Exceptions of this type, matched by full type name, show only their message, while
            // any other shows the whole chain with stack traces from Utils.ExceptionToString. Both
            // are sent as warnings with the exception attached.
            if (x_exception.GetType().FullName == "PritaRel.Config.ConfigException")
            {
                return Show(x_exception.Message, x_title, UserInputChoices.OK, UserInputResponse.OK, MessageSeverity.Warning, x_exception);
            }

            return Show(Utils.ExceptionToString(x_exception), x_title, UserInputChoices.OK, UserInputResponse.OK, MessageSeverity.Warning, x_exception);
        }

        public UserInputResponse Show(string x_text, string x_title, UserInputChoices x_buttons, UserInputResponse x_scriptDefault, MessageSeverity x_messageSeverity = MessageSeverity.Warning, Exception x_exception = null)
        {
            switch (AutoRespond)
            {
                case AutoRespondType.AutoUserInput:
                case AutoRespondType.AutoUserInputWithException:
                    if (m_autoRequestUserInput == null)
                    {
                        throw new NullReferenceException("AutoRespond = AutoUserInput mode and the handler 'm_autoRequestUserInput' is null");
                    }
                    break;
            }
            if ((AutoRespond == AutoRespondType.Disabled) && (m_requestUserInput == null))
            {
                throw new NullReferenceException("AutoRespond = Disabled mode and the handler 'm_requestUserInput' is null");
            }

            // A null title counts as empty. The combined text is "title ; message", or just the
            // message when the title is blank, for example "Load ; File missing".
            x_title = (x_title == null) ? String.Empty : x_title;

            string text = x_title;
            if (!string.IsNullOrWhiteSpace(x_title))
            {
                text += " ; ";
            }
            text += x_text;

            // Only the first problem is kept: while an exception is pending, later errors and
            // exceptions are neither stored nor forwarded. When an exception is given,
            // AutoUserInputWithException sends its message at severity Exception at once and other
            // modes keep it pending. An Error without an exception becomes a new pending Exception
            // carrying the combined text.
            if (PendingException == null)
            {
                if (x_exception != null)
                {
                    if (AutoRespond == AutoRespondType.AutoUserInputWithException)
                    {
                        m_autoRequestUserInput((x_exception.Message == null) ? "" : x_exception.Message, MessageSeverity.Exception);
                    }
                    else
                    {
                        PendingException = x_exception;
                    }
                }
                else if ((x_messageSeverity == MessageSeverity.Error) && (AutoRespond != AutoRespondType.AutoUserInputWithException))
                {
                    PendingException = new Exception("The application raised an error: " + text);
                }
            }

            // Every mode except Disabled returns x_scriptDefault without asking, and once an
            // exception is pending the message is not logged or forwarded either.
            if (AutoRespond != AutoRespondType.Disabled)
            {
                if (PendingException == null)
                {
                    switch (AutoRespond)
                    {
                        case AutoRespondType.Enabled:
                            // Auto does not distrub the user, just trace what was cancelled on the console
                            if (x_messageSeverity >= LogMessageSeverityLevel)
                            {
                                Console.WriteLine(string.Format("MessageBox {0}: {1} => {2}", x_messageSeverity, text, x_scriptDefault));
                            }
                            break;
                        case AutoRespondType.AutoUserInput:
                        case AutoRespondType.AutoUserInputWithException:
                            m_autoRequestUserInput(string.Format("{0} => {1}", text, x_scriptDefault), x_messageSeverity);
                            break;
                    }
                }
                return x_scriptDefault;
            }

            #region Add abort instructions

            // With an abort callback, the four basic choice sets gain an Abort button and a hint
            // line; choice sets that already include Abort are left as they are.
            if (m_userAbortCallback != null)
            {
                var addUserActionComment = false;
                switch (x_buttons)
                {
                    case UserInputChoices.OK:
                        x_buttons = UserInputChoices.OKAbort;
                        addUserActionComment = true;
                        break;
                    case UserInputChoices.YesNo:
                        x_buttons = UserInputChoices.YesNoAbort;
                        addUserActionComment = true;
                        break;
                    case UserInputChoices.OKCancel:
                        x_buttons = UserInputChoices.OKCancelAbort;
                        addUserActionComment = true;
                        break;
                    case UserInputChoices.YesNoCancel:
                        x_buttons = UserInputChoices.YesNoCancelAbort;
                        addUserActionComment = true;
                        break;
                }
                if (addUserActionComment)
                {
                    x_text += "\n\n(Press Abort to abort script)";
                }
            }

            #endregion
                       
            // The dialog gets the plain text and the title separately, not the combined text used
            // for logging.
            UserInputResponse resp = m_requestUserInput(x_text, x_title, x_buttons);
            // Abort runs the callback only when one is set, and the response is returned either
            // way.
            if ((resp == UserInputResponse.Abort) && m_userAbortCallback != null)
            {
                m_userAbortCallback();
            }
            return resp;
        }

        /// <summary>
        /// Always asks through m_requestUserInput, ignoring AutoRespond and PendingException. It
        /// needs that handler, since invoking a null delegate throws NullReferenceException.
        /// </summary>
        public UserInputResponse ShowAlways(string x_text, string x_title, UserInputChoices x_buttons = UserInputChoices.OK)
        {
            return m_requestUserInput(x_text, x_title, x_buttons);
        }

        public UserInputResponse ShowAlways(Exception x_exception, string x_title, UserInputChoices x_buttons = UserInputChoices.OK)
        {
            return m_requestUserInput(Utils.ExceptionToString(x_exception), x_title, x_buttons);
        }

        /// <summary>
        /// Returns the pending exception, or null, and clears it so that the next Show can record a
        /// new one.
        /// </summary>
        public Exception FlushPendingException()
        {
            Exception pendingException = PendingException;
            PendingException = null;
            return pendingException;
        }
        /// <summary>
        /// Setting a callback makes Show in Disabled mode offer Abort; DisableUserAbort removes it
        /// again.
        /// </summary>
        public void EnableUserAbort(Action x_userAbortCallback)
        {
            m_userAbortCallback = x_userAbortCallback;
        }
        public void DisableUserAbort()
        {
            m_userAbortCallback = null;
        }

        /// <summary>
        /// Picks a parser from the lower-case type name and returns null when the text does not
        /// parse. Integers go through Int64 or UInt64 and floats through Double, then
        /// Convert.ChangeType narrows to x_type and throws OverflowException when the value does
        /// not fit: "300" for Byte parses as UInt64 300 and then fails. Unsupported types throw
        /// InvalidOperationException.
        /// </summary>
        public static object CastInput(string x_input, Type x_type)
        {
            string typeName = x_type.Name.ToLower();
            object result = null;
            if (typeName == "boolean")
            {
                Boolean res;
                if (Boolean.TryParse(x_input, out res))
                {
                    result = res;
                }
                else
                {
                    // Allow 0 and 1 for booleans
                    int match;
                    // "1" gives true and "0" gives false; "2" leaves result null.
                    if (Int32.TryParse(x_input, out match) && (match == 0 || match == 1))
                    {
                        result = (match > 0);
                    }
                }
            }
            else if (typeName.StartsWith("int") || typeName == "sbyte")
            {
                Int64 res;
                if (Int64.TryParse(x_input, out res))
                {
                    result = res;
                }
            }
            else if (typeName.StartsWith("uint") || typeName == "byte")
            {
                UInt64 res;
                if (UInt64.TryParse(x_input, out res))
                {
                    result = res;
                }
            }
            else if (typeName.StartsWith("single") || typeName.StartsWith("double"))
            {
                Double res;
                if (Double.TryParse(x_input, out res))
                {
                    result = res;
                }
            }
            else if (typeName == "datetime")
            {
                DateTime res;
                if (DateTime.TryParse(x_input, out res))
                {
                    result = res;
                }
            }
            else if (typeName == "char")
            {
                if (x_input.Length == 1)
                {
                    result = x_input[0];
                }
            }
            else if (x_type == typeof(string))
            {
                // An empty string returns null, the same as a failed parse.
                if (x_input.Length > 0)
                {
                    result = x_input;
                }
            }
            else
            {
                throw new InvalidOperationException("Unsupported type: " + x_type);
            }
            if (result != null)
            {
                return Convert.ChangeType(result, x_type);
            }
            return result;
        }
    }
}
