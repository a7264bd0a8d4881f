using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PritaRel.Config
{
   /// <summary>
   /// Data tree usb settings. Contains the usb settings and pid and lib pid lists.
   /// </summary>
   [JsonObject]
   public sealed class DataTreeUsbEthSettings : DataTreeNode, IDataTreeNodeWithChildren, IEnumerable<DataTreeNode>
   {
      /// <summary>
      /// Children (actual usb settings).
      /// </summary>
      public IReadOnlyList<DataTreeVar> Settings { get; private set; }

      /// <summary>
      /// Timeout setting.
      /// </summary>       
      [JsonIgnore]
      public DataTreeVar Timeout { get { return GetVar("Timeout"); } }
      /// <summary>
      /// The stop DAQ end setting.
      /// </summary>      
      [JsonIgnore]
      public DataTreeVar StopDaqEndTimeout { get { return GetVar("StopDaqEndTimeout"); } }

      /// <summary>
      /// The start request only setting.
      /// </summary>      
      [JsonIgnore]
      public DataTreeVar StartRequestOnly { get { return GetVar("StartRequestOnly"); } }

      /// <summary>
      /// The stop on timeout setting.
      /// </summary>      
      [JsonIgnore]
      public DataTreeVar StopOnTimeout { get { return GetVar("StopOnTimeout"); } }

      /// <summary>
      /// The automatic reset on timeout setting.
      /// </summary>      
      [JsonIgnore]
      public DataTreeVar AutoResetOnTimeout { get { return GetVar("AutoResetOnTimeout"); } }

      /// <summary>
      /// The packet size setting.
      /// </summary>      
      [JsonIgnore]
      public DataTreeVar PacketSize { get { return GetVar("PacketSize"); } }

      /// <summary>
      /// The packets setting.
      /// </summary>      
      [JsonIgnore]
      public DataTreeVar Packets { get { return GetVar("Packets"); } }

      /// <summary>
      /// The file limit on kilobytes.
      /// </summary>      
      [JsonIgnore]
      public DataTreeVar FileLimitKB { get { return GetVar("FileLimit"); } }

      /// <summary>
      /// The queues setting.
      /// </summary>      
      [JsonIgnore]
      public DataTreeVar Queues { get { return GetVar("Queues"); } }

      /// <summary>
      /// Taken directly from the versions settings description and not read from the file.
      /// </summary>
      [JsonIgnore]
      public VersionIdentifierList PIds { get; }

      [JsonIgnore]
      public VersionIdentifierList LibIds { get; }

      /// <summary>
      /// Copy and compare treat the settings as the only children; PIds and LibIds are not copied
      /// or compared.
      /// </summary>
      [JsonIgnore]
      IReadOnlyList<DataTreeNode> IDataTreeNodeWithChildren.Children { get { return Settings; } }

      /// <summary>
      /// Creates a data tree usb eth settings node from an XML node.
      /// </summary>
      /// <param name="x_board">Parent board node.</param>
      /// <param name="x_descUsbEthSettings">Associated descriptive node (defines the layout and location of variables).</param>
      /// <param name="x_descVersionsSettings">Settings node defining valid PIDs and LIBs.</param>
      /// <param name="x_xmlNode">XML node containing the information about values.</param>
      internal DataTreeUsbEthSettings(DataTreeBoard x_board,
         DescTreeUsbEthSettings x_descUsbEthSettings,
         DescTreeVersionsSettings x_descVersionsSettings,
         XmlNode x_xmlNode = null) : base(x_board, x_descUsbEthSettings)
      {
         // Settings variables get a null version, so the version-dependent lookup and value
         // updates receive null.
         Settings = (from l_descVar in x_descUsbEthSettings.Settings
                     select new DataTreeVar(this, l_descVar, null, x_xmlNode)).ToArray();
         PIds = x_descVersionsSettings.PIds;
         LibIds = x_descVersionsSettings.LibIds;
      }

      /// <summary>
      /// Creates a data tree usb eth settings node from a JSON node.
      /// </summary>
      /// <param name="x_board">Parent board node.</param>
      /// <param name="x_descUsbEthSettings">Associated descriptive node (defines the layout and location of variables).</param>
      /// <param name="x_descVersionsSettings">Settings node defining valid PIDs and LIBs.</param>
      /// <param name="x_jToken">JSON node containing the information about values.</param>
      internal DataTreeUsbEthSettings(DataTreeBoard x_board,
        DescTreeUsbEthSettings x_descUsbEthSettings,
        DescTreeVersionsSettings x_descVersionsSettings,
        JToken x_jToken) : base(x_board, x_descUsbEthSettings)
      {
         Settings = (from l_descVar in x_descUsbEthSettings.Settings
                     select new DataTreeVar(this, l_descVar, null, x_jToken, "Settings")).ToArray();
         PIds = x_descVersionsSettings.PIds;
         LibIds = x_descVersionsSettings.LibIds;
      }

      /// <summary>
      /// Actual local copy implementation (copies value).
      /// </summary>
      /// <param name="x_src">Source element.</param>
      protected override void CopyFromImpl(DataTreeNode x_src)
      {
         CopyChildren((IDataTreeNodeWithChildren)x_src, this);
      }

      /// <summary>
      /// Actual local comparison implementation (compares value).
      /// </summary>
      /// <param name="x_other">Element that is compared to this.</param>
      /// <exception cref="ConfigComparisonException">Thrown if comparison fails.</exception>
      protected override void CompareToImpl(DataTreeNode x_other)
      {
         CompareChildren((IDataTreeNodeWithChildren)x_other, this);
      }

      /// <summary>
      /// Enumerates the settings.
      /// </summary>
      public IEnumerator<DataTreeNode> GetEnumerator()
      {
         return Settings.GetEnumerator();
      }

      IEnumerator IEnumerable.GetEnumerator()
      {
         return Settings.GetEnumerator();
      }

      /// <summary>
      /// Returns the var with provided name (useful to obtain settings for internal communication).
      /// </summary>
      /// <param name="name">Variable name.</param>
      /// <returns>
      /// Actual variable (throws if not found).
      /// </returns>
      private DataTreeVar GetVar(string name)
      {
         // First throws InvalidOperationException when no setting has that name.
         return Settings.First(c => c.Name == name);
      }

     
   }
}
