/*
 * Loads the shipped configuration description and tests the trees built from it: device names and
 * defaults, saving and reopening in JSON and XML, migration by a versioning rule, sanity-check
 * refusals, fallback to defaults for bad or missing values, and refusal of a newer file. It also
 * covers the formula parser and the settings defaults. LoadDesc either reads config-desc.json
 * unchanged or applies a JObject edit and loads the result from edited-desc.json, so a test can
 * break or re-version the description. Var walks a dotted path through the tree by child name. All
 * files are written to the current directory, which the constructor sets to the application path.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using PritaRel.Config;
using PritaRel.Tools;
using Xunit;

namespace PritaRel.Tests
{
    /// <summary>
    /// Jobs on the shipped data files (PritaRel/*.json, copied beside the tests). One class, so
    /// the tests never run in parallel: the description loader keeps static state.
    /// </summary>
    public class ConfigTests
    {
        /// <summary>The paths that the programs' code looks up by name.</summary>
        private static readonly string[] m_codePaths =
        {
            "Board.DirectParam.L0FifoReset", "Board.DirectParam.L1FifoReset", "Board.DirectParam.L2FifoReset",
            "Board.DirectParam.FifoDataClear", "Board.DirectParam.SpillCntReset", "Board.DirectParam.TriggerCntReset",
            "Board.DirectParam.ReadoutSigStartReset", "Board.DirectParam.HvOn", "Board.DirectParam.ExtClkSel",
            "Board.DirectParam.GlobalTrigEn", "Board.StatusParam.ExtClkSelLocked", "Board.StatusParam.GtrigSynchronized",
            "Board.StatusParam.GtxRxSynchronized", "Board.DataReadoutParam.MCBReadoutEn", "Board.DataReadoutParam.MCBGreset",
            "FPGA.GlobalControl.MCBClkEn", "FPGA.GlobalControl.MCBSyncEn", "FPGA.GlobalControl.MCBFSyncEn",
            "FPGA.GlobalControl.GbTDMEn", "FPGA.GlobalControl.GbMuxRxEn", "FPGA.GlobalControl.SyncInReadoutEn",
            "FPGA.GlobalControl.ReadoutStopOnSyncRdEn", "FPGA.GlobalControl.ReadoutEnableOnStartSignal",
            "FPGA.GlobalControl.SyncInGtrigOnlyOnSpill", "FPGA.GlobalControl.ReadoutEnableOnSpillGate",
            "FPGA.GlobalControl.SyncInGresetEn", "FPGA.GlobalControl.SyncTrigResetEn", "FPGA.GlobalControl.SyncSpillResetEn",
            "FPGA.GlobalControl.L1HoldHG_Delay", "FPGA.GlobalControl.L1HoldLG_Delay",
        };

        public ConfigTests()
        {
            // The description pulls usb-config.json / eth-config.json / versions-config.json from
            // the current directory; the data files sit beside the (not shadow-copied) assemblies.
            Environment.CurrentDirectory = Utils.ApplicationPath;
        }

        /// <summary>
        /// Every edited load overwrites the same edited-desc.json, which works only because the
        /// tests run one at a time.
        /// </summary>
        private static DescTreeRoot LoadDesc(Action<JObject> x_edit = null, bool x_onEthernet = false)
        {
            string l_file = "config-desc.json";
            if (x_edit != null)
            {
                var l_json = JObject.Parse(File.ReadAllText(l_file));
                x_edit(l_json);
                l_file = "edited-desc.json";
                File.WriteAllText(l_file, l_json.ToString());
            }
            return JsonConverter.LoadConfigDescTree(l_file, false, x_onEthernet);
        }

        private static DataTreeVar Var(DataTreeNode x_root, string x_path)
        {
            // Aggregate starts at the root and, for each name in the path, moves to the first
            // child with that name. For example, "FPGA.GlobalControl.L1HoldHG_Delay" goes root →
            // FPGA → GlobalControl → L1HoldHG_Delay. A missing name makes First throw, and a path
            // that ends on a non-variable fails the cast. Either way the test fails rather than
            // receiving null.
            return (DataTreeVar)x_path.Split('.').Aggregate(x_root, (l_node, l_name) => ((IEnumerable)l_node).Cast<DataTreeNode>().First(c => c.Name == l_name));
        }

        [Theory]
        [InlineData(false, "UsbParam")]
        [InlineData(true, "UsbEthParam")]
        public void ShippedDescriptionBuildsDefaultTree(bool x_onEthernet, string x_settingsName)
        {
            var l_tree = new DataTreeRoot(LoadDesc(null, x_onEthernet));

            // The devices must be exactly these three, in this order.
            Assert.Equal(new[] { "FPGA", "ASIC0", "ASIC1" }, l_tree.Devices.Select(d => d.Name));
            // Each device image is built as for sending it to the board.
            foreach (var l_device in l_tree.Devices) { l_device.WriteToBitArray(new BitArray(l_device.BitSize)); }
            Assert.Contains(DeviceIndexList.UserSetList.Devices, u => u.Name == "Probe");
            // Two paths are added whose parent node depends on the interface: UsbParam for USB and
            // UsbEthParam for Ethernet, as the InlineData pairs them.
            foreach (var l_path in m_codePaths.Concat(new[] { $"Board.{x_settingsName}.StartRequestOnly", $"Board.{x_settingsName}.StopDaqEndTimeout" }))
            {
                Assert.NotNull(Var(l_tree, l_path));
            }
            // The cast matters: Assert.Equal compares boxed values with Equals, so the int 40
            // would not equal a stored ushort 40.
            Assert.Equal((ushort)40, Var(l_tree, "FPGA.GlobalControl.L1HoldHG_Delay").Value);
            Assert.Equal("50ns", Var(l_tree, "ASICs.ASIC1.Global.ShaperTime").Value);
        }

        [Theory]
        [InlineData("saved.json")]
        [InlineData("saved.xml")]
        public void ChangedConfigSavedAndOpenedAgain(string x_file)
        {
            var l_desc = LoadDesc();
            var l_tree = new DataTreeRoot(l_desc);
            // The changes cover several kinds of value: a number, a named choice given as a
            // string, a channel threshold, a boolean and a USB setting.
            Var(l_tree, "FPGA.GlobalControl.L1HoldHG_Delay").Value = 77;
            Var(l_tree, "FPGA.GlobalControl.ReadoutEnableOnStartSignal").Value = "SyncRdEn";
            Var(l_tree, "ASICs.ASIC1.Channel31.Threshold").Value = 1000;
            Var(l_tree, "Board.DirectParam.HvOn").Value = true;
            Var(l_tree, "Board.UsbParam.Timeout").Value = 5000;

            Assert.True(ConfigUtils.SaveConfigFile(x_file, l_tree));
            var l_read = ConfigUtils.OpenConfigFile(x_file, l_desc, out string l_warning);

            Assert.Null(l_warning);
            l_read.CompareTo(l_tree);
            // Reading the threshold back checks that 1000 came through the save-and-open round
            // trip in both file formats.
            Assert.Equal((ushort)1000, Var(l_read, "ASICs.ASIC1.Channel31.Threshold").Value);
        }

        [Fact]
        public void OlderXmlFileMigratedByVersioningRule()
        {
            XmlConverter.SaveConfigDataToXml("old.xml", new DataTreeRoot(LoadDesc()));
            // Renames the saved attribute to the older name L1HoldDelay and sets it to 30, so the
            // file looks as if it was written under the earlier description.
            File.WriteAllText("old.xml", File.ReadAllText("old.xml").Replace("L1HoldHG_Delay=\"40\"", "L1HoldDelay=\"30\""));
            var l_desc = LoadDesc(j =>
            {
                j["Version"] = "1.1";
                j.Descendants().OfType<JObject>().First(o => (string)o["Name"] == "L1HoldHG_Delay")["Versioning"] =
                    JArray.Parse("[{ Version: '1.1', PreviousName: 'L1HoldDelay', ConversionFormula: 'value*2' }]");
            });

            var l_tree = ConfigUtils.OpenConfigFile("old.xml", l_desc, out string l_warning);

            Assert.Equal((ushort)60, Var(l_tree, "FPGA.GlobalControl.L1HoldHG_Delay").Value);
            Assert.Contains("L1HoldHG_Delay  <<--  L1HoldDelay", l_warning);
        }

        [Fact]
        public void MathParserFormula()
        {
            // With x = 3: (3 + 1)^2 = 16, 2 * 16 = 32, and sqrt 16 = 4, so the result is 32 - 4 =
            // 28.
            Assert.Equal(28.0, MathParser.MathParser.ParseTerm("2*(x+1)^2 - sqrt 16")(3));
        }

        [Fact]
        public void SettingsReadFromDefaultsFile()
        {
            // The first file is not expected to exist, so every value checked below must come from
            // the defaults file.
            var l_settings = new Settings<BaseAppSettings.Application>("absent-app-settings.json", "app-settings-defaults.json");
            var l_config = l_settings.BoardLibSettings.Configuration;

            Assert.Equal(11000, l_config.SocketServer.IPport);
            Assert.Equal(new byte[] { 127, 0, 0, 1 }, l_config.SocketServer.LocalIP);
            Assert.False(l_config.BoardOnEthernet.Enabled);
            Assert.Equal(new byte[] { 127, 0, 0, 1 }, l_settings.BoardLibSettings.Readout.UDPsettings.IPaddress);
        }

        [Theory]
        [InlineData("$.Children[1].Children[0].MemoryLayout.DeviceIndexes[1].Index", 3, "consecutive")]  // devices 0, 1, 3
        [InlineData("$.Board.DirectParameters.Parameters[7].MemoryLayout.Index", 0, "already cleared")]  // HvOn on bit 0
        [InlineData("$.Board.DirectParameters.Parameters[9].MemoryLayout.Index", 16, "out of bounds")]   // past 16 bits
        [InlineData("$.Board.DataReadoutParameters.Parameters[0].MemoryLayout.Index", 0, "START/STOP")] // bit 0 reserved
        [InlineData("$.DeviceMemorySize", 512, "DPRAM memory size")]                                    // ASIC: 528 bits
        public void SanityCheckRefusesBrokenDescription(string x_path, int x_value, string x_error)
        {
            // The JSONPath picks one value in the description and replaces it with the given
            // number. Loading must then throw InvalidOperationException with a message containing
            // the expected text.
            var l_error = Assert.Throws<InvalidOperationException>(() => LoadDesc(j => j.SelectToken(x_path).Replace(x_value)));
            Assert.Contains(x_error, l_error.Message);
        }

        [Fact]
        public void InvalidOrMissingValuesFallBackToDefaults()
        {
            var l_desc = LoadDesc();
            var l_tree = new DataTreeRoot(l_desc);
            Var(l_tree, "ASICs.ASIC0.Channel0.Threshold").Value = 300;
            JsonDataConverter.SaveConfigDataToJson("bad.json", l_tree);
            var l_json = JObject.Parse(File.ReadAllText("bad.json"));
            // The first Threshold in document order gets 5000, and HvOn is removed entirely. The
            // asserts rely on that first Threshold being ASIC0's Channel0.
            l_json.SelectTokens("$..[?(@.Name == 'Threshold')]").First()["Value"] = 5000;
            l_json.SelectToken("$..[?(@.Name == 'HvOn')]").Remove();
            File.WriteAllText("bad.json", l_json.ToString());

            var l_read = ConfigUtils.OpenConfigFile("bad.json", l_desc, out string l_warning);

            // The result is neither the saved 300 nor the written 5000, so an invalid value is
            // replaced by the description's default rather than kept or clamped.
            Assert.Equal((ushort)250, Var(l_read, "ASICs.ASIC0.Channel0.Threshold").Value);
            Assert.Equal(new[] { "Threshold" }, l_read.InvalidVariables.Select(v => v.Name));
            Assert.Equal(new[] { "HvOn" }, l_read.MissingVariables.Select(v => v.Name));
            Assert.Contains("improper value", l_warning);
        }

        [Fact]
        public void FileNewerThanDescriptionRefused()
        {
            // The file is written under a description re-versioned to 1.1 and then loaded with the
            // unedited one, so its version is newer than the description's.
            JsonDataConverter.SaveConfigDataToJson("newer.json", new DataTreeRoot(LoadDesc(j => j["Version"] = "1.1")));

            Assert.Throws<InvalidOperationException>(() => JsonDataConverter.LoadConfigDataFromJson("newer.json", LoadDesc()));
        }
    }
}
