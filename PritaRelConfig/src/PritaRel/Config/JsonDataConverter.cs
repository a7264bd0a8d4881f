/*
 * Writes a DataTreeRoot to a JSON file with Json.NET and reads one back. Loading checks the file
 * version against the version of the description tree, then rebuilds the data tree from the parsed
 * JObject. A name-to-type table and a serialization binder restrict type names to a fixed set of
 * data tree classes, written without assembly names.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

namespace PritaRel.Config
{
    public static class JsonDataConverter
    {
        /// <summary>
        /// Null arguments throw NullReferenceException before any file is touched; output is
        /// indented unless x_compactJson is true.
        /// </summary>
        public static void SaveConfigDataToJson(string x_jsonFilename, DataTreeRoot x_dataTreeRoot, bool x_compactJson = false)
        {
            if (x_jsonFilename == null)
            {
                throw new NullReferenceException("The file 'x_jsonFilename' in JsonDataConverter.SaveConfigDataToJson is null");
            }

            if (x_dataTreeRoot == null)
            {
                throw new NullReferenceException("The DataTreeRoot 'x_dataTreeRoot' in JsonDataConverter.SaveConfigDataToJson is null");
            }

            var l_serializerSettings = new JsonSerializerSettings()
            {
                Formatting = x_compactJson ? Formatting.None : Formatting.Indented,
            };

            var l_jsonDataTree = JsonConvert.SerializeObject(x_dataTreeRoot, l_serializerSettings);

            // WriteAllText creates the file or replaces its contents.
            System.IO.File.WriteAllText(x_jsonFilename, l_jsonDataTree);
        }

        public static DataTreeRoot LoadConfigDataFromJson(string x_jsonFilename, DescTreeRoot x_descTreeRoot)
        {
            if (x_descTreeRoot == null)
            {
                throw new NullReferenceException("The DescTreeRoot 'x_descTreeRoot' in JsonDataConverter.LoadConfigDataFromJson is null");
            }

            // The file must hold a top-level Info object with a File_Version entry.
            JObject o = JObject.Parse(System.IO.File.ReadAllText(x_jsonFilename));
            var info = o["Info"];
            VersionNumber l_fileVersion = new VersionNumber(info["File_Version"].ToString());
            // A file newer than the description tree is rejected; equal or older versions are
            // passed on with the parsed JObject for DataTreeRoot to load.
            if (l_fileVersion.CompareTo(x_descTreeRoot.Version) > 0)
            {
                throw new InvalidOperationException($"Can't load configuration with version number {l_fileVersion} which is greater the version supported by the application {x_descTreeRoot.Version}");
            }

            return new DataTreeRoot(x_descTreeRoot, l_fileVersion, o);
        }

        /// <summary>
        /// DataTreeUsbEthSettings is written and read under the name DataTreeUsbSettings.
        /// </summary>
        private static readonly Dictionary<string, Type> m_bindings = new Dictionary<string, Type>()
        {
            {nameof(DataTreeVar), typeof(DataTreeVar)},
            {nameof(DataTreeBoard), typeof(DataTreeBoard)},
            {"DataTreeUsbSettings", typeof(DataTreeUsbEthSettings)},
            {nameof(DataTreeSetParameters), typeof(DataTreeSetParameters)},
            {nameof(DataTreeGetParameters), typeof(DataTreeGetParameters)},
            {nameof(DataTreeArray), typeof(DataTreeArray)},
        };

        private class ConfigTypeNameSerializationBinder : SerializationBinder
        {
            /// <summary>
            /// Maps a type to its table key with no assembly name; a type missing from the table
            /// throws NotSupportedException.
            /// </summary>
            public override void BindToName(Type x_serializedType, out string x_assemblyName, out string x_typeName)
            {
                x_assemblyName = null;
                foreach (var l_pair in m_bindings)
                {
                    if (l_pair.Value == x_serializedType)
                    {
                        x_typeName = l_pair.Key;
                        return;
                    }
                }

                throw new NotSupportedException(x_serializedType.Name + " not found in known list of Data Tree classes");
            }

            /// <summary>
            /// Accepts only names without an assembly that appear in the table, so any other type
            /// name in the JSON throws.
            /// </summary>
            public override Type BindToType(string x_assemblyName, string x_typeName)
            {
                Type l_rt;
                if (x_assemblyName == null && m_bindings.TryGetValue(x_typeName, out l_rt))
                {
                    return l_rt;
                }

                throw new NotSupportedException(x_typeName + " not found in known list of Data Tree classes");
            }
        }
    }
}
