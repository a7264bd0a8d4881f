using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PritaRel.Config
{
   /// <summary>
   /// Data tree board node. Contains usb settings, direct parameters, data readout parameters and status information.
   /// </summary>
   [JsonObject]
   public sealed class DataTreeBoard : DataTreeNode, IDataTreeNodeWithChildren, IEnumerable<DataTreeNode>
   {        
      /// <summary>
      /// Description of board.
      /// </summary>
      [JsonIgnore]
      public DescTreeBoard Desc { get { return base.Desc as DescTreeBoard; } }

      /// <summary>
      /// Children data trees.
      /// </summary>
      public IReadOnlyList<DataTreeNode> Children { get; private set; }

      /// <summary>
      /// Register parameters (all sub-nodes).
      /// </summary>
      [JsonIgnore]
      public IReadOnlyList<DataTreeParameters> Parameters { get; private set; }

      /// <summary>
      /// Gets the usb settings.
      /// </summary>
      [JsonIgnore]
      public DataTreeUsbEthSettings UsbEthSettings { get; private set; }

      /// <summary>
      /// Gets the direct parameters.
      /// </summary>
      [JsonIgnore]
      public DataTreeSetParameters DirectParameters { get; private set; }

      /// <summary>
      /// Gets the data readout parameters.
      /// </summary>
      [JsonIgnore]
      public DataTreeSetParameters DataReadoutParameters { get; private set; }

      /// <summary>
      /// Gets the status parameters.
      /// </summary>
      [JsonIgnore]
      public DataTreeGetParameters StatusParameters { get; private set; }

      #region Create from XML
      
      /// <summary>
      /// Creates a data tree board from an XML node.
      /// </summary>
      /// <param name="x_dataRoot">Root data tree node.</param>
      /// <param name="x_descBoard">Associated descriptive node (defines the layout and location of variables).</param>     
      /// <param name="x_xmlVersion">XML version.</param>
      /// <param name="x_xmlNode">XML node containing the information about values.</param>      
      internal DataTreeBoard(DataTreeRoot x_dataRoot,
         DescTreeBoard x_descBoard,
         VersionNumber x_xmlVersion,
         XmlNode x_xmlNode = null)
         :base(x_dataRoot, x_descBoard)
      {
         // Version 0.0 is passed for the settings so their lookup gets no migration through the
         // file version.
         var firstVersion = new VersionNumber(0, 0); // No migration action to be performed

         UsbEthSettings = new DataTreeUsbEthSettings(this, x_descBoard.UsbEthSettings, x_descBoard.VersionsSettings,
            GetChildNode(x_xmlNode, x_descBoard.UsbEthSettings, firstVersion));

         // Migration is a special case
         // The problem is that the migration node has values (if they are correct) in the COM file.
         // => migration is done lazily with GetChildNode so that we are given a chance to use those values
         DirectParameters = new DataTreeSetParameters(this, x_descBoard.DirectParameters,
            GetChildNode(x_xmlNode, x_descBoard.DirectParameters, x_xmlVersion));

         // Children are built in this fixed order: settings, direct parameters, data readout
         // parameters, then status parameters. Children and Parameters list them in the same
         // order.
         DataReadoutParameters = new DataTreeSetParameters(this, x_descBoard.DataReadoutParameters,
            GetChildNode(x_xmlNode, x_descBoard.DataReadoutParameters, x_xmlVersion));

         StatusParameters = new DataTreeGetParameters(this, x_descBoard.StatusParameters,
            GetChildNode(x_xmlNode, x_descBoard.StatusParameters, x_xmlVersion));

         Children = new DataTreeNode[] { UsbEthSettings, DirectParameters, DataReadoutParameters, StatusParameters };

         // Register specific parameters in this array
         Parameters = new DataTreeParameters[] {DirectParameters, DataReadoutParameters, StatusParameters};

         // Finalization: compute internal values such as bit array indexes (lazily to avoid lots of re-computation)
         foreach (var param in Parameters)
         {
            // Bit indexes are computed once, after every parameter set exists.
            param.ComputeBitArrayIndex();
         }
      }

      #endregion

      #region Create from JSON (cfg)

      /// <summary>
      /// Creates a data tree board from a JSON token.
      /// </summary>
      /// <param name="x_dataRoot">Root data tree node.</param>
      /// <param name="x_descBoard">Associated descriptive node (defines the layout and location of variables).</param>       
      /// <param name="x_xmlVersion">XML version.</param>
      /// <param name="x_jToken">JSON token containing the value to store.</param>
      internal DataTreeBoard(DataTreeRoot x_dataRoot,
         DescTreeBoard x_descBoard,
         VersionNumber x_xmlVersion,
         JToken x_jToken) : base(x_dataRoot, x_descBoard)
      {
         var firstVersion = new VersionNumber(0, 0); // No migration action to be performed

         UsbEthSettings = new DataTreeUsbEthSettings(this, x_descBoard.UsbEthSettings, x_descBoard.VersionsSettings,
             GetChildNode(x_jToken, x_descBoard.UsbEthSettings, firstVersion));

         // Migration is a special case
         // The problem is that the migration node has values (if they are correct) in the COM file.
         // => migration is done lazily with GetChildNode so that we are given a chance to use those values
         DirectParameters = new DataTreeSetParameters(this, x_descBoard.DirectParameters,
            GetChildNode(x_jToken, x_descBoard.DirectParameters, x_xmlVersion));

         DataReadoutParameters = new DataTreeSetParameters(this, x_descBoard.DataReadoutParameters,
            GetChildNode(x_jToken, x_descBoard.DataReadoutParameters, x_xmlVersion));

         StatusParameters = new DataTreeGetParameters(this, x_descBoard.StatusParameters,
            GetChildNode(x_jToken, x_descBoard.StatusParameters, x_xmlVersion));

         Children = new DataTreeNode[] { UsbEthSettings, DirectParameters, DataReadoutParameters, StatusParameters };

         // Register specific parameters in this array
         Parameters = new DataTreeParameters[] { DirectParameters, DataReadoutParameters, StatusParameters };

         // Finalization: compute internal values such as bit array indexes (lazily to avoid lots of re-computation)
         foreach (var param in Parameters)
         {
            param.ComputeBitArrayIndex();
         }
      }

      #endregion
      
      #region Copy/Compare

      /// <summary>
      /// Actual local copy implementation (copies value).
      /// </summary>
      /// <param name="x_src">Source element.</param>
      protected override void CopyFromImpl(DataTreeNode x_src)
      {
         // Copying assumes the source has the same child layout; a source that does not implement
         // IDataTreeNodeWithChildren throws InvalidCastException.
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

      #endregion    

      #region Enumeration

      /// <summary>
      /// Enumerates the children nodes.
      /// </summary>
      public IEnumerator<DataTreeNode> GetEnumerator()
      {
         return Children.GetEnumerator();
      }

      IEnumerator IEnumerable.GetEnumerator()
      {
         return Children.GetEnumerator();
      }

      #endregion
  
      #region Private members
      

      /// <summary>
      /// Gets the an Xml node associated with provided description (allowing migration).
      /// </summary>
      /// <param name="x_xmlParentNode">Xml (or JSON) node containing the information (from which the node shall be extracted.</param>
      /// <param name="x_descParams">Associated node description.</param>
      /// <param name="x_xmlVersion">Version number.</param>
      /// <param name="x_entryMigratedCallback">
      /// Callback that will be called if migration took place. First parameter will get the entry name ("TreeName" from the <paramref name="x_descParams"/>,
      /// second parameter will get the node path.
      /// </param>
      private System.Xml.XmlNode GetChildNode(System.Xml.XmlNode x_xmlParentNode,
         DescTreeNode x_descParams,
         VersionNumber x_xmlVersion,
         System.Action<string, string> x_entryMigratedCallback = null)
      {
         // A null parent node returns null, so every variable below falls back to its default.
         System.Xml.XmlNode xmlNode = null;

         if (x_xmlParentNode != null)
         {
            xmlNode = x_xmlParentNode.SelectSingleNode(x_descParams.Name);

            var updater = x_descParams.Versioning;
            if (xmlNode == null && updater != null)
            {
               bool needMigration;
               xmlNode = updater.FindXMLNode(x_xmlParentNode, x_xmlVersion, out needMigration);
               if (xmlNode != null)
               {
                  // A node found under an old name without mandatory migration is accepted and
                  // reported through the callback; a mandatory migration throws just like a
                  // missing node.
                  if (needMigration == false)
                  {
                     x_entryMigratedCallback?.Invoke(TreeName, xmlNode.Name);
                  }
                  else
                  {
                     // Mandatory migration => raise exception
                     throw new MissingConfigDataNode(x_descParams);
                  }
               }
            }

            // If still not found, raise exception   
            if (xmlNode == null)
            {
               // When a parent node is given, a child node that cannot be found even through
               // versioning makes loading fail.
               throw new MissingConfigDataNode(x_descParams);
            }
         }

         return xmlNode;
      }

      /// <summary>
      /// Gets the an Json node associated with provided description (allowing migration).
      /// </summary>
      /// <param name="x_jTokenParentNode">Xml (or json(cfg)) node containing the information (from which the node shall be extracted.</param>
      /// <param name="x_descParams">Associated node description.</param>
      /// <param name="x_xmlVersion">Version number.</param>
      /// <param name="x_entryMigratedCallback">
      /// Callback that will be called if migration took place. First parameter will get the entry name ("TreeName" from the <paramref name="x_descParams"/>,
      /// second parameter will get the node path.
      /// </param>
      private JToken GetChildNode(JToken x_jTokenParentNode,
         DescTreeNode x_descParams,
         VersionNumber x_xmlVersion,
         System.Action<string, string> x_entryMigratedCallback = null)
      {
         JToken jTokenNode = null;

         if (x_jTokenParentNode != null)
         {
            // The node name is concatenated into the JSONPath filter, so a name containing a quote
            // would break the expression.
            jTokenNode = x_jTokenParentNode.SelectToken("$.Children[?(@.Name == '" + 
                x_descParams.Name + "')]");

            var updater = x_descParams.Versioning;
            if (jTokenNode == null && updater != null)
            {
               bool needMigration;
               jTokenNode = updater.FindJsonNode(x_jTokenParentNode, x_xmlVersion, out needMigration);
               if (jTokenNode != null)
               {
                  if (needMigration == false)
                  {
                     // Reports the migrated node by its Name property, matching the XML overload.
                     x_entryMigratedCallback?.Invoke(TreeName, (string)jTokenNode.SelectToken(".Name"));
                  }
                  else
                  {
                     // Mandatory migration => raise exception
                     throw new MissingConfigDataNode(x_descParams);
                  }
               }
            }

            // If still not found, raise exception               
            if (jTokenNode == null)
            {
               throw new MissingConfigDataNode(x_descParams);
            }
         }

         return jTokenNode;
      }            

      #endregion
   }
}
