/*
 * Builds documentation-comment member IDs from reflection members, such as "T:Ns.Outer.Inner" or
 * "M:Ns.Type.Method(System.Int32)", and renders types as short readable names. getXmlName picks a
 * one-letter kind prefix from the member type and, for methods and constructors, appends a
 * parenthesised parameter list. PrettifyType and CleanUpComment are independent helpers for
 * display text.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace PritaRel.Config
{
    public static class XmlDocUtils
    {
        /// <summary>
        /// Computes the XML documentation name of a member.
        /// </summary>
        public static string getXmlName(MemberInfo x_member)
        {
            char fxnType;
            // Types use their full name, in which nested types carry '+'; other members join the
            // declaring type's full name and the member name, so a constructor starts as
            // "Ns.Type..ctor".
            string path = (x_member is Type) ? ((Type)x_member).FullName : $"{x_member.DeclaringType.FullName}.{x_member.Name}";

            var memType = x_member.MemberType;
            switch (memType)
            {
                case MemberTypes.Constructor:
                    // The constructor's ".ctor" becomes "#ctor", then control falls into the
                    // method case to get the M prefix and parameter list.
                    path = path.Replace(".ctor", "#ctor");
                    goto case MemberTypes.Method;
                case MemberTypes.Method:
                    fxnType = 'M';

                    if ((x_member as MethodInfo)?.IsGenericMethod == true)
                    {
                        // A generic method gets the suffix ``1 after its name, whatever its number
                        // of type parameters.
                        path = $"{path}{'`'}{'`'}1";
                    }

                    var parameters = ((MethodBase)x_member).GetParameters();
                    string formattedParameterTypes = "";
                    for(int i = 0; i < parameters.Length; ++i)
                    {

                        // A constructed generic parameter type is rebuilt from the text before its
                        // first backtick plus braces around its type arguments. A List<int>
                        // parameter becomes "System.Collections.Generic.List{System.Int32}", and
                        // an argument that is itself a type parameter becomes ``0.
                        if (parameters[i].ParameterType.IsGenericType)
                        {
                            var descr = parameters[i].ToString();
                            descr = descr.Replace('[', '{');
                            descr = descr.Replace(']', '}');
                            try
                            {
                                var namespaces = descr.Split('`');
                                formattedParameterTypes = $"{formattedParameterTypes}{namespaces[0]}{{";
                                for (int j = 0; j < parameters[i].ParameterType.GenericTypeArguments.Length; ++j)
                                {
                                    if (parameters[i].ParameterType.GenericTypeArguments[j].IsGenericParameter)
                                    {
                                        formattedParameterTypes = $"{formattedParameterTypes}{'`'}{'`'}0";
                                    }
                                    else
                                    {
                                        formattedParameterTypes += parameters[i].ParameterType.GenericTypeArguments[j].FullName;
                                    }

                                    if (j < parameters[i].ParameterType.GenericTypeArguments.Length - 1)
                                    {
                                        formattedParameterTypes += ",";
                                    }
                                }

                                formattedParameterTypes += "}";
                            }
                            catch
                            {
                            }
                        }
                        else if (parameters[i].ParameterType.IsGenericParameter)
                        {
                            // A bare type parameter such as T is written as ``0.
                            formattedParameterTypes = $"{formattedParameterTypes}{'`'}{'`'}0";
                        }
                        else
                        {
                            formattedParameterTypes += parameters[i].ParameterType.FullName;
                        }

                        if (i < parameters.Length - 1)
                        {
                            formattedParameterTypes += ",";
                        }
                    }

                    // A method without parameters gets no parentheses at all, e.g.
                    // "M:Ns.Type.Run".
                    if (!string.IsNullOrEmpty(formattedParameterTypes))
                    {
                        path += "(" + formattedParameterTypes + ")";
                    }
                    break;

                case MemberTypes.Event:
                    fxnType = 'E';
                    break;
                case MemberTypes.Field:
                    fxnType = 'F';
                    break;
                case MemberTypes.NestedType:
                    // Nested type names use '.' in place of reflection's '+', so Outer+Inner
                    // becomes Outer.Inner.
                    path = path.Replace('+', '.');
                    goto case MemberTypes.TypeInfo;
                case MemberTypes.TypeInfo:
                    fxnType = 'T';
                    break;
                case MemberTypes.Property:
                    fxnType = 'P';
                    break;
                default:
                    // Any other member type, such as MemberTypes.Custom, is rejected.
                    throw new ArgumentException("Unknown member type", "member");
            }

            return string.Format("{0}:{1}", fxnType, path);
        }

        /// <summary>
        /// Checks run in order. Common built-ins map to C# keywords, but the unsigned types map to
        /// CLR names (ushort gives "UInt16"). Types not listed, such as float, fall through to the
        /// later rules and come back as their full name, "System.Single".
        /// </summary>
        public static string PrettifyType(Type x_type)
        {
            if (x_type == typeof(void)) return "void";
            if (x_type == typeof(bool)) return "bool";
            if (x_type == typeof(char)) return "char";
            if (x_type == typeof(short)) return "short";
            if (x_type == typeof(int)) return "int";
            if (x_type == typeof(double)) return "double";
            if (x_type == typeof(long)) return "long";
            if (x_type == typeof(byte)) return "byte";
            if (x_type == typeof(ushort)) return "UInt16";
            if (x_type == typeof(uint)) return "UInt32";
            if (x_type == typeof(ulong)) return "UInt64";
            if (x_type == typeof(object)) return "object";
            if (x_type == typeof(string)) return "string";

            // Enums are shown by their short name, without namespace.
            if (x_type.IsSubclassOf(typeof(Enum)))
            {
                return x_type.Name;
            }

            if (x_type.IsSubclassOf(typeof(Delegate)))
            {
                // Delegates drop the backtick arity and list their type arguments by short name:
                // Action<int> gives "Action<Int32>".
                var xmlCompliantName = x_type.Name.Split('`');
                var genericArgs = x_type.GenericTypeArguments;
                if (genericArgs.Length > 0)
                {
                    var typeArgs = string.Join(",", genericArgs.Select(x => x.Name).ToArray());
                    xmlCompliantName[0] += "<" + typeArgs + ">";
                }
                return xmlCompliantName[0];
            }

            if (x_type.FullName != null)
            {
                return x_type.FullName;
            }

            // FullName is null for types such as generic type parameters, which fall back to their
            // bare name, e.g. "T".
            return x_type.Name;
        }

        public static string CleanUpComment(string x_comment)
        {
            // Every whitespace run, line breaks included, becomes one space and both ends are
            // trimmed, so text spread over several indented lines comes back as one line.
            return Regex.Replace(x_comment, @"\s+", " ").Trim();
        }
    }
}
