/*
 * Reads and writes the description trees as JSON with Newtonsoft.Json. Polymorphic $type names map
 * to a fixed table of description classes, and properties with private setters can still be
 * filled. LoadConfigDescTree resets device indexes, parses, and sanity-checks unless told to skip.
 * It also stores the USB-or-Ethernet choice in static state that LoadConfigDescUsbEthSettings
 * reads later, so the tree must be loaded first for the Ethernet file to be picked. Writing uses
 * the same binder and resolver, so its output can be parsed back.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Reflection;
using System.Runtime.Serialization;

namespace PritaRel.Config
{
    public static class JsonConverter
    {
        /// <summary>
        /// Two-way table between the type names written in $type and the description classes; a
        /// type not listed here can be neither written nor read with a type tag.
        /// </summary>
        private static readonly Dictionary<string, Type> m_bindings = new Dictionary<string, Type>
        {
            { "PritaRel.Config.DescRoot", typeof(DescTreeRoot) },
            { "PritaRel.Config.DescArray", typeof(DescTreeArray) },
            { "PritaRel.Config.DescVariable", typeof(DescTreeVar) },
            { "PritaRel.Config.DescUsbEthSettings", typeof(DescTreeUsbEthSettings) },
            { "PritaRel.Config.DescVersionsSettings", typeof(DescTreeVersionsSettings) },
        };

        private class ConfigTypeNameSerializationBinder : SerializationBinder
        {
            /// <summary>
            /// Finds the name by scanning the table. The assembly name is left null, so $type holds
            /// only the table key; for example, DescTreeArray is written as
            /// "PritaRel.Config.DescArray".
            /// </summary>
            public override void BindToName(Type x_serializedType, out string x_assemblyName, out string x_typeName)
            {
                x_assemblyName = null;
                foreach (var binding in m_bindings)
                {
                    if (binding.Value == x_serializedType)
                    {
                        x_typeName = binding.Key;
                        return;
                    }
                }
                throw new NotSupportedException();
            }

            /// <summary>
            /// Accepts a $type only when it carries no assembly part and its name is a table key;
            /// anything else throws NotSupportedException and stops the parse.
            /// </summary>
            public override Type BindToType(string x_assemblyName, string x_typeName)
            {
                if (x_assemblyName == null && m_bindings.TryGetValue(x_typeName, out Type type))
                {
                    return type;
                }

                throw new NotSupportedException();
            }
        }

        private static bool OnEthernet = false;

        public static DescTreeUsbEthSettings LoadConfigDescUsbEthSettings()
        {
            // load from the root json config
            var configFilename = OnEthernet ? "eth-config.json" : "usb-config.json";
            // The file name is relative, so it resolves against the process's current working
            // directory.
            return ParseJson<DescTreeUsbEthSettings>(System.IO.File.ReadAllText(configFilename));
        }
        public static DescTreeVersionsSettings LoadConfigDescVersionsSettings(string x_jsonFilename)
        {
            // load from package
            return ParseJson<DescTreeVersionsSettings>(System.IO.File.ReadAllText(x_jsonFilename));
        }

        public static DescTreeRoot LoadConfigDescTree(string x_jsonFilename, bool x_skipSanityCheck = false, bool x_onEthernet = false)
        {
            OnEthernet = x_onEthernet;
            DeviceIndexList.ClearAllDeviceIndexList();

            var descTreeRoot = ParseJson<DescTreeRoot>(System.IO.File.ReadAllText(x_jsonFilename));
            if(!x_skipSanityCheck)
            {
                descTreeRoot.SanityCheck();
            }
            return descTreeRoot;
        }

        public static void WriteConfigDescTree(string x_jsonFilename, DescTreeRoot x_descTreeRoot)
        {
            // TypeNameHandling.Auto emits $type only where a value's runtime type differs from the
            // declared member type; DefaultValueHandling.Ignore leaves out members equal to their
            // type's default, such as 0, false or null.
            var json = JsonConvert.SerializeObject(x_descTreeRoot, Formatting.Indented,
               new JsonSerializerSettings
               {
                   TypeNameHandling = TypeNameHandling.Auto,
                   Binder = new ConfigTypeNameSerializationBinder(),
                   ContractResolver = new PrivatePropsContractResolver(),
                   DefaultValueHandling = DefaultValueHandling.Ignore
               });


            System.IO.File.WriteAllText(x_jsonFilename, json);
        }

        private static T ParseJson<T>(string x_json)
        {
            // Uses the same binder and resolver as the writer, so the table keys written there are
            // the names accepted here.
            return JsonConvert.DeserializeObject<T>(x_json, 
                new JsonSerializerSettings
                {
                    TypeNameHandling = TypeNameHandling.Auto,
                    Binder = new ConfigTypeNameSerializationBinder(),
                    ContractResolver = new PrivatePropsContractResolver()
                });
        }

        private class PrivatePropsContractResolver : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                // as we could have inheritance in DescTreeRoot, we need to handle the object setting by their
                // setter with private access (If we consider that our Desc Tree are stable until after the loading phase)
                JsonProperty prop = base.CreateProperty(member, memberSerialization);
                // When a property's setter is not public, Writable is turned on if any setter
                // exists, so Json.NET assigns through a private setter; getter-only properties
                // stay unwritable.
                if (!prop.Writable)
                {
                    var property = member as PropertyInfo;
                    var hasPrivateSetter = property.GetSetMethod(true) != null;
                    prop.Writable = hasPrivateSetter;
                }
                return prop;
            }
        }
    }
}
