/*
 * Loads, holds and saves program settings as one indented JSON file. The file holds the recent
 * config and script lists, the last directories by category, board library settings and an
 * AppSettingsType object. The constructor resolves file names against the application path and
 * loads the settings file. If that file is missing it loads a default file, and otherwise it
 * writes fresh defaults at once. The Add, Remove and SetLastDirectory methods change memory and
 * save the whole file. The nested classes are field holders whose initializers serve as defaults
 * for keys absent from the JSON.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using static PritaRel.Tools.AmplHistoPlot;

namespace PritaRel.Tools
{
    public class BoardLibSettings
    {
        /// <summary>
        /// Not written to the JSON; the Settings constructor sets it to the settings file path
        /// after loading.
        /// </summary>
        [JsonIgnore]
        public string JsonFilename { get; internal set; }

        /// <summary>
        /// Each section starts with its defaults, so a section missing from the JSON leaves those
        /// defaults in place.
        /// </summary>
        public BoardIdSettings BoardId = new BoardIdSettings();
        public FX3Settings FX3 = new FX3Settings();
        public ConfigurationSettings Configuration = new ConfigurationSettings();
        public ReadoutSettings Readout = new ReadoutSettings();

        public BoardLibSettings()
        {
        }


        public class FX3Settings
        {
            public bool DisableLed = false;
            public ushort BootProgrammerWait = 500;
        }

        public class ConfigurationSettings
        {
            public int DefaultSelDevices = 0xFF;
            public int[] ScriptWindowSize = { 640, 480 };
            public uint[] TextBufferRangeAutoDelete = { 500, 1000 };
            /// <summary>
            /// Left null when absent from the JSON, like SocketServer below; no default object is
            /// created for them.
            /// </summary>
            public BoardOnEthernet BoardOnEthernet;

            public bool DefaultConfigExtXML = false;
            public bool DefaultConfigExtJsonCompactMode = false;

            public SocketServer SocketServer;

            public int[] BlockSend1Send2SleepMs = new int[3];
            public bool SkipSanityCheck = false;
            public bool SkipHardwareVIdsCheck = false;
            public bool SkipProductVIdCheck = false;
            public bool ResetDAQTimeOn1stXferByte = false;
            public MessageSeverity LogMessageSeverityLevel;
        }

        /// <summary>
        /// Writes a byte array as a JSON array of numbers rather than the base64 string Json.NET
        /// uses by default, and reads either form back.
        /// </summary>
        public class ByteArrayConverter : JsonConverter
        {
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                if (value == null)
                {
                    writer.WriteNull();
                    return;
                }

                byte[] array = (byte[])value;
                writer.WriteStartArray();

                for (int item = 0; item < array.Length; item++)
                {
                    writer.WriteValue(array[item]);
                }

                writer.WriteEndArray();
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                // Reads tokens until the closing bracket: integers become bytes, comments are
                // skipped and any other token throws; Convert.ToByte throws OverflowException for
                // values outside 0..255, such as 256.
                if (reader.TokenType == JsonToken.StartArray)
                {
                    List<byte> byteList = new List<byte>();
                    while (reader.Read())
                    {
                        switch (reader.TokenType)
                        {
                            default:
                                throw new Exception(
                                    $"Unexpected token when reading bytes: {reader.TokenType} on position {((JsonTextReader)reader).LineNumber}/{((JsonTextReader)reader).LinePosition}");
                            case JsonToken.Comment:
                                break;
                            case JsonToken.Integer:
                                byteList.Add(Convert.ToByte(reader.Value));
                                break;
                            case JsonToken.EndArray:
                                return byteList.ToArray();
                        }
                    }

                    // Reached when the input ends before the closing bracket of the array.
                    throw new Exception($"Unexpected end when reading bytes on position {((JsonTextReader)reader).LineNumber}/{((JsonTextReader)reader).LinePosition}");
                }

                if (reader.TokenType == JsonToken.String)
                {
                    // Return array of base64-decoded string
                    return Convert.FromBase64String((string)reader.Value);
                }

                throw new Exception(
                    $"Unexpected token parsing binary. Expected StartArray, got {reader.TokenType} on position {((JsonTextReader)reader).LineNumber}/{((JsonTextReader)reader).LinePosition}");
            }

            public override bool CanConvert(Type objectType)
            {
                return objectType == typeof(byte[]);
            }
        }

        public class BoardOnEthernet
        {
            public bool Enabled = false;
            /// <summary>
            /// Written as a number list through ByteArrayConverter; defaults to four zero bytes.
            /// </summary>
            [JsonConverter(typeof(ByteArrayConverter))]
            public byte[] LocalIP = new byte[4];

            public bool UDPLegacyPorts = false;

            /// <summary>
            /// Null unless present in the JSON.
            /// </summary>
            public BoardIP[] BoardIPs;

            public class BoardIP
            {
                [JsonConverter(typeof(ByteArrayConverter))]
                public byte[] IP = new byte[4];

                public string Name;

                [JsonConverter(typeof(ByteArrayConverter))]
                public byte[] DaqPC_IP = new byte[4];
            }
        }

        public class SocketServer
        {
            public bool StartSocketServer = false;
            public ushort IPport = 11000;

            [JsonConverter(typeof(ByteArrayConverter))]
            public byte[] LocalIP = new byte[4];

            public bool BoardIdToIPport = true;
        }

        public class BoardIdSettings
        {
            public bool AutoBoardId = true;
            public byte Default = 0;
            public bool BroadcastEn = false;
        }

        public class ReadoutSettings
        {
            public bool RamTestEnable = false;
            public bool MonitoringQueue;
            public bool UDPReadout = false;
            public bool AllowUSB2 = false;
            public bool SkipHDDSizeCheck = false;
            public UDPSettings UDPsettings;
            
            public bool EventDisplay;
            
            public uint BytesPerEvent;

            public class UDPSettings
            {
                [JsonConverter(typeof(ByteArrayConverter))]
                public byte[] IPaddress = new byte[4];
                public ushort Port = 11000;
                [JsonConverter(typeof(ByteArrayConverter))]
                public byte[] LocalIP = new byte[4];
            }
        }
    }

    /// <summary>
    /// Section types for application settings; the nested Application class has a parameterless
    /// constructor, so it can serve as AppSettingsType.
    /// </summary>
    public class BaseAppSettings
    {
        public class Application
        {
            public Board Board = new Board();
            public DataProcessing DataProcessing = new DataProcessing();
            public Debug Debug = new Debug();
        }

        public class Board
        {
            public bool AbsoluteChannelIndex = true;
        }

        public class Debug
        {
            public bool SerialPortTest = false;
            public bool TabVisible = true;
        }

        public class PlotColors
        {
            public Color[] Colors;

            /// <summary>
            /// One colour per plot slot, sized by AmplPlot.NB_PLOTS; the four explicit entries rely
            /// on that value being 4.
            /// </summary>
            public PlotColors()
            {
                Colors = new Color[AmplPlot.NB_PLOTS];
                Colors[0] = new Color(200, 20, 20);
                Colors[1] = new Color(80, 80, 200);
                Colors[2] = new Color(0, 200, 0);
                Colors[3] = new Color(200, 0, 200);
            }
        }

        public class DataProcessing
        {
            public ulong NbMaxWordConv;
            public string CsvSeparator = ";";
            public PlotColors PlotColors = new PlotColors();
        }
    }

    /// <summary>
    /// The new() constraint lets Data create a default AppSettingsType when no file is loaded.
    /// </summary>
    public class Settings<AppSettingsType> : ILibSettings where AppSettingsType : class, new()
    {
        /// <summary>
        /// The whole content of the JSON file, with its public fields as top-level keys; the limits
        /// are stored with the lists, so the file can change them.
        /// </summary>
        private class Data
        {
            public byte NbMaxLastConfigs = 15;
            public byte NbMaxLastScripts = 15;
            public List<string> LastConfigs = new List<string>();
            public List<string> LastScripts = new List<string>();
            public Dictionary<string, string> LastDirectories = new Dictionary<string, string>();
            public BoardLibSettings BoardLib = new BoardLibSettings();
            public AppSettingsType Application = new AppSettingsType();
        }

        private readonly Data m_data;

        public string Filename { get; }
        public string DefaultFilename { get; }

        /// <summary>
        /// Copies, so callers cannot change the stored lists; changes go through the Add and Remove
        /// methods, which also save.
        /// </summary>
        public string[] LastConfigs { get { return m_data.LastConfigs.ToArray(); } }
        public string[] LastScripts { get { return m_data.LastScripts.ToArray(); } }

        /// <summary>
        /// Returns the live object held by m_data, so changes made through it are written by the
        /// next Save.
        /// </summary>
        public AppSettingsType AppSettings { get { return m_data.Application; } }

        public BoardLibSettings BoardLibSettings { get { return m_data.BoardLib; } }

        public Settings(string x_configFilename, string x_configDefaultFilename = null)
        {
            // Turns a file name into a full path under Utils.ApplicationPath, where Path.Combine
            // returns x_filename unchanged when it is rooted; null, blank names and names FileInfo
            // rejects all throw.
            Func<string, string, string> l_buildAndCheckFilename = (string x_filename, string x_varName) =>
            {
                if (x_filename == null)
                {
                    throw new NullReferenceException("The var name 'x_varName' in Settings function l_buildAndCheckFilename is null");
                }

                if (String.IsNullOrWhiteSpace(x_filename))
                {
                    throw new ArgumentException(x_varName, "Empty or whitespace string for config filename");
                }

                string l_fullPath = System.IO.Path.Combine(Utils.ApplicationPath, x_filename);

                FileInfo file = null;
                try
                {
                    // FileInfo is built only to validate the path; these three exceptions from its
                    // constructor become one ArgumentException below.
                    file = new FileInfo(l_fullPath);
                }
                catch (ArgumentException) { }
                catch (PathTooLongException) { }
                catch (NotSupportedException) { }
                if (ReferenceEquals(file, null))
                {
                    throw new ArgumentException("x_filename", "Invalid filename");
                }

                return l_fullPath;
            };

            Filename = l_buildAndCheckFilename(x_configFilename, "x_configFilename");
            DefaultFilename = x_configDefaultFilename == null ? null : l_buildAndCheckFilename(x_configDefaultFilename, "x_configDefaultFilename");

            // Only settings read from Filename have their recent lists trimmed; the default file
            // is read as is, and its content reaches Filename only at the next Save.
            if (File.Exists(Filename))
            {
                m_data = JsonConvert.DeserializeObject<Data>(File.ReadAllText(Filename));
                checkNbMaxFiles();
            }
            else if ((DefaultFilename != null) && File.Exists(DefaultFilename))
            {
                m_data = JsonConvert.DeserializeObject<Data>(File.ReadAllText(DefaultFilename));
            }
            else
            {
                m_data = new Data();
                // Writes the defaults so the next start finds Filename.
                Save();
            }
            // Set on every load path, since JsonFilename is excluded from the JSON and so never
            // comes from the file.
            m_data.BoardLib.JsonFilename = Filename;
        }

        public void Save()
        {
            // The whole of m_data is written each time, replacing the file's content.
            string json = JsonConvert.SerializeObject(m_data, Formatting.Indented);
            File.WriteAllText(Filename, json);
        }

        /// <summary>
        /// Removes entries from index NbMax to the end, keeping the first ones; e.g. 18 configs
        /// with a limit of 15 lose entries 15, 16 and 17.
        /// </summary>
        private void checkNbMaxFiles()
        {
            if (m_data.LastConfigs.Count > m_data.NbMaxLastConfigs)
            {
                m_data.LastConfigs.RemoveRange(m_data.NbMaxLastConfigs, m_data.LastConfigs.Count - m_data.NbMaxLastConfigs);
            }

            if (m_data.LastScripts.Count > m_data.NbMaxLastScripts)
            {
                m_data.LastScripts.RemoveRange(m_data.NbMaxLastScripts, m_data.LastScripts.Count - m_data.NbMaxLastScripts);
            }
        }

        /// <summary>
        /// The most recent entry is last. If x_configFilename is already last, nothing changes and
        /// nothing is saved; otherwise an earlier copy is removed, the first entry is dropped when
        /// the list is full, and the name is appended. With 15 entries and a new name, the first
        /// goes and the list stays at 15.
        /// </summary>
        public void AddRecentConfig(string x_configFilename)
        {
            if (m_data.LastConfigs.LastOrDefault() != x_configFilename)
            {
                m_data.LastConfigs.Remove(x_configFilename);
                if (m_data.LastConfigs.Count >= m_data.NbMaxLastConfigs)
                {
                    m_data.LastConfigs.Remove(m_data.LastConfigs.First());
                }
                m_data.LastConfigs.Add(x_configFilename);
                Save();
            }
        }

        public void RemoveRecentConfig(string x_configFilename)
        {
            // Saves only when the name was present.
            if (m_data.LastConfigs.Remove(x_configFilename))
            {
                Save();
            }
        }

        /// <summary>
        /// Same rules as AddRecentConfig, applied to the script list with its own limit.
        /// </summary>
        public void AddRecentScript(string x_configFilename)
        {
            if (m_data.LastScripts.LastOrDefault() != x_configFilename)
            {
                m_data.LastScripts.Remove(x_configFilename);
                if (m_data.LastScripts.Count >= m_data.NbMaxLastScripts)
                {
                    m_data.LastScripts.Remove(m_data.LastScripts.First());
                }
                m_data.LastScripts.Add(x_configFilename);
                Save();
            }
        }

        public void RemoveRecentScript(string x_configFilename)
        {
            if (m_data.LastScripts.Remove(x_configFilename))
            {
                Save();
            }
        }

        /// <summary>
        /// Without a stored entry the application path is returned, with a "util" subfolder for the
        /// FX3Upgrade category; this default is not stored.
        /// </summary>
        public string GetLastDirectory(string x_categoryName)
        {
            if (!m_data.LastDirectories.TryGetValue(x_categoryName.ToString(), out string directory))
            {
                directory = Utils.ApplicationPath;
                if (x_categoryName == DirectoryCategory.FX3Upgrade.ToString())
                {
                    directory = System.IO.Path.Combine(directory, "util");
                }
            }
            return directory;
        }

        public string GetLastDirectory(DirectoryCategory x_categoryName)
        {
            return GetLastDirectory(x_categoryName.ToString());
        }

        public void SetLastDirectory(string x_categoryName, string x_directory)
        {
            // previousValue is null when the category is missing, so a first non-null directory
            // always counts as a change.
            m_data.LastDirectories.TryGetValue(x_categoryName, out string previousValue);
            if (x_directory != previousValue)
            {
                // Exceptions from storing or saving are caught and ignored, so the new value may
                // stay only in memory until a later Save succeeds.
                try
                {
                    m_data.LastDirectories[x_categoryName] = x_directory;
                    Save();
                }
                catch
                {
                }
            }
        }

        public void SetLastDirectory(DirectoryCategory x_categoryName, string x_directory)
        {
            SetLastDirectory(x_categoryName.ToString(), x_directory);
        }
    }
}
