/*
 * Shared enums and static helpers for the user-input code: response modes, severities, choice sets
 * and responses, each with alias names mapped onto the same values. Utils finds the application
 * folder, reads file version resources, lists loaded non-framework assemblies, and flattens an
 * exception chain into text, which UserInput uses for its dialogs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace PritaRel.Tools
{
    // Aliases are the names the callers use: Yes answers by itself, No and NotDefined ask the user.
    public enum AutoRespondType { Enabled, Disabled, AutoUserInput, AutoUserInputWithException,
        Yes = Enabled, yes = Enabled, no = Disabled, NotDefined = Disabled, None = Disabled };
    // Ordered from the least severe: All logs everything, None nothing.
    public enum MessageSeverity { All = -2, LowLevel = -1, Info = 0, Warning, Error, Exception, None,
        INFO = Info, Information = Info, NOTICE = Info, Success = Info, WARNING = Warning, Warn = Warning, ERROR = Error };
    /// <summary>
    /// Alias members share the value of their base member. The Abort variants are what
    /// UserInput.Show switches to when an abort callback is set.
    /// </summary>
    public enum UserInputChoices { OK, YesNo, OKCancel, YesNoCancel, OKAbort, YesNoAbort, OKCancelAbort, YesNoCancelAbort,
        Ok = OK, OkOnly = OK, YESNO = YesNo, YES_NO = YesNo, Yes_No = YesNo, OkCancel = OKCancel, OK_Cancel = OKCancel,
        CancelOk = OKCancel, Yes_No_Cancel = YesNoCancel, OkAbort = OKAbort, OkCancelAbort = OKCancelAbort };
    /// <summary>
    /// Abort is the response that makes Show run the abort callback.
    /// </summary>
    public enum UserInputResponse { OK, Cancel, Yes, No, Abort,
        Ok = OK, ok = OK, Accept = OK, cancel = Cancel, YES = Yes, NO = No };

    public static class Utils
    {
        public struct AppAssemblyInfoId
        {
            public string Description;
            public string Comments;
            public string Version;
            public string Company;
            public string Copyright;
        }

        public static string ApplicationPath
        {
            get
            {
                // CodeBase is a file URI, so the path is unescaped before its directory is taken;
                // a folder name with a space, escaped as %20, comes back with the space.
                var uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
            }
        }

        public static AppAssemblyInfoId GetAppAssemblyInfo(string x_appFilename)
        {
            AppAssemblyInfoId appAssemblyInfoId;
            FileVersionInfo vi = FileVersionInfo.GetVersionInfo(x_appFilename);
            appAssemblyInfoId.Description = vi.FileDescription;
            appAssemblyInfoId.Comments = vi.Comments;
            appAssemblyInfoId.Company = vi.CompanyName;
            appAssemblyInfoId.Copyright = vi.LegalCopyright;
            appAssemblyInfoId.Version = string.Format("{0}.{1}.{2}.{3}", vi.FileMajorPart, vi.FileMinorPart, vi.FileBuildPart, vi.FilePrivatePart);
            return appAssemblyInfoId;
        }

        /// <summary>
        /// Lists every loaded assembly whose name contains none of System, mscorlib, Microsoft or
        /// vshost (case-sensitive), one line each, in descending full-name order.
        /// x_latestSvnReleased receives the largest MinorRevision among them, which is the low 16
        /// bits of the revision part, or 0 if none is larger.
        /// </summary>
        public static string GetLibAssemblyVersion(out int x_latestSvnReleased)
        {
            x_latestSvnReleased = 0;
            StringBuilder stringBuilder = new StringBuilder();
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies().OrderByDescending((Assembly x) => x.FullName))
            {
                var name = assembly.GetName().Name;
                if ((name.IndexOf("System") == -1) && (name.IndexOf("mscorlib") == -1) && (name.IndexOf("Microsoft") == -1) && (name.IndexOf("vshost") == -1))
                {
                    string str = assembly.GetName().Version.ToString();
                    if (assembly.GetName().Version.MinorRevision > x_latestSvnReleased)
                    {
                        x_latestSvnReleased = assembly.GetName().Version.MinorRevision;
                    }
                    stringBuilder.AppendFormat("Assembly:  {0}  ({1})\r\n", name, str);
                }
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Collects the exception and its InnerException chain, then reverses the list so the
        /// innermost comes first, adding each later entry under "Re-thrown at:". For A wrapping B,
        /// the text shows B's stack and message, then A's. A null argument returns null.
        /// </summary>
        public static string ExceptionToString(Exception x_exception)
        {
            string exceptionDescription = null;
            List<Exception> exceptions = new List<Exception>();
            Exception exception = x_exception;
            while (exception != null)
            {
                exceptions.Add(exception);
                exception = exception.InnerException;
            }
            exceptions.Reverse();
            foreach (var i in exceptions)
            {
                string entry = string.Format("{0}\nException '{1}' of type '{2}' thrown by {3}", i.StackTrace, i.Message, i.GetType(), i.Source);
                if (exceptionDescription == null)
                {
                    exceptionDescription = entry;
                }
                else
                {
                    exceptionDescription += "\n\nRe-thrown at:\n" + entry;
                }
            }
            return exceptionDescription;
        }
    }
}
