/*
 * Turns a one-line command such as Lib.Member(arg, "text") into a property read or method call on
 * a registered library object, using reflection. Interpret tokenizes the snippet. FunctionAndArg
 * checks the bracket and comma layout and returns the name followed by the arguments.
 * CheckAndConvertArgs resolves the member and converts each argument string to its parameter type,
 * and checkLibMember fetches the target object. The member list and the library-name dictionary
 * are set up in the constructor and only read afterwards. Calls are marshalled to the main thread
 * unless the member carries VisibleFromSocketNoInvokeAttribute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PritaRel.Board;
using PritaRel.Config;
using PritaRel.Tools;
using UFE_PritaRel.Scripting;

namespace PritaRel.Scripting
{
    public class Interpreter : UFE_GenericReflection
    {
        /// <summary>
        /// Each of these characters always forms a token of its own. FunctionAndArg compares
        /// against them by index: 0 is the open bracket, 1 the closed bracket and 2 the argument
        /// separator.
        /// </summary>
        static readonly char[] m_separators = new[] { '(', ')', ',' };

        /// <summary>
        /// Members reachable from commands, as returned by BuildMembers. They are searched by name
        /// only, so Interpret first narrows the list to the library's type.
        /// </summary>
        List<MemberInfo> m_members;
        /// <summary>
        /// Maps a library name, the part before the dot in a command, to the object whose members
        /// are read or invoked.
        /// </summary>
        Dictionary<string, object> m_objectsLib;
        /// <summary>
        /// When true, string parameters must be written with surrounding double quotes, which are
        /// stripped before the call.
        /// </summary>
        bool m_checkStringsBrackets;
        MainThread m_mainThread;


        /// <summary>
        /// Splits the snippet into tokens: each separator alone, a quoted string kept with its
        /// quotes, or any other run of characters up to whitespace or a separator. For example,
        /// Lib.Set(3, "a b") gives six tokens: Lib.Set, the open bracket, 3, the comma, "a b" with
        /// its quotes, and the closed bracket. Inside a quoted token only \" is unescaped. A quote
        /// inside an unquoted token, or an unclosed string, throws ArgumentException.
        /// </summary>
        static string[] Tokenizer(string x_snippet)
        {
            if (x_snippet == null) { throw new NullReferenceException("The string 'x_snippet' in Interpreter.Tokenizer is null"); }

            char quote = '\"';
            char backslash = '\\';
            string replace = $"{backslash}{quote}";

            List<string> items = new List<string>();
            int pos = 0;

            while (pos < x_snippet.Length)
            {
                int start;
                // Jump whitespace, but not beyond the end of the string
                for (start = pos; start < x_snippet.Length && Char.IsWhiteSpace(x_snippet[start]); start++) { }
                pos = start;

                bool contains_string = false;

                if (start < x_snippet.Length)
                {
                    // Kick out separators immediately
                    bool is_separator = m_separators.Contains(x_snippet[pos]);
                    // pos moves past the first character here, so a separator ends up as a
                    // one-character token and the branches below continue from the next character.
                    pos++;

                    if (!is_separator)
                    {
                        if (x_snippet[pos - 1] == quote)
                        {
                            // Handle a quoted string
                            contains_string = true;

                            while (pos < x_snippet.Length && x_snippet[pos] != quote)
                            {
                                // A backslash skips the following character, so an escaped quote
                                // does not end the string.
                                if (x_snippet[pos] == backslash) pos++;
                                pos++;
                            }

                            if (pos >= x_snippet.Length || x_snippet[pos] != quote) throw new ArgumentException("Found unterminated string");

                            // Step past the closing quote so that it stays part of the token.
                            pos++;
                        }
                        else
                        {
                            // Go through everything until a separator or whitespace
                            while (pos < x_snippet.Length && !m_separators.Contains(x_snippet[pos])
                                   && !Char.IsWhiteSpace(x_snippet[pos]))
                            {
                                if (x_snippet[pos] == quote) throw new ArgumentException("Found string quotes in the middle of a token");
                                pos++;
                            }
                        }
                    }
                }

                // start equals the length only when nothing but trailing whitespace was left, and
                // then no token is added.
                if (start < x_snippet.Length)
                {
                    string tok = x_snippet.Substring(start, pos - start);
                    if (contains_string) tok = tok.Replace(replace, quote.ToString()); // Replace escaped quotes with plain quotes
                    items.Add(tok);
                }
            }

            return items.ToArray();
        }

        // Returns the function and the argument
        static string[] FunctionAndArg(string[] x_tokens)
        {
            List<string> l_ret = new List<string>();
            int tokenLength = x_tokens.Length;

            // A trailing semicolon is allowed; after a closed bracket the tokenizer emits it as a
            // token of its own.
            if (tokenLength > 0 && x_tokens[tokenLength - 1] == ";") tokenLength--;

            if (tokenLength == 0) throw new ArgumentException("No command found");

            l_ret.Add(x_tokens[0]);

            // A bare name with no brackets is accepted and yields a one-element result.
            if (tokenLength == 1) return l_ret.ToArray();

            // Anything with brackets needs at least the name, the open bracket and the closed
            // bracket.
            if (tokenLength < 3) throw new ArgumentException("Syntax error (too few separators)");

            // If not the right brackets for the method
            if (x_tokens[1] != m_separators[0].ToString())
            {
                throw new ArgumentException("Missing open bracket");
            }

            if (x_tokens[tokenLength - 1] != m_separators[1].ToString())
            {
                throw new ArgumentException("Missing closed bracket");
            }

            // Tokens between the brackets alternate between argument and comma. For name ( 3 , x
            // ), tokenLength is 6 and args is 3: index 2 gives 3, index 3 must be the comma, and
            // index 4 gives x, so the result is name, 3, x.
            int args = tokenLength - 3;

            if (args > 0)
            {
                for (int i = 0; i < args; i++)
                {
                    if (i % 2 == 0)
                    {
                        l_ret.Add(x_tokens[i + 2]);
                    }
                    else
                    {
                        if (x_tokens[i + 2] != m_separators[2].ToString())
                        {
                            throw new ArgumentException("Missing argument separator");
                        }
                    }
                }

            }

            return l_ret.ToArray();
        }

        /// <summary>
        /// Resolves the Module.Member name in x_functionAndArg[0] against x_memberList by member
        /// name only, taking the first match, and reports the module part through x_lib. Properties
        /// may not be given arguments and return null. Methods have their arguments converted
        /// starting after the name. Any other member type throws.
        /// </summary>
        static object[] CheckAndConvertArgs(List<MemberInfo> x_memberList, string[] x_functionAndArg,
                                            out MemberInfo x_member, out string x_lib, bool x_checkStringsBrackets)
        {
            object[] l_methodArgs = null;

            string[] l_memberSplit = x_functionAndArg[0].Split(new[] { '.' });

            // Any dot-separated parts beyond the second are ignored.
            if (l_memberSplit.Length < 2)
            {
                throw new ArgumentException("Synthax must be 'Module.Member' for '" + x_functionAndArg[0] + "'");
            }

            x_member = x_memberList.Find(x => x.Name == l_memberSplit[1]);

            if (x_member == null)
            {
                throw new ArgumentException("Member '" + l_memberSplit[1] + "' is not found in the command list of '" + l_memberSplit[0] + "'");
            }

            x_lib = l_memberSplit[0];

            if (x_member.MemberType == MemberTypes.Property)
            {
                if (x_functionAndArg.Length > 1)
                {
                    throw new ArgumentException("Property '" + x_functionAndArg[0] + "' does not take any argument");
                }
                return l_methodArgs;
            }

            if (x_member.MemberType == MemberTypes.Method)
            {
                l_methodArgs = CheckAndConvertMethodArgs((MethodInfo)x_member, x_functionAndArg, x_checkStringsBrackets, 1);
                return l_methodArgs;
            }

            throw new ArgumentException("'" + x_functionAndArg[0] + "' is not a correct method or property");
        }

        /// <summary>
        /// Converts argument strings, starting at x_startIndex, into an array that matches the
        /// method's parameters in order. Missing optional arguments take their default values.
        /// Enums are parsed by name or number with Enum.Parse, a string[] parameter takes every
        /// remaining argument, and anything else goes through Convert.ChangeType. For M(int a, int
        /// b = 5) with name, "3" and start index 1, a becomes 3 and b the default 5.
        /// </summary>
        public static object[] CheckAndConvertMethodArgs(MethodInfo x_method, string[] x_functionAndArg, bool x_checkStringsBrackets, int x_startIndex = 0)
        {
            List<object> l_methodArgs = new List<object>();
            ParameterInfo[] l_param = x_method.GetParameters();
            // Used only to word the error message when the argument count does not match.
            int compulsoryParamCount = l_param.Where(x_s => (null != x_s) && !x_s.IsOptional).Count();

            for (int i = 0; i < l_param.Length; i++)
            {
                try
                {
                    object obj;
                    // x_functionAndArg.Length - x_startIndex is the number of supplied arguments;
                    // an optional parameter at or past that count takes its default.
                    if (l_param[i].IsOptional && i >= x_functionAndArg.Length - x_startIndex)
                    {
                        obj = l_param[i].DefaultValue;
                    }
                    else if (l_param[i].ParameterType.BaseType == typeof (Enum))
                    {
                        obj = Enum.Parse(l_param[i].ParameterType, x_functionAndArg[i + x_startIndex]);
                    }
                    else if (l_param[i].ParameterType == typeof (string) && x_checkStringsBrackets)
                    {
                        string l_quotedArg = x_functionAndArg[i + x_startIndex];
                        // With quote checking on, a string argument without quotes at both ends
                        // falls into the generic catch below and gets the parameter-type message.
                        if (l_quotedArg[0] != '\"' || l_quotedArg[l_quotedArg.Length - 1] != '\"')
                        {
                            throw new ArgumentException();
                        }
                        obj = l_quotedArg.Substring(1, l_quotedArg.Length - 2);
                    }
                    else if (l_param[i].ParameterType == typeof (string[]))
                    {
                        // Collects this argument and all following ones, stripping quotes only
                        // when they are present at both ends. Setting i to the parameter count
                        // ends the loop, so any parameter after a string[] is never filled and the
                        // count check below fails.
                        var l_remainingArgs = new string[x_functionAndArg.Length - i - x_startIndex];
                        for (int index = i + x_startIndex; index < x_functionAndArg.Length; index++)
                        {
                            var str = x_functionAndArg[index];
                            if (x_checkStringsBrackets)
                            {
                                if (str[0] == '\"' && str[str.Length-1]=='\"')
                                    str = str.Substring(1, str.Length - 2);
                            }
                            l_remainingArgs[index-i-x_startIndex] = str;
                        }
                        obj = l_remainingArgs;
                        i = l_param.Length;
                    }
                    else
                    {
                        obj = Convert.ChangeType(x_functionAndArg[i + x_startIndex], l_param[i].ParameterType);
                    }

                    l_methodArgs.Add(obj);
                }
                catch(IndexOutOfRangeException)
                {
                }
                catch
                {
                    // Every other conversion failure, such as an unknown enum name or an
                    // unparsable number, becomes a message naming the parameter and its type.
                    throw new ArgumentException(string.Format("Parameter '{0}' of '{1}' expects a {2} type", l_param[i].Name, x_method.Name,
                        l_param[i].ParameterType));
                }
            }

            // A shortfall here means a compulsory argument was missing. Reading past the supplied
            // arguments raised IndexOutOfRangeException, which the catch above swallows, so that
            // parameter was skipped.
            if (l_param.Length != l_methodArgs.Count)
            {
                if (compulsoryParamCount != l_param.Length)
                    throw new ArgumentException($"'{x_method.Name}' expects {compulsoryParamCount} compulsory arguments and {l_param.Length - compulsoryParamCount} optional arguments");

                throw new ArgumentException($"'{x_method.Name}' expects {compulsoryParamCount} arguments");
            }

            return l_methodArgs.ToArray();
        }


        /// <summary>
        /// The library dictionary starts empty and is passed to BuildMembers along with the
        /// synchronization, board and application objects and the two attribute types. Interpret
        /// and checkLibMember later look library names up in it.
        /// </summary>
        public Interpreter(MainThread x_mainThread, UFE_IGenericSynchronization x_syncObj,
            BoardScripting x_boardLinkObj, UFE_BaseSynchronization x_appObj, Type x_attrType,
            Type x_attrTypeNoInvoke, bool x_checkStringsBrackets = true)
        {
            if (x_mainThread == null)
                throw new NullReferenceException("The MainThread 'x_mainThread' in ScriptRunner.GenericScriptDialogs is null");

            m_mainThread = x_mainThread;
            m_objectsLib = new Dictionary<string, object>();
            m_members = BuildMembers(m_objectsLib, null, x_syncObj, x_boardLinkObj, x_appObj, x_attrType, x_attrTypeNoInvoke);
            m_checkStringsBrackets = x_checkStringsBrackets;
        }

        /// <summary>
        /// Runs one command and returns the property value or the method's return value; null or
        /// empty input returns null. Parsing and argument errors are thrown as ArgumentException on
        /// the calling thread, before any member is invoked.
        /// </summary>
        public object Interpret(string x_snippet)
        {
            if (string.IsNullOrEmpty(x_snippet)) return null;

            MemberInfo l_member;
            string l_lib;
            string[] l_functionAndArg = FunctionAndArg(Tokenizer(x_snippet));
            List<MemberInfo> l_candidates = m_members;
            object l_libObj;
            // When the prefix names a known library, only members reflected from that object's
            // type are candidates, so two libraries can expose members with the same name. An
            // unknown prefix searches all members and then fails in checkLibMember.
            if (m_objectsLib.TryGetValue(l_functionAndArg[0].Split(new[] { '.' })[0], out l_libObj))
                l_candidates = m_members.FindAll(x => x.ReflectedType == l_libObj.GetType());
            object[] l_objectsParam = CheckAndConvertArgs(l_candidates, l_functionAndArg,
                                                          out l_member, out l_lib, m_checkStringsBrackets);

            object l_obj = checkLibMember(l_member, l_lib);

            // Members carrying VisibleFromSocketNoInvokeAttribute are read or called directly on
            // the current thread. All others go through RunOnMainThread, and its return value is
            // passed back.
            var l_attribs = l_member.GetCustomAttributes(typeof(VisibleFromSocketNoInvokeAttribute), true);
            bool noInvoke = l_attribs != null && l_attribs.Length != 0;

            if (l_member.MemberType == MemberTypes.Property)
            {
                PropertyInfo l_prop = (PropertyInfo)l_member;

                if (noInvoke)
                    return l_prop.GetValue(l_obj);

                return m_mainThread.RunOnMainThread(() =>
                {
                    return l_prop.GetValue(l_obj);
                });
            }

            {
                // CheckAndConvertArgs returns only for properties and methods, so any member
                // reaching this point is a method.
                MethodInfo l_method = (MethodInfo)l_member;

                if (noInvoke)
                    return l_method.Invoke(l_obj, l_objectsParam);

                return m_mainThread.RunOnMainThread(() =>
                {
                    return l_method.Invoke(l_obj, l_objectsParam);
                });
            }
        }

        /// <summary>
        /// Returns the object registered under x_lib. Throws unless the member was reflected from
        /// exactly that object's type, so a member resolved from another library's type is rejected
        /// here.
        /// </summary>
        private object checkLibMember(MemberInfo x_member, string x_lib)
        {
            object l_ret;
            if (!m_objectsLib.TryGetValue(x_lib, out l_ret))
            {
                throw new ArgumentException("'" + x_lib + "' is not found in the library list");
            }

            if (x_member.ReflectedType != l_ret.GetType())
            {
                throw new ArgumentException(string.Format("'{0}' is not found in the methods/properties of library '{1}'", x_member, x_lib));
            }
            return l_ret;
        }
    }
}
