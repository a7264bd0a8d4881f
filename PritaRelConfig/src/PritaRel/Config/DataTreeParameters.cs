using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PritaRel.Config
{
   /// <summary>
   /// Data tree common parameters node. Contains common behaviour for "set" and "get" parameters.
   /// Content is a list of variables.
   /// </summary>
   /// <seealso cref="DataTreeNode" />
   /// <seealso cref="IDataTreeNodeWithChildren" />
   [JsonObject]
   public abstract class DataTreeParameters : DataTreeNode, IDataTreeNodeWithChildren, IEnumerable<DataTreeNode>
   {
      /// <summary>
      /// Gets the actual parameters.
      /// </summary>
      [JsonIgnore]
      public IReadOnlyList<DataTreeVar> Parameters { get; private set; }      

      /// <summary>
      /// Serialized view: only Saved parameters are written, so variables that reset
      /// automatically or are read-only are not saved.
      /// </summary>
      [JsonProperty(PropertyName = "Parameters")]
      public IReadOnlyList<DataTreeBitArrayNode> SParameters
      {
         get
         {
            List<DataTreeBitArrayNode> parameters = new List<DataTreeBitArrayNode>();
            foreach (var param in Parameters)
            {
               // skip not-written parameters
               if (param != null)
               {
                  if (param.Desc.Behavior == DescTreeVar.BehaviorFlags.Saved)
                     parameters.Add(param);
               }
               else
               {
                  // Null entries are kept as they are and serialize as null.
                  parameters.Add(param);
               }
            }
            return parameters;
         }
      }

      /// <summary>
      /// Gets the parameters values as 16 bits (as defined in the XML).
      /// </summary>
      [JsonIgnore]
      public ushort ParamValue
      {
         // Every parameter writes into one 16-bit window, so each parameter's bit offset plus size
         // must stay within 16 bits or BitArray throws.
         get
         {
            int[] arr = new int[1];
            var bitArray = new BitArray(16);
            foreach(var param in Parameters)
            {
               param.WriteToBitArray(bitArray);
            }
            bitArray.CopyTo(arr, 0);
            // BitArray.CopyTo packs bit 0 into the lowest bit of the int; the cast keeps the low
            // 16 bits.
            return (ushort)arr[0];
         }

         set
         {
            // The ushort widens to int, so bits 16 to 31 are zero and the array still has 32
            // entries.
            var bitArray = new BitArray(new int[] {value});
            foreach(var param in Parameters)
            {
               // Each parameter sets its value from its own bit window, raising change events only
               // where values differ.
               param.ReadFromBitArray(bitArray);
            }
         }
      }

      /// <summary>
      /// All children, for private usage.
      /// </summary>
      [JsonIgnore]
      IReadOnlyList<DataTreeNode> IDataTreeNodeWithChildren.Children { get { return Parameters; } }

      /// <summary>
      /// Creates a data tree parameters node from an XML node.
      /// </summary>
      /// <param name="x_board">Parent board node.</param>
      /// <param name="x_descTreeParams">Associated descriptive node (defines the layout and location of variables).</param>
      /// <param name="x_xmlNode">XML node containing the information about values.</param>
      internal DataTreeParameters(DataTreeBoard x_board, DescTreeParameters x_descTreeParams, XmlNode x_xmlNode = null)
         : base(x_board, x_descTreeParams)
      {
         Parameters = (from l_descVar in x_descTreeParams.Parameters
                       select new DataTreeVar(this, l_descVar, null, x_xmlNode)).ToArray();
      }

      /// <summary>
      /// Creates a data tree parameters node from a JSON node.
      /// </summary>
      /// <param name="x_board">Parent board node.</param>
      /// <param name="x_descTreeParams">Associated descriptive node (defines the layout and location of variables).</param>
      /// <param name="x_jToken">JSON node containing the information about values.</param>
      internal DataTreeParameters(DataTreeBoard x_board, DescTreeParameters x_descTreeParams, JToken x_jToken) 
         : base(x_board, x_descTreeParams)
      {
         // Values are looked up in the JSON "Parameters" array.
         Parameters = (from l_descVar in x_descTreeParams.Parameters
                       select new DataTreeVar(this, l_descVar, null, x_jToken, "Parameters")).ToArray();
      }

      /// <summary>
      /// Gets the common variable definition (to be used in software logic such as communication).
      /// </summary>
      /// <param name="name">Variable name.</param>
      /// <returns>
      /// The instance of <see cref="DataTreeVar"/> with the specified name (throws if not found).
      /// </returns>
      public DataTreeVar GetVar(string name)
      {
         // First throws InvalidOperationException when no parameter has that name.
         return Parameters.First(c => c.Name == name);
      }

      /// <summary>
      /// Returns a formatted string displaying all parameters values.
      /// </summary>
      /// <returns>
      /// Formatted string displaying all parameters values.
      /// </returns>
      public string GetValues()
      {
         StringBuilder sResult = new StringBuilder();

         sResult.Append(Name + " variables:\n");
         foreach (var variable in Parameters)
         {
            // Shows the display value, after any conversion formula.
            sResult.Append(string.Format("{0}:   {1}\n", variable.Name, variable.Value));
         }

         return sResult.ToString();
      }

      /// <summary>
      /// Perform "auto reset" on all parameters.
      /// </summary>
      public void AutoResetVariables()
      {
         foreach (var variable in Parameters)
         {
            variable.AutoReset();
         }
      }

      /// <summary>
      /// Perform initial "bit array index" computation on all parameters.
      /// </summary>
      internal void ComputeBitArrayIndex()
      {
         foreach (var v in Parameters)
         {
            v.ComputeBitArrayIndex();
         }
      }

      protected override void CopyFromImpl(DataTreeNode x_src)
      {
         CopyChildren((IDataTreeNodeWithChildren)x_src, this);
      }

      protected override void CompareToImpl(DataTreeNode x_other)
      {
         CompareChildren((IDataTreeNodeWithChildren)x_other, this);
      }

      /// <summary>
      /// Enumerates the parameters.
      /// </summary>
      public IEnumerator<DataTreeNode> GetEnumerator()
      {
         return Parameters.GetEnumerator();
      }

      IEnumerator IEnumerable.GetEnumerator()
      {
         return Parameters.GetEnumerator();
      }
   }

   /// <summary>
   /// Data tree set parameters node. Contains common behavior and description for "set" parameters.
   /// </summary>
   /// <seealso cref="DataTreeNode" />
   /// <seealso cref="IDataTreeNodeWithChildren" />
   [JsonObject]
   public class DataTreeSetParameters : DataTreeParameters
   {
      /// <summary>
      /// Creates a data tree set parameters node from an XML node.
      /// </summary>
      /// <param name="x_board">Parent board node.</param>      
      /// <param name="x_descTreeSetParams">Associated descriptive node (defines the layout and location of variables).</param>
      /// <param name="x_xmlNode">XML node containing the information about values.</param>
      internal DataTreeSetParameters(DataTreeBoard x_board, DescTreeSetParameters x_descTreeSetParams, XmlNode x_xmlNode = null)
         : base(x_board, x_descTreeSetParams, x_xmlNode)
      {         
      }

      /// <summary>
      /// Creates a data tree set parameters node from a JSON node.
      /// </summary>
      /// <param name="x_board">Parent board node.</param>      
      /// <param name="x_descTreeSetParams">Associated descriptive node (defines the layout and location of variables).</param>
      /// <param name="x_jToken">JSON node containing the information about values.</param>
      internal DataTreeSetParameters(DataTreeBoard x_board, DescTreeSetParameters x_descTreeSetParams, JToken x_jToken = null)
         : base(x_board, x_descTreeSetParams, x_jToken)
      {
      }
   }

   /// <summary>
   /// Data tree get parameters node. Contains common behavior and description for "get" parameters.
   /// </summary>
   /// <seealso cref="DataTreeNode" />
   /// <seealso cref="IDataTreeNodeWithChildren" />
   [JsonObject]
   public class DataTreeGetParameters : DataTreeParameters
   {
      /// <summary>
      /// Creates a data tree get parameters node from an XML node.
      /// </summary>
      /// <param name="x_board">Parent board node.</param>      
      /// <param name="x_descTreeGetParams">Associated descriptive node (defines the layout and location of variables).</param>
      /// <param name="x_xmlNode">XML node containing the information about values.</param>
      internal DataTreeGetParameters(DataTreeBoard x_board, DescTreeGetParameters x_descTreeGetParams, XmlNode x_xmlNode = null)
         : base(x_board, x_descTreeGetParams, x_xmlNode)
      {
      }

      /// <summary>
      /// Creates a data tree get parameters node from a JSON node.
      /// </summary>
      /// <param name="x_board">Parent board node.</param>      
      /// <param name="x_descTreeGetParams">Associated descriptive node (defines the layout and location of variables).</param>
      /// <param name="x_jToken">JSON node containing the information about values.</param>
      internal DataTreeGetParameters(DataTreeBoard x_board, DescTreeGetParameters x_descTreeGetParams, JToken x_jToken = null)
         : base(x_board, x_descTreeGetParams, x_jToken)
      {
      }
   }
}
