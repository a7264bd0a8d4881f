/*
 * Turns reflection data about members tagged for scripting into two kinds of text: C# wrapper
 * source and a readable help listing. GetMembers picks public properties and methods that carry a
 * given attribute type, read either from a Type or from an object's runtime type.
 * AddMethodsAndProperties hands those members to AddProperty and AddMethod, which append one
 * forwarding member per item to a shared StringBuilder and record assembly imports and enum
 * aliases in a shared dictionary. BuildMembers and BuildHelp gather members for the Sync, Dialog,
 * BoardLib and App objects, and the help path reads each declaring assembly's XML documentation.
 * WriteException and FormatStackTrace print script exceptions to the console.
 */
using Microsoft.CSharp;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;

namespace UFE_PritaRel.Scripting
{
    //------------------------------------------------------------------------
    // Generic reflection methods
    // both used by UI-based script and socket-based or C#-based scripts
    //------------------------------------------------------------------------
    public class UFE_GenericReflection
    {
        //------------------------------------------------------------------------

        protected const String m_separator = "------------------------------------------------------------------------";
        /// <summary>
        /// These names are the keys under which BuildMembers registers objects in the object
        /// library and the headings BuildHelp prints for each section.
        /// </summary>
        protected const String m_appObjectName = "App";
        protected const String m_syncObjectName = "Sync";
        protected const String m_BoardLinkObjectName = "BoardLib";
        protected const String m_DialogObjectName = "Dialog";

        //------------------------------------------------------------------------

        protected static String GetTypeCSharpName(CSharpCodeProvider x_compiler, Type x_type)
        {
            // A null type yields null, which string concatenation in the callers turns into empty
            // text in the generated source.
            if (x_type == null)
            {
                return null;
            }

            // CodeTypeReference plus GetTypeOutput give the C# spelling of the type, e.g.
            // typeof(int) becomes "int" rather than "System.Int32".
            return x_compiler.GetTypeOutput(new System.CodeDom.CodeTypeReference(x_type));
        }
        //------------------------------------------------------------------------

        private static List<MemberInfo> GetMembers(Type x_class, Type x_attrType, Type x_attrTypeNoInvoke)
        {
            List<MemberInfo> members = new List<MemberInfo>();
            if (x_class != null)
            {
                // Members are read from the given type itself, whatever assembly declares it.
                foreach (PropertyInfo l_prop in x_class.GetProperties()?.Where(l_prop =>
                    {
                        // Only the presence of an x_attrType attribute matters here; none of its
                        // values are read.
                        var attributes = l_prop.GetCustomAttributes(x_attrType, true);
                        return attributes != null && attributes.Length > 0;
                    }
                ))
                {
                    // GetGetMethod and GetSetMethod without arguments return only public accessors
                    // or null, so a property with no public accessor is dropped here before it can
                    // reach AddProperty.
                    bool canGet = l_prop.GetGetMethod()?.IsPublic ?? false;
                    bool canSet = l_prop.GetSetMethod()?.IsPublic ?? false;

                    if (canGet || canSet)
                    {
                        members.Add(l_prop);
                    }
                }

                // methods
                foreach (MethodInfo l_meth in x_class.GetMethods()?.Where(l_meth =>
                    {
                        var attributes = l_meth.GetCustomAttributes(x_attrType, true);
                        return attributes != null && attributes.Length > 0;
                    }
                ))
                {
                    // Every tagged public method is kept, generic ones included, with no further
                    // check.
                    members.Add(l_meth);
                }
            }
            return members;
        }


        //------------------------------------------------------------------------

        private static List<MemberInfo> GetMembers(Object x_object, Type x_attrType, Type x_attrTypeNoInvoke)
        {
            List<MemberInfo> members = new List<MemberInfo>();
            // A null object gives an empty list, which lets BuildMembers pass the board object
            // without checking it.
            if (x_object != null)
            {

                // properties
                foreach (PropertyInfo l_prop in x_object.GetType().GetProperties()?.Where(l_prop =>
                    {
                        var attributes = l_prop.GetCustomAttributes(x_attrType, true);
                        return attributes != null && attributes.Length > 0;
                    }
                ))
                {
                    bool canGet = l_prop.GetGetMethod()?.IsPublic ?? false;
                    bool canSet = l_prop.GetSetMethod()?.IsPublic ?? false;

                    if (canGet || canSet)
                    {
                        members.Add(l_prop);
                    }
                }

                // methods
                foreach (MethodInfo l_meth in x_object.GetType().GetMethods()?.Where(l_meth =>
                    {
                        var attributes = l_meth.GetCustomAttributes(x_attrType, true);
                        return attributes != null && attributes.Length > 0;
                    }
                ))
                {
                    members.Add(l_meth);
                }
            }
            return members;
        }


        //------------------------------------------------------------------------

        protected static void AddMethodsAndProperties(CSharpCodeProvider x_compiler,
                                               Object x_object,
                                               String x_objectName,
                                               StringBuilder x_outSourceCode,
                                               Dictionary<String, String> x_outAliases,
                                               Type x_attrType,
                                               Type x_attrTypeNoInvoke
        )
        {
            // Each collected member becomes one forwarding member in x_outSourceCode whose body
            // reaches the real member through the text in x_objectName.
            List<MemberInfo> members = GetMembers(x_object, x_attrType, x_attrTypeNoInvoke);

            foreach (MemberInfo member in members)
            {
                PropertyInfo l_prop = member as PropertyInfo;
                MethodInfo l_meth = member as MethodInfo;

                // An inherited member has a DeclaringType that differs from the reflected type;
                // its assembly's CodeBase is stored as a key with an empty value, so this one
                // dictionary holds both assembly references and the enum aliases that AddMethod
                // adds.
                if (member.DeclaringType != member.ReflectedType)
                {
                    // need to import assembly
                    String assemblyName = member.DeclaringType.Assembly.CodeBase;
                    // TryGetValue guards the Add, which would otherwise throw on a second
                    // inherited member from the same assembly.
                    if (!x_outAliases.TryGetValue(assemblyName, out String name))
                    {
                        x_outAliases.Add(assemblyName, "");
                    }
                }

                // properties
                if (l_prop != null)
                {
                    AddProperty(x_compiler, x_objectName, x_outSourceCode, l_prop, x_attrTypeNoInvoke);
                }
                // methods
                else if (l_meth != null)
                {
                    AddMethod(x_compiler, x_objectName, x_outSourceCode, x_outAliases, l_meth, x_attrTypeNoInvoke);
                }
            }

        }

        //------------------------------------------------------------------------

        private static void AddProperty(CSharpCodeProvider x_compiler,
            String x_objectName,
            StringBuilder x_outSourceCode,
            PropertyInfo x_property,
            Type x_attrTypeNoInvoke
        )
        {
            // A property also tagged with x_attrTypeNoInvoke is read and written directly in the
            // generated code; every other one is routed through m_sync.GuiCall.
            object[] attributes = x_property.GetCustomAttributes(x_attrTypeNoInvoke, true);
            bool skipInvokeGuiThread = attributes != null && attributes.Length > 0;

            bool canGet = x_property.GetGetMethod()?.IsPublic ?? false;
            bool canSet = x_property.GetSetMethod()?.IsPublic ?? false;

            if (canGet || canSet)
            {
                String type = GetTypeCSharpName(x_compiler, x_property.PropertyType);
                // Worked example: an int property Count exposed as App with both accessors emits
                // public int Count { get { return m_sync.GuiCall<int>(() => App.Count); }  set {
                // m_sync.GuiCall(() => App.Count = value); } } with no invoke tag.
                x_outSourceCode.Append("public " + type + " " + x_property.Name + " {");

                if (canGet)
                {
                    x_outSourceCode.Append(" get { return ");
                    String propCall = x_objectName + "." + x_property.Name;
                    if (skipInvokeGuiThread)
                    {
                        x_outSourceCode.Append(propCall);
                    }
                    else
                    {
                        // The getter uses the generic GuiCall so the value comes back typed as the
                        // property type named just above.
                        x_outSourceCode.Append("m_sync.GuiCall<" + type + ">(() => " + propCall + ")");
                    }
                    x_outSourceCode.Append("; } ");
                }

                if (canSet)
                {
                    x_outSourceCode.Append(" set { ");
                    String propCall = x_objectName + "." + x_property.Name + " = value";
                    if (skipInvokeGuiThread)
                    {
                        x_outSourceCode.Append(propCall);
                    }
                    else
                    {
                        x_outSourceCode.Append("m_sync.GuiCall(() => " + propCall + ")");
                    }
                    x_outSourceCode.Append("; } ");
                }
                x_outSourceCode.Append("} ");

            }
            else
            {
                // A tagged property with no public accessor stops source generation with this
                // exception.
                throw new InvalidOperationException("Property '" + x_property.Name + "' is tagged to be visible from script/socket but has not public getter or setter");
            }
        }

        //------------------------------------------------------------------------

        private static void AddMethod(CSharpCodeProvider x_compiler,
            String x_objectName,
            StringBuilder x_outSourceCode,
            Dictionary<String, String> x_outAliases,
            MethodInfo x_method,
            Type x_attrTypeNoInvoke
        )
        {
            // As for properties, the x_attrTypeNoInvoke tag selects a direct call instead of a
            // GuiCall wrapper.
            object[] attributes = x_method.GetCustomAttributes(x_attrTypeNoInvoke, true);
            bool skipInvokeGuiThread = attributes != null && attributes.Length > 0;

            String retType = GetTypeCSharpName(x_compiler, x_method.ReturnType);
            // The wrapper keeps the real method's name, return type and parameter names, so script
            // code calls it exactly like the real member.
            x_outSourceCode.Append("public " + retType + " " + x_method.Name);

            ParameterInfo[] l_params = x_method.GetParameters();
            x_outSourceCode.Append("(");
            for (int iParam = 0; iParam < l_params.Length; ++iParam)
            {
                if (iParam > 0)
                    x_outSourceCode.Append(",");

                ParameterInfo l_param = l_params[iParam];
                String paramType = GetTypeCSharpName(x_compiler, l_param.ParameterType);
                x_outSourceCode.Append(paramType);
                x_outSourceCode.Append(" ");
                x_outSourceCode.Append(l_param.Name);
                // Optional parameters keep their defaults so script callers can still leave them
                // out.
                if (l_param.IsOptional)
                {
                    x_outSourceCode.Append(" = ");
                    // An enum default is written as TypeName.Member: the short type name and a dot
                    // are added here, and ToString below supplies the member name, e.g. Color.Red.
                    // The short name is recorded as an alias of the full name, and a second enum
                    // with the same short name in another namespace throws.
                    if (l_param.DefaultValue is Enum)
                    {
                        String name = l_param.DefaultValue.GetType().Name;
                        String full = l_param.DefaultValue.GetType().FullName;
                        if (x_outAliases.TryGetValue(name, out String alias))
                        {
                            if (alias != full)
                            {
                                throw new InvalidOperationException("The alias " + name + " already exists but with a different target: " + alias + "  (wanted target: " + full + ")"); ;
                            }
                        }
                        else
                        {
                            x_outAliases[name] = full;
                        }
                        x_outSourceCode.Append(name);
                        x_outSourceCode.Append(".");
                    }
                    // Booleans are spelled out because bool.ToString gives True or False, which
                    // are not C# literals.
                    if (l_param.DefaultValue is Boolean)
                    {
                        x_outSourceCode.Append(((bool)(l_param.DefaultValue)) ? "true" : "false");
                    }
                    else
                    {
                        // Strings are written as verbatim literals; other defaults use ToString; a
                        // null default becomes the literal "null".
                        if (l_param.DefaultValue is String l_str)
                            x_outSourceCode.Append("@\"" + l_str.Replace("\"", "\"\"") + "\"");
                        else
                            x_outSourceCode.Append(l_param.DefaultValue?.ToString() ?? "null");
                    }
                }
            }
            x_outSourceCode.Append(") { ");

            String methCall;
            // With no parameters the call stays a method group without parentheses so it can be
            // passed straight to GuiCall; the direct path adds the parentheses a few steps below.
            if (l_params.Length == 0)
            {
                methCall = x_objectName + "." + x_method.Name;
            }
            else
            {
                // Arguments are forwarded by name in declaration order, e.g. Draw(int x, int y) on
                // App gives App.Draw(x,y).
                methCall = x_objectName + "." + x_method.Name + "(";
                for (int iParam = 0; iParam < l_params.Length; ++iParam)
                {
                    if (iParam > 0)
                        methCall += ",";
                    methCall += l_params[iParam].Name;
                }
                methCall += ")";
            }

            if (skipInvokeGuiThread)
            {
                // A non-void method returns the real method's result directly, e.g. return
                // App.Count().
                if (x_method.ReturnType != typeof(void))
                {
                    x_outSourceCode.Append("return ");
                }
                x_outSourceCode.Append(methCall);
                if (l_params.Length == 0)
                    x_outSourceCode.Append("()");
            }
            else
            {
                if (x_method.ReturnType == typeof(void))
                {
                    // Void methods use the non-generic GuiCall; others use GuiCall with the return
                    // type so the result keeps its type.
                    x_outSourceCode.Append("m_sync.GuiCall");
                }
                else
                {
                    x_outSourceCode.Append("return m_sync.GuiCall<" + retType + ">");
                }

                // Finished bodies: a parameterless int Count() on App gives return
                // m_sync.GuiCall<int>(App.Count);; } and a void Draw(int x) gives
                // m_sync.GuiCall(() => App.Draw(x)); }. The doubled semicolon in the first is an
                // empty statement and still compiles.
                if (l_params.Length == 0)
                {
                    x_outSourceCode.Append("(" + methCall + ");");
                }
                else
                {
                    x_outSourceCode.Append("(() => " + methCall + ")");
                }
            }
            x_outSourceCode.Append("; } ");

        }


        //------------------------------------------------------------------------
        // Helper function from scripting logic
        //------------------------------------------------------------------------

        /// <summary>
        /// Helper function from scripting logic
        /// Writes an exception details on console
        /// </summary>
        /// <param name="x_exception">the exception to log</param>
        /// <param name="x_scriptFileName">the script file name containing the 'main' method</param>
        /// <param name="x_scriptMethName">the script 'main' method name executed when exception was thrown</param>
        /// <param name="x_fullMessage">true for full message (all exceptions in chain with replaced stacktrace)</param>
        protected static void WriteException(Exception x_exception, String x_scriptFileName, String x_scriptMethName, Boolean x_fullMessage)
        {
            // first collect all exceptions in a chain from inner to outer
            List<Exception> exceptions = new List<Exception>();
            Exception e;
            for (e = x_exception; e != null; e = e.InnerException)
            {
                exceptions.Add(e);
            }
            // Reversing puts the innermost exception first, so the chain is printed from the
            // innermost cause outwards and exceptions[0] below is the innermost one.
            exceptions.Reverse();

            if (x_fullMessage)
            {
                // log exceptions in a chain
                Console.WriteLine("An exception occurred!\n");

                foreach (Exception e2 in exceptions)
                {
                    // A missing stack trace comes back as an empty string, which selects the
                    // shorter format below.
                    String stackTrace = FormatStackTrace(e2, x_scriptFileName, x_scriptMethName);

                    // when stack trace is not null, we print the exception like in a c# script
                    if (stackTrace?.Length > 0)
                    {
                        Console.WriteLine(String.Format("{0}\n\nException '{1}' of type '{2}' thrown by {3}\n", stackTrace, e2.Message, e2.GetType(), e2.Source));
                    }
                    // otherwise, we format the message a bit in the same way
                    else
                    {
                        Console.WriteLine(String.Format("Exception '{0}' of type '{1}'\n", e2.Message, e2.GetType()));
                    }
                }
            }
            else
            {
                // log the outermost exception only
                Console.WriteLine("Error : '" + exceptions[0].Message + "'\n");
            }
        }

        /// <summary>
        /// Keeps the stack-trace text before the first occurrence of x_scriptMethName and replaces
        /// everything from there on with the script file name and a line number. When the name does
        /// not occur, the trace is returned unchanged. A null trace becomes empty.
        /// </summary>
        private static String FormatStackTrace(Exception x_exception, String x_scriptFileName, String x_scriptMethName)
        {
            // v2: "   at Script_m_DrawG.main() in ...\Script_m_DrawG.cs:line 23"

            String stackTrace = x_exception.StackTrace ?? String.Empty;

            int mainPos = stackTrace.IndexOf(x_scriptMethName);
            if (0 <= mainPos)
            {
                // attempt to parse the offending line number
                int lineNo = 0;

                // The search for .cs: starts after the method name so the number read belongs to
                // that frame's file.
                int lineLoc = stackTrace.IndexOf(".cs:", mainPos + x_scriptMethName.Length);
                if (0 < lineLoc)
                {
                    lineLoc = stackTrace.IndexOfAny(new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' }, lineLoc);
                    // Parsing starts at the first digit after .cs:; when it fails, lineNo stays 0.
                    Int32.TryParse(stackTrace.Substring(lineLoc), out lineNo);
                }

                // language-sensitive text...
                string lineText = System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant() == "fr" ? "ligne" : "line";

                stackTrace = stackTrace.Substring(0, mainPos)
                    + string.Format("{0}: {1} {2}", x_scriptFileName, lineText, lineNo - 1);
            }

            return stackTrace;
        }

        //------------------------------------------------------------------------

        public static String BuildHelp(Boolean x_scriptDialogs, Type x_syncClass, UFE_BaseSynchronization x_appScriptingObject, Type x_boardScriptingClass,
            Type x_attrType, Type x_attrTypeNoInvoke)
        {
            // Dialog members are every public member of UFE_IScriptDialogs with no attribute
            // filter, while Sync, BoardLib and App go through GetMembers. A disabled or null
            // source shows as 0 member(s) with an empty body.
            MemberInfo[] dialogMembers = null;
            List<MemberInfo> appMembers = null;
            List<MemberInfo> syncMembers = null;
            int dialogMemberCount = 0;
            if (x_scriptDialogs)
            {
                dialogMembers = typeof(UFE_IScriptDialogs).GetMembers();
                dialogMemberCount = dialogMembers.Length;
            }

            if (x_syncClass != null)
            {
                syncMembers = GetMembers(x_syncClass, x_attrType, x_attrTypeNoInvoke);
            }

            // No null check is needed because GetMembers returns an empty list for a null type.
            List<MemberInfo> boardMembers = GetMembers(x_boardScriptingClass, x_attrType, x_attrTypeNoInvoke);

            if (x_appScriptingObject != null)
            {
                appMembers = GetMembers(x_appScriptingObject, x_attrType, x_attrTypeNoInvoke);
            }


            // Each heading counts all collected members, while BuildMembersHelpFromXml prints only
            // members it finds in XML documentation, so the numbered entries can be fewer than the
            // count.
            return m_separator + "\n" +
                    m_syncObjectName + " (" + (syncMembers?.Count ?? 0) + " member(s)):\n\n" + BuildMembersHelpFromXml(syncMembers)
                    + "\n" + m_separator + "\n" +
                    m_DialogObjectName + " (" + dialogMemberCount + " member(s)):\n\n" + BuildMembersHelpFromXml(dialogMembers)
                    + "\n" + m_separator + "\n" +
                    m_BoardLinkObjectName + " (" + (boardMembers?.Count ?? 0) + " member(s)):\n\n" + BuildMembersHelpFromXml(boardMembers)
                    + "\n" + m_separator + "\n" +
                    m_appObjectName + " (" + (appMembers?.Count ?? 0) + " member(s)):\n\n" + BuildMembersHelpFromXml(appMembers)
                    + "\n" + m_separator;
        }

        /// <summary>
        /// Build a list of MemberInfo for the UI scripting class and external object
        /// </summary>
        /// <param name="x_outObjectsLib">External object library</param>
        /// <param name="x_dialogObj">UI dialog object (can be null depending on execution mode)</param>
        /// <param name="x_syncObj">UI synchronization object (can be null depending on execution mode)</param>
        /// <param name="x_boardScriptingObj">The board scripting object</param>
        /// <param name="x_appObj">The external application object</param>
        /// <param name="x_attrType">VisibleFromScript attribute type</param>
        /// <param name="x_attrTypeNoInvoke">VisibleFromScriptRunOnSocket attribute type</param>
        /// <returns></returns>
        public static List<MemberInfo> BuildMembers(Dictionary<String, Object> x_outObjectsLib,
                                                    UFE_IScriptDialogs x_dialogObj,
                                                    UFE_IGenericSynchronization x_syncObj,
                                                    PritaRel.Scripting.BoardScripting x_boardScriptingObj,
                                                    UFE_BaseSynchronization x_appObj,
                                                    Type x_attrType,
                                                    Type x_attrTypeNoInvoke)
        {
            // Objects are registered under fixed keys with Dictionary.Add, so a dictionary that
            // already holds Sync, Dialog, BoardLib or App makes this throw ArgumentException.
            List<MemberInfo> members = new List<MemberInfo>();

            if (x_syncObj != null)
            {
                // The sync members replace the empty starting list; later sources are appended,
                // giving the order Sync, Dialog, BoardLib, App.
                members = GetMembers(x_syncObj, x_attrType, x_attrTypeNoInvoke);
                x_outObjectsLib.Add(m_syncObjectName, x_syncObj);
            }

            if (x_dialogObj != null)
            {
                members.AddRange(GetMembers(x_dialogObj, x_attrType, x_attrTypeNoInvoke));
                x_outObjectsLib.Add(m_DialogObjectName, x_dialogObj);
            }
            // BoardLib is always registered, even when the object is null, in which case it adds
            // no members.
            members.AddRange(GetMembers(x_boardScriptingObj, x_attrType, x_attrTypeNoInvoke));
            x_outObjectsLib.Add(m_BoardLinkObjectName, x_boardScriptingObj);

            if (x_appObj != null)
            {
                members.AddRange(GetMembers(x_appObj, x_attrType, x_attrTypeNoInvoke));
                x_outObjectsLib.Add(m_appObjectName, x_appObj);
            }

            return members;
        }




        /// <summary>
        /// Build an help string taking xml doc into account
        /// </summary>
        /// <param name="x_members">the members with "VisibleFromScript" attribute</param>
        /// <returns></returns>
        private static String BuildMembersHelpFromXml(IEnumerable<MemberInfo> x_members)
        {
            if (x_members == null)
                return String.Empty;

            MemberInfo memb = x_members.FirstOrDefault();
            if (memb == null)
                return String.Empty;

            StringBuilder helpStr = new StringBuilder();
            // Holds the distinct CodeBase URIs of the declaring assemblies in first-seen order;
            // each names one XML documentation file to try.
            List<String> xmlFiles = new List<String>();

            xmlFiles.Add(memb.DeclaringType.Assembly.CodeBase);
            foreach (var l_member in x_members)
            {
                if (!xmlFiles.Exists(x => x == l_member.DeclaringType.Assembly.CodeBase))
                    xmlFiles.Add(l_member.DeclaringType.Assembly.CodeBase);
            }

            // One running counter numbers entries across all assemblies.
            Int32 count = 1;
            foreach (String file in xmlFiles)
            {
                UriBuilder uri = new UriBuilder(file);
                // The CodeBase URI is unescaped to a local path and its extension swapped, so an
                // assembly at .../Board.dll is documented by .../Board.xml beside it. When that
                // file is absent, none of that assembly's members appear in the help.
                String xmlFile = Path.ChangeExtension(Uri.UnescapeDataString(uri.Path), ".xml");
                if (File.Exists(xmlFile))
                {
                    XmlDocument doc = new XmlDocument();
                    // With XmlResolver set to null, loading resolves no external entities or DTDs.
                    doc.XmlResolver = null;
                    doc.Load(xmlFile);

                    foreach (var l_member in x_members)
                    {
                        // only process member from this file
                        if (l_member.DeclaringType.Assembly.CodeBase != file)
                            continue;

                        PropertyInfo l_prop = l_member as PropertyInfo;
                        MethodInfo l_meth = l_member as MethodInfo;

                        String memberKind = l_prop != null ? "P" : "M";
                        String memberXmlName = PritaRel.Config.XmlDocUtils.getXmlName(l_member);
                        // Doc-comment IDs write nested types with '.' where reflection uses '+',
                        // so Outer+Inner becomes Outer.Inner.
                        memberXmlName = memberXmlName.Replace("+", ".");
                        // starts-with accepts any documented ID that begins with the built name.
                        XmlNode nodeMember = doc.SelectSingleNode("//member[starts-with(@name, '" + memberXmlName + "')]");

                        // fall back on a lookup by name only
                        bool partialMatch = false;
                        if (nodeMember == null)
                        {
                            // The fallback ID has no parameter list, e.g. M:Ns.Board.Read, so it
                            // can match any overload or any member whose name begins with Read.
                            // Such entries are flagged as not fully found.
                            memberXmlName = memberKind + ":" + l_member.DeclaringType.FullName + "." + l_member.Name;
                            nodeMember = doc.SelectSingleNode("//member[starts-with(@name, '" + memberXmlName + "')]");
                            partialMatch = true;
                        }

                        // A member with no matching node produces no entry and does not advance
                        // the counter.
                        if (nodeMember == null)
                            continue;

                        if (partialMatch)
                            helpStr.Append(String.Format("{0}: (Xml full help not found)\n", count));
                        else
                            helpStr.Append(String.Format("{0}:\n", count));
                        count++;

                        ParameterInfo[] l_parameters = null;

                        // Add some sort of prototype
                        if (l_prop != null)
                        {
                            // e.g. a public int Count with both accessors prints as int Count {
                            // get; set; }, with the type spelled by PrettifyType.
                            helpStr.Append(PritaRel.Config.XmlDocUtils.PrettifyType(l_prop.PropertyType) + " " + l_member.Name + " {");
                            if (l_prop.GetGetMethod()?.IsPublic ?? false) helpStr.Append(" get;");
                            if (l_prop.GetSetMethod()?.IsPublic ?? false) helpStr.Append(" set;");
                            helpStr.Append(" }");
                        }
                        else
                        {
                            helpStr.Append(PritaRel.Config.XmlDocUtils.PrettifyType(l_meth.ReturnType) + " " + l_meth.Name);

                            // treat generic methods
                            if (l_meth.IsGenericMethod)
                            {
                                // MethodInfo.ToString puts generic arguments in brackets, e.g. T
                                // Get[T](Int32), so the second split piece is T. With no bracket
                                // the index throws, and <T> is written instead.
                                var methName = l_meth.ToString().Split(new char[] { '[', ']' });
                                try
                                {
                                    helpStr.Append("<" + methName[1] + ">");
                                }
                                catch
                                {
                                    helpStr.Append("<T>");
                                }

                            }


                            l_parameters = l_meth.GetParameters();
                            helpStr.Append("(");
                            for (Int32 iParam = 0; iParam < l_parameters.Length; ++iParam)
                            {
                                if (iParam > 0)
                                    helpStr.Append(",");

                                ParameterInfo l_param = l_parameters[iParam];

                                // treat generic params
                                if (l_param.ParameterType.ContainsGenericParameters)
                                {
                                    // For a parameter of type List`1 shown as List`1[T] items, the
                                    // type name before the backtick gives List and the bracketed
                                    // text gives T, producing List<T>.
                                    var genName = l_param.ToString().Split(new char[] { '[', ']' });
                                    var paramAndGenName = l_param.ParameterType.Name.Split(new char[] { '`' });
                                    try
                                    {
                                        helpStr.Append(paramAndGenName[0] + "<" + genName[1] + ">");
                                    }
                                    catch
                                    {
                                        helpStr.Append(paramAndGenName[0]);
                                    }
                                }
                                else
                                {
                                    helpStr.Append(PritaRel.Config.XmlDocUtils.PrettifyType(l_param.ParameterType));
                                }
                                helpStr.Append(" ");
                                helpStr.Append(l_param.Name);
                                if (l_param.IsOptional)
                                {
                                    helpStr.Append(" = ");
                                    // These defaults are only for display: strings appear without
                                    // quotes and enums use the prettified type name, unlike the
                                    // compilable text AddMethod writes.
                                    if (l_param.DefaultValue is Enum)
                                    {
                                        helpStr.Append(PritaRel.Config.XmlDocUtils.PrettifyType(l_param.DefaultValue.GetType()));
                                        helpStr.Append(".");
                                    }
                                    if (l_param.DefaultValue is Boolean)
                                    {
                                        helpStr.Append(((bool)(l_param.DefaultValue)) ? "true" : "false");
                                    }
                                    else
                                    {
                                        helpStr.Append(l_param.DefaultValue?.ToString() ?? "null");
                                    }
                                }
                            }
                            helpStr.Append(")");
                        }

                        helpStr.AppendLine();

                        XmlNode summary = nodeMember.SelectSingleNode("summary");
                        if (summary != null)
                            helpStr.AppendLine("\t" + PritaRel.Config.XmlDocUtils.CleanUpComment(summary.InnerText));

                        foreach (XmlNode typeParam in nodeMember.SelectNodes("typeparam"))
                            helpStr.AppendLine("\tparam type: " + PritaRel.Config.XmlDocUtils.CleanUpComment(typeParam.Attributes["name"].InnerText) + " -> " + PritaRel.Config.XmlDocUtils.CleanUpComment(typeParam.InnerText));

                        foreach (XmlNode param in nodeMember.SelectNodes("param"))
                        {
                            // Only param tags that name an actual parameter of the method are
                            // printed.
                            if (l_parameters.Count(x_p => x_p.Name == param.Attributes["name"].InnerText) > 0)
                                helpStr.AppendLine("\tparam: " + PritaRel.Config.XmlDocUtils.CleanUpComment(param.Attributes["name"].InnerText) + " -> " + PritaRel.Config.XmlDocUtils.CleanUpComment(param.InnerText));
                        }

                        XmlNode returnVal = nodeMember.SelectSingleNode("returns");
                        if (returnVal != null)
                            helpStr.AppendLine("\treturns: " + PritaRel.Config.XmlDocUtils.CleanUpComment(returnVal.InnerText));

                        XmlNode remarks = nodeMember.SelectSingleNode("remarks");
                        if (remarks != null)
                            helpStr.AppendLine("\tremarks: " + PritaRel.Config.XmlDocUtils.CleanUpComment(remarks.InnerText));

                        helpStr.AppendLine();
                    }
                }
            }
            return helpStr.ToString();
        }



    }

}
