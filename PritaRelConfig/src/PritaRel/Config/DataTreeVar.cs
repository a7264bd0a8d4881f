using System;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PritaRel.Config
{
   /// <summary>
   /// Data tree var node. Contains the current value of a variable of the configuration tree.
   /// </summary>
   [DebuggerDisplay("TreeName = {TreeName}, Value = {Value}")]
   [JsonObject]    
   public sealed class DataTreeVar : DataTreeBitArrayNode
   {
      #region Public members

      /// <summary>
      /// Description of contained variable.
      /// </summary>
      [JsonIgnore]
      public DescTreeVar Desc { get { return base.Desc as DescTreeVar; } }

      /// <summary>
      /// Raw value contained in the variable (as opposed to the <see cref="Value"/> which can be converted for display).
      /// </summary>
      public object RawValue { get { return m_value; } }      

      /// <summary>
      /// Value contained in the variable (taking the conversion formula into account).
      /// </summary>
      public object Value
      {
         // Display value: when the description has a conversion formula, the raw value is passed
         // through it as a string; otherwise the raw value is returned unchanged.
         get
         {
            if (Desc.HasConversionFormula)
            {
               return Desc.Formula.ConvertValue(m_value.ToString(), true);
            }
            else
            {
               return m_value;
            }
         }            

         set
         {
            if (value == null) throw new ArgumentNullException();
            // Incoming values of another type are converted to the type of the current raw value,
            // so m_value keeps the type it received at construction (from Desc.Default or
            // ParseValue).
            if (value.GetType() != m_value.GetType())
            {
               try
               {
                  // Convert.ChangeType throws for unconvertible or out-of-range input (for example
                  // 300 into a byte); that exception is rethrown below with the variable's tree
                  // name.
                  value = Convert.ChangeType(value, m_value.GetType());
               }
               catch
               {
                  throw new InvalidOperationException(String.Format("Set value = {0} of type {1} but the expected type is {2} for '{3}'",
                     value, value.GetType(), m_value.GetType(), TreeName));
               }
            }

            // Events fire only on a real change; setting an equal value does nothing, so repeated
            // copies or reads of the same value stay silent.
            if (m_value == null || !m_value.Equals(value))
            {
               // This holds the previous value, so TriggerValueChanged receives it in its
               // old-value argument.
               var oldValue = m_value;
               m_value = value;
               if (Desc.HasConversionFormula)
               {                  
                  // Subscribers get the display value (after the formula), matching what the Value
                  // getter returns.
                  ValueChanged?.Invoke(Desc.Formula.ConvertValue(m_value.ToString(), true));
               }
               else
               {
                  ValueChanged?.Invoke(value);
               }
               // Only Saved variables notify the root; other behaviors still raise the local
               // ValueChanged event.
               if (Desc.Behavior == DescTreeVar.BehaviorFlags.Saved)
               {
                  Root.TriggerValueChanged(this, oldValue);
               }
            }
         }
      }

      /// <summary>
      /// Gets the value as unsigned int (used when accessing bit arrays).
      /// </summary>
      [JsonIgnore]
      public uint ValueAsUInt32
      {
         get
         {
            // Bit-packing view of the value. Enum values are stored as strings and mapped to their
            // integer through the description; any other type throws.
            switch(Desc.Type)
            {
               // Bool packs as 1 for true and 0 for false.
               case DescTreeVar.VarType.Bool: return (bool)m_value ? (uint)1 : (uint)0;
               case DescTreeVar.VarType.Byte: return (byte)m_value;
               case DescTreeVar.VarType.UInt16: return (ushort)m_value;
               case DescTreeVar.VarType.UInt32: return (uint)m_value;
               case DescTreeVar.VarType.Enum: return (uint)Desc.EnumToInt((string)m_value);
               default: throw new InvalidOperationException(String.Format("Unsupported variable for '{0}' (type = {1} for '{2}'",
                  TreeName, Desc.Type, TreeName));
            }
         }

         set        
         {
            switch(Desc.Type)
            {
               // Any non-zero integer becomes true; only 0 becomes false.
               case DescTreeVar.VarType.Bool: Value = value != 0; break;
               // The casts to byte and ushort are unchecked, so upper bits are dropped (for
               // example 0x1FF becomes 0xFF for a Byte variable).
               case DescTreeVar.VarType.Byte: Value = (byte)value; break;
               case DescTreeVar.VarType.UInt16: Value = (ushort)value; break;
               case DescTreeVar.VarType.UInt32: Value = value; break;
               // Each assignment goes through the Value setter, so change events and root
               // notification apply to values read from bit arrays too.
               case DescTreeVar.VarType.Enum: Value = Desc.IntToEnum((int)value); break;
               default: throw new InvalidOperationException(String.Format("Unsupported variable for '{0}' (type = {1} for '{2}'",
                  TreeName, Desc.Type, TreeName));
            }
         }
      }

      /// <summary>
      /// Gets the aspect to be applied in GUI.
      /// </summary>
      [JsonIgnore]
      public DescTreeVar.GraphicalAspect GuiAspect
      {
         get
         {
            // Without GUI information the variable is always shown enabled.
            if (Desc.Gui != null)
            {
               if (Desc.Gui.SpecialIndexes == false)
               {
                  return Desc.Gui.Graphical;
               }
               else
               {
                  // Per-index rules only apply when the parent is an array instance; elsewhere the
                  // result falls through to Enabled.
                  if (Parent is DataTreeArray)
                  {
                     // Invisible indexes are checked before disabled ones, so an index listed in
                     // both lists is hidden.
                     if (Desc.Gui.InvisibleIndexes?.Any(l_i => l_i == ((DataTreeArray)Parent).InstanceIndex) == true)
                     {
                        return DescTreeVar.GraphicalAspect.NotShown;
                     }
                     if (Desc.Gui.DisabledIndexes?.Any(l_i => l_i == ((DataTreeArray)Parent).InstanceIndex) == true)
                     {
                        return DescTreeVar.GraphicalAspect.Disabled;
                     }
                  }
               }
            }

            return DescTreeVar.GraphicalAspect.Enabled;
         }
      }
     
      #endregion

      #region Public delegates

      /// <summary>
      /// Type of handler that can be attached to event <see cref="ValueChanged"/>.
      /// </summary>
      /// <param name="x_newValue">New value.</param>
      public delegate void ValueChangedHandler(object x_newValue);

      #endregion

      #region Public events      

      /// <summary>
      /// Event called when variable value changes.
      /// </summary>
      public event ValueChangedHandler ValueChanged; 

      #endregion

      #region Internal members

      /// <summary>
      /// Bit array index (computed upon connecting).
      /// </summary>
      [JsonIgnore]
      public ushort BitArrayIndex { get; private set; }    

      #endregion

      #region Private members

      /// <summary>
      /// Tree variable value.
      /// </summary>
      private object m_value;     

      #endregion

      #region Create from XML

      /// <summary>
      /// Creates a data tree variable from an XML node.
      /// </summary>
      /// <param name="x_parent">Parent node.</param>
      /// <param name="x_descTreeVar">Associated descriptive node (defines the parent layout and location of variable).
      /// NULL if root node.</param>
      /// <param name="x_xmlVersion">XML version.</param>
      /// <param name="x_xmlParentNode">XML (or JSON) node containing the information about the child node.</param>
      internal DataTreeVar(DataTreeNode x_parent,
         DescTreeVar x_descTreeVar, 
         VersionNumber x_xmlVersion, 
         XmlNode x_xmlParentNode = null) : base(x_parent, x_descTreeVar)
      {
         // Automatic value reset is done later (only done at very beginning for all nodes,
         // to avoid generating arrays at every auto-reset) => no need (and should not) for those nodes
         if (x_xmlParentNode == null || Desc.Behavior != DescTreeVar.BehaviorFlags.Saved)
         {
            // Variables that are not Saved always start from the default and ignore file
            // content, because auto-reset sets them later.
            m_value = Desc.Default;
         }
         else
         {
            bool needMigration = false;
            var updater = Desc.Versioning;

            // Lookup order: first the attribute under its current name; only if it is absent is
            // the versioning updater asked to find it under an older name.
            var xmlNode = x_xmlParentNode.Attributes?[Name];
            if (xmlNode == null && updater != null)
            {
               xmlNode = updater.FindXMLAttribute(x_xmlParentNode, x_xmlVersion);
               // Finding the attribute through the updater counts as a migration.
               needMigration = xmlNode != null;
            }

            if (xmlNode != null)
            {
               string valueString = xmlNode.Value;

               if (updater != null)
               {
                  // The updater may rewrite the value text for the file's version; any change is
                  // also reported as a migration.
                  bool hasValueChanged = updater.UpdateValue(ref valueString, x_xmlVersion);
                  needMigration |= hasValueChanged;
               }

               try
               {                             
                  // A value that fails to parse or lies outside Min and Max is logged and replaced
                  // by the default instead of stopping the load.
                  m_value = DescTreeVar.ParseValue(valueString, Desc.Type, Desc.Min, Desc.Max, Desc.TreeName);                  
               }
               catch
               {
                  Root.LogInvalidVariable(Desc);                  
                  m_value = x_descTreeVar.Default;
               }
            }
            else
            {
               // A missing attribute is logged and falls back to the default.
               Root.LogMissingVariable(Desc);                              
               m_value = x_descTreeVar.Default;
            }

            if (needMigration)
            {
               // Only reached when xmlNode was found, because needMigration is set only after a
               // successful lookup.
               Root.LogMigratedNode(Desc, VersionUpdater.GetXmlPath(Desc, xmlNode.OwnerElement) + xmlNode.Name);
            }
         }
      }

      #endregion

      #region Create from JSON (cfg)

      /// <summary>
      /// Creates a data tree variable from a JSON token.
      /// </summary>
      /// <param name="x_parent">Parent node.</param>
      /// <param name="x_descTreeVar">Associated descriptive node (defines the parent layout and location of variable).
      /// NULL if root node.</param>      
      /// <param name="x_xmlVersion">XML version.</param>
      /// <param name="x_jTokenParentNode">JSON token containing the value to store.</param>
      /// <param name="x_arrayName">Name of parent array (for find "actual" token in best case).</param>
      internal DataTreeVar(DataTreeNode x_parent,
         DescTreeVar x_descTreeVar,
         VersionNumber x_xmlVersion,
         JToken x_jTokenParentNode,
         string x_arrayName = "Children") : base(x_parent, x_descTreeVar)
      {
         // Automatic value reset is done later (only done at very beginning for all nodes,
         // to avoid generating arrays at every auto-reset) => no need (and should not) for those nodes
         if (x_jTokenParentNode == null || Desc.Behavior != DescTreeVar.BehaviorFlags.Saved)
         {
            m_value = Desc.Default;
         }
         else
         {
            bool needMigration = false;
            var updater = Desc.Versioning;

            // JSONPath filter on the array named by x_arrayName ("Children", "Settings" or
            // "Parameters"), selecting the entry whose Name matches this variable.
            var jTokenValue = x_jTokenParentNode.SelectToken("$." + x_arrayName + "[?(@.Name == '" + Name + "')]");
            if (jTokenValue == null && updater != null)
            {
               jTokenValue = updater.FindJsonAttribute(x_jTokenParentNode, x_xmlVersion);
               needMigration = jTokenValue != null;
            }

            if (jTokenValue != null)
            {
               // The value is read as a string so the XML and JSON paths share the same updater
               // and ParseValue.
               string valueString = (string)jTokenValue.SelectToken(".Value");

               if (updater != null)
               {
                  bool hasValueChanged = updater.UpdateValue(ref valueString, x_xmlVersion);
                  needMigration |= hasValueChanged;
               }

               try
               {
                  m_value = DescTreeVar.ParseValue(valueString, Desc.Type, Desc.Min, Desc.Max, Desc.TreeName);
               }
               catch
               {                  
                  Root.LogInvalidVariable(Desc);
                  m_value = x_descTreeVar.Default;
               }
            }
            else
            {
               Root.LogMissingVariable(Desc);
               m_value = x_descTreeVar.Default;
            }

            if (needMigration)
            {
               Root.LogMigratedNode(Desc, VersionUpdater.GetJsonPath(Desc, jTokenValue));
            }
         }
      }

      #endregion

      #region Copy/Compare      

      /// <summary>
      /// Performs "automatic resets" (at connection).
      /// </summary>
      public override void AutoReset()
      {
         // Only AutoResetNotSaved variables reset, to their default; the change goes through the
         // Value setter and raises ValueChanged.
         if (Desc.Behavior == DescTreeVar.BehaviorFlags.AutoResetNotSaved)
         {
            Value = Desc.Default;
         }
      }

      /// <summary>
      /// Actual local copy implementation (copies value).
      /// </summary>
      /// <param name="x_src">Source element.</param>
      protected override void CopyFromImpl(DataTreeNode x_src)
      {
         var varSrc = x_src as DataTreeVar;
         // The raw value is copied, so a conversion formula is not applied twice.
         Value = varSrc.m_value;
      }

      /// <summary>
      /// Actual local comparison implementation (compares value).
      /// </summary>
      /// <param name="x_other">Element that is compared to this.</param>
      /// <exception cref="ConfigComparisonException">Thrown if comparison fails.</exception>
      protected override void CompareToImpl(DataTreeNode x_other)
      {
         var varSrc = x_other as DataTreeVar;
         // Values are compared in their packed integer form, so an enum compares by its number and
         // a bool compares as 0 or 1.
         if (ValueAsUInt32 != varSrc.ValueAsUInt32)
         {
            string details = "local='" + ValueAsUInt32.ToString() + "', read=" + varSrc.ValueAsUInt32.ToString() + "'";
            throw new ConfigComparisonException(this, x_other, ConfigComparisonException.DifferenceType.Value, details);
         }
      }

      #endregion

      #region Write/read values from/to bit arrays      

      /// <summary>
      /// Writes this variable into the provided bit array.
      /// </summary>
      /// <param name="x_bitArray">Bit array.</param>
      public override void WriteToBitArray(BitArray x_bitArray)
      {
         try
         {
            uint value = ValueAsUInt32;

            // Active-low fields are inverted and masked to BitSize bits. For example, with BitSize
            // 3 the value 2 (010) is written as 5 (101).
            if (Desc.BitActiveLow == true)
            {
               // Flip bits keeping only what's in the bit window defined by BitSize
               value = ((~value) & (uint)((1ul << Desc.BitSize)-1));
            }

            // Bits are emitted starting from the least significant. With MsbFirst, the LSB goes to
            // the highest index, so index BitArrayIndex holds the MSB.
            if(Desc.MemoryLayout.MsbFirst)
            {
               for(int i=Desc.BitSize-1; i>=0; i--)
               {
                  var bit = ((value & 1) == 1);
                  x_bitArray[(BitArrayIndex + i)] = bit;
                  value >>= 1;            
               }
            }
            else
            {
               // Otherwise the LSB sits at BitArrayIndex. For example, value 6 with BitSize 3
               // gives bits [0,1,1].
               for(int i=0; i<Desc.BitSize; i++)
               {
                  var bit = ((value & 1) == 1);
                  x_bitArray[(BitArrayIndex + i)] = bit;
                  value >>= 1;            
               }
            }
         }
         catch(Exception e)
         {
            throw new InvalidOperationException(String.Format("Error writing variable '{0}' (type={1}): {2}",
               TreeName, Desc.Type, e.Message));
         }
      }

      /// <summary>
      /// Reads the variable from the provided bit array (at appropriate index).
      /// </summary>
      /// <param name="x_bitArray">Bit array.</param>      
      public override void ReadFromBitArray(BitArray x_bitArray)
      {
         try
         {
            // Reading mirrors WriteToBitArray: the MSB is shifted in first, so both layouts give
            // back the value that was written.
            uint value = 0;

            if(Desc.MemoryLayout.MsbFirst)
            {
               for(int i=0; i<Desc.BitSize; i++)
               {
                  value <<= 1;
                  var bit = x_bitArray[BitArrayIndex + i];
                  value |= bit == true ? (uint)1 : 0;
               }
            }
            else
            {
               for(int i=Desc.BitSize-1; i>=0; i--)
               {
                  value <<= 1;
                  var bit = x_bitArray[BitArrayIndex + i];
                  value |= bit == true ? (uint)1 : 0;            
               }
            }

            // The inversion is applied after assembly so that reading undoes the inversion done on
            // write.
            if (Desc.BitActiveLow == true)
            {
               // Flip bits keeping only what's in the bit window defined by BitSize
               value = ((~value) & (uint)((1ul << Desc.BitSize)-1));
            }

            // Writing ValueAsUInt32 converts back to the variable's type and raises change events
            // when the value differs.
            ValueAsUInt32 = value;
         }
         catch(Exception e)
         {
            throw new InvalidOperationException(String.Format("Error reading variable '{0}' (type={1}): {2}",
               TreeName, Desc.Type, e.Message));
         }
      }

      /// <summary>
      /// Computes this variable's bit array index, internally, for later access.
      /// </summary>
      /// <param name="x_instanceCounter">Instance counter (array index).</param>
      /// <param name="x_bitOffset">Bit offset (for composition).</param>
      public override void ComputeBitArrayIndex(int x_instanceCounter = 0, int x_bitOffset = 0)
      {
         // The offset is truncated to ushort, so offsets must stay below 65536.
         BitArrayIndex = (ushort)Desc.GetBitOffset(x_instanceCounter, x_bitOffset);
      } 

      #endregion
   }
}
