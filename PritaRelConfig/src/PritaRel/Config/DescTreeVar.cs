/*
 * Describes one configuration variable read from JSON: its value type, bit size and memory
 * placement, Min/Max, default, enum names, and GUI and formula options. After deserialization the
 * enum list becomes a name-to-code dictionary. CheckDescTreeVarCoherence then validates bit size,
 * limits and default, and replaces Default with the typed value that ParseValue returns.
 * GetBitOffset and CheckAndClearBitArray place the variable in a bit map so the board's
 * SanityCheck can find overlaps. EnumToInt and IntToEnum translate between enum names and codes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections;
using System.Linq;
using System.Diagnostics;

namespace PritaRel.Config {
  [DebuggerDisplay( "Name = {Name}, Type = {Type}, Default = {Default}" )]
  public sealed class DescTreeVar : DescTreeBitArrayNode {

    [JsonConverter( typeof( StringEnumConverter ) )]
    [JsonProperty( Required = Required.Always )]
    public VarType Type { get; private set; }

    public string UnitName { get; private set; }

    public string ToolTip { get; private set; }

    [JsonProperty( Required = Required.Always )]
    public object Default { get; private set; }

    /// <summary>
    /// Stays null when JSON gave no enum list or an empty one; otherwise it is built from
    /// _enumValues.
    /// </summary>
    [JsonIgnore]     // Handled by OnDeserialized()
    public IReadOnlyDictionary<string, int> EnumValues;

    public uint Min { get; private set; }

    /// <summary>
    /// Max is required in JSON, while Min may be left out and then stays 0.
    /// </summary>
    [DefaultValue( null )]
    [JsonProperty( Required = Required.Always )]
    public uint Max { get; private set; }

    [JsonIgnore]
    public override ushort BitSize { get { return _bitSize; } }

    [JsonIgnore]
    public override ushort FootprintBitSize {
      get {
        // Reports 0 for absolute layouts, whose position in GetBitOffset does not use the caller's
        // offset. Relative layouts report their bit size.
        return ( MemoryLayout.Absolute ? (ushort)0 : _bitSize );
      }
    }

    [JsonIgnore]
    public override BaseMemoryLayout BaseMemoryLayout { get { return MemoryLayout; } }

    public VarMemoryLayout MemoryLayout { get; private set; }

    public bool BitActiveLow { get; private set; } = false;

    [JsonConverter( typeof( StringEnumConverter ) )]
    public BehaviorFlags Behavior { get; private set; } = BehaviorFlags.Saved;

    public GuiProperties Gui { get; private set; }

    public FormulaProperties Formula { get; private set; }

    [JsonIgnore]
    public bool HasConversionFormula {
      get {
        // True only when a non-blank formula is set, the GUI aspect is Disabled and the behavior
        // is NotSaved. ConvertValue returns its input unchanged when given false.
        return ( Formula != null ) && ( !String.IsNullOrWhiteSpace( Formula.ConversionFormula ) )
          && ( Gui != null ) && ( Gui.Graphical == GraphicalAspect.Disabled ) && ( Behavior == BehaviorFlags.NotSaved );
      }
    }

    #region 'static' code

    /// <summary>
    /// Turns text into the typed value and checks numbers against [x_min, x_max]. For a Byte, '300'
    /// overflows, 'abc' is a format error, and '200' with Max 100 is out of range. Enum text is
    /// returned as it stands.
    /// </summary>
    public static object ParseValue( string x_value, VarType x_type, uint x_min, uint x_max, string x_varName ) {
      try {
        switch( x_type ) {

          case VarType.Bool:
            return Convert.ToBoolean( x_value );

          case VarType.Byte:
            byte bVal = Convert.ToByte( x_value );

            if( ( bVal < x_min ) || ( bVal > x_max ) ) {
              throw new ArgumentOutOfRangeException(
                String.Format( "DescVariable : Invalid Min/Max parsed (value = {0}) for variable '{1}' (type = '{2}')",
                  x_value, x_varName, x_type
                )
              );
            }
            return bVal;

          case VarType.UInt16:
            ushort usVal = Convert.ToUInt16( x_value );

            if( ( usVal < x_min ) || ( usVal > x_max ) ) {
              throw new ArgumentOutOfRangeException(
                String.Format( "DescVariable : Invalid Min/Max parsed (value = {0}) for variable '{1}' (type = '{2}')",
                  x_value, x_varName, x_type
                )
              );
            }
            return usVal;

          case VarType.UInt32:
            uint uVal = Convert.ToUInt32( x_value );

            if( ( uVal < x_min ) || ( uVal > x_max ) ) {
              throw new ArgumentOutOfRangeException(
                String.Format( "DescVariable : Invalid Min/Max parsed (value = {0}) for variable '{1}' (type = '{2}')",
                  x_value, x_varName, x_type
                )
              );
            }
            return uVal;

          case VarType.Enum:
            // Check is done later when the object is fully instanciated
            return ( x_value );

          default:
            throw new InvalidOperationException(
                String.Format( "DescVariable : Unsupported variable type '{0}' for variable '{1}'",
                  x_type, x_varName
                )
            );
        }
      } catch( Exception x_e ) {
        // Every exception from the try, including the range and unsupported-type ones thrown
        // above, is rewrapped as ArgumentException. A FormatException gets the 'Invalid format'
        // text and anything else the 'Overflow value' text.
        if( x_e is FormatException ) {
          throw new ArgumentException(
            String.Format( "DescVariable : Invalid format parsed (value = {0}) for variable '{1}' (type = '{2}')",
              x_value, x_varName, x_type
            )
          );
        } else {
          throw new ArgumentException(
            String.Format( "DescVariable : Overflow value parsed (value = {0}) for variable '{1}' (type = '{2}')",
              x_value, x_varName, x_type
            )
          );
        }
      }
    }

    /// <summary>
    /// Enum, Empty and Formula all fall to the default case and map to string.
    /// </summary>
    public static Type GetType( VarType x_varType ) {
      switch( x_varType ) {
        case VarType.Bool:
          return typeof( bool );
        case VarType.Byte:
          return typeof( byte );
        case VarType.UInt16:
          return typeof( ushort );
        case VarType.UInt32:
          return typeof( uint );

        default:
          return typeof( String );
      }
    }

    // Used from CheckDescTreeVarCoherence(), which should be a nested private function
    private ushort GetMaxBitSize {
      get {
        // Gives the widest bit size each numeric type can hold. Empty and Formula give 0, so any
        // positive BitSize fails the coherence check for them.
        switch( Type ) {
          case VarType.Bool:
            return 1;

          case VarType.Byte:
            return 8;

          case VarType.UInt16:
            return 16;

          case VarType.UInt32:
            return 32;

          default:
            return 0;
        }
      }
    }

    #endregion

    /// <summary>
    /// Stays 1 when JSON leaves BitSize out, which matches a Bool.
    /// </summary>
    [JsonProperty( "BitSize" )]
    private ushort _bitSize = 1;

    public DescTreeVar() { }

    // Used for derived Riomanager and G2Driver EthSettings and UsbSettings only
    public DescTreeVar( VarType x_varType ) {
      // Sets bit size, full range and a zero default of the right CLR type. Enum and other types
      // keep bit size 1, Min and Max 0, and a null Default.
      Type = x_varType;

      switch( x_varType ) {
        case VarType.Bool:
          _bitSize = 1;
          Min = 0;
          Max = 1;
          Default = false;
          break;

        case VarType.Byte:
          _bitSize = 8;
          Min = 0;
          Max = 255;
          Default = (byte)0;
          break;

        case VarType.UInt16:
          _bitSize = 16;
          Min = 0;
          Max = 65535;
          Default = (ushort)0;
          break;

        case VarType.UInt32:
          _bitSize = 32;
          Min = 0;
          Max = uint.MaxValue;
          Default = (uint)0;
          break;

        default:
          break;
      }

    }

    /// <summary>
    /// There are three cases. If AbsoluteIndexes is given, it holds each instance's position.
    /// Otherwise an absolute layout starts at Index and steps by BitSize per instance: Index 4,
    /// BitSize 8, instance 2 gives 20. Otherwise Index is added to the caller's offset: Index 3,
    /// offset 8 gives 11.
    /// </summary>
    public int GetBitOffset( int x_instanceCounter, int x_bitOffset ) {
      int result;
      if( MemoryLayout.AbsoluteIndexes == null ) {
        result = MemoryLayout.Index;
        if( MemoryLayout.Absolute ) {
          result += x_instanceCounter * BitSize;
        } else {
          result += x_bitOffset;
        }
      } else {
        result = MemoryLayout.AbsoluteIndexes[x_instanceCounter];
      }

      return result;
    }

    // Check if a specific DescTreeVar has already been parsed in the description
    // Each bit is cleared once parsed
    //  - If already cleared, then the description is wrong as a variable is parsed
    //    once more
    //  - If it is not cleared at the end of the parsing, this means a variable
    //    has not been described
    // This code is here to be called for each instance of each var
    public override void CheckAndClearBitArray( BitArray x_bitArray, int x_instanceCounter, int x_bitOffset = 0 ) {
      int bitOffset = GetBitOffset( x_instanceCounter, x_bitOffset );
      // Checked before any bit is touched, so a variable that ends past the map throws this error
      // instead of indexing out of range. For example, offset 12 with 8 bits overflows a 16-bit
      // map.
      if( ( bitOffset + BitSize ) > x_bitArray.Count ) {
        throw new InvalidOperationException( String.Format(
          "DescVariable/CheckAndClearBitArray: Error (out of bounds) for '{0}' (type = {1})",
          TreeName, Type
        ) );
      }

      // A bit that is already false was taken by another variable or instance. Bits cleared before
      // it stay cleared when this throws.
      for( int i = 0; i < BitSize; ++i ) {
        if( x_bitArray[bitOffset + i] ) {
          x_bitArray[bitOffset + i] = false;
        } else {
          throw new InvalidOperationException( String.Format(
            "DescVariable/CheckAndClearBitArray : Error (bit #{0} already cleared) for '{1}' (type = '{2}', offset = {3}, instance #{4}, bit #{5})",
            bitOffset + i, TreeName, Type, x_bitOffset, x_instanceCounter, i
          ) );
        }
      }
    }

    /// <summary>
    /// Looks up the code for a name with the dictionary's default case-sensitive matching.
    /// EnumValues must exist, which happens only when JSON listed enum values.
    /// </summary>
    internal int EnumToInt( string x_enumName ) {
      if( String.IsNullOrWhiteSpace( x_enumName ) ) { throw new ArgumentException( "x_enumName" ); }

      int val;
      if( !EnumValues.TryGetValue( x_enumName, out val ) ) {
        throw new ArgumentException( String.Format(
          "DescVariable.EnumValues : Argument '{0}' not a valid string value for Enumerator variable '{1}' (type = '{2}')",
          x_enumName, TreeName, Type
        ) );
      }

      return val;
    }

    internal string IntToEnum( int x_enumVal ) {
      // Reverse lookup by scanning the pairs. OnDeserialized keeps codes unique, so at most one
      // name can match. An unknown code yields a default pair whose Key is null, which raises the
      // error.
      string name = EnumValues.FirstOrDefault( ( KeyValuePair<string, int> pair ) => ( pair.Value == x_enumVal ) ).Key;

      if( name == null ) {
        throw new ArgumentException( String.Format(
          "DescVariable.EnumValues : Argument '{0}' not a valid int value for enumerator variable '{1}' (type = '{2}')",
          x_enumVal, TreeName, Type
        ) );
      }

      return name;
    }

    [OnDeserialized]
    private void OnDeserialized( StreamingContext context ) {
      // Rejects a repeated name or a repeated code; entries <A,1> and <B,1> fail on the code.
      if( _enumValues != null ) {
        Dictionary<string, int> enumDict = new Dictionary<string, int>();
        foreach( var item in _enumValues ) {
          if( !enumDict.ContainsKey( item.Name ) ) {
            if( !enumDict.ContainsValue( item.Code ) ) {
              enumDict.Add( item.Name, item.Code );
            } else {
              throw new InvalidOperationException( String.Format(
                "DescVariable.EnumValues : EnumValue Code <{0}, {1}> of Variable '{2}' is already present in the enumerator values list and must be unique",
                item.Name, item.Code, TreeName  ) );
            }
          } else {
            throw new InvalidOperationException( String.Format(
              "DescVariable.EnumValues : EnumValue Name <{0}, {1}> of Variable '{2}' is already present in the enumerator values list and must be unique",
              item.Name, item.Code, TreeName ) );
          }
        }
        if( enumDict.Count > 0 ) {
          EnumValues = enumDict;
        }
      }

      // Runs only once all fields and EnumValues are loaded, which is why ParseValue leaves enum
      // defaults for later.
      CheckDescTreeVarCoherence( this );
    }

    /// <summary>
    /// For non-enum types, BitSize must fit the type and Max must fit in BitSize bits: BitSize 4
    /// allows Max up to 15. At BitSize 32 the shift is skipped because C# masks a 32-bit shift
    /// count to 0, and the limit stays uint.MaxValue.
    /// </summary>
    public static void CheckDescTreeVarCoherence( DescTreeVar x_var ) {
      if( x_var.Type != VarType.Enum ) {
        uint potMax = uint.MaxValue;

        if( x_var.BitSize > x_var.GetMaxBitSize ) {
          throw new ArgumentException( String.Format(
            "BitSize value '{0}' is out range for '{1}' (type = '{2}', bit size max = '{3}')",
            x_var.BitSize, x_var.TreeName, x_var.Type, x_var.GetMaxBitSize
          ) );
        }
        if( x_var.BitSize < 32 ) {
          potMax = ( ( 1U << x_var.BitSize ) - 1 );
        }
        if( x_var.Max > potMax ) {
          throw new ArgumentException( String.Format(
            "Max value '{0}' is out of 2^{1} (BitSize) range for '{2}' (type = '{3}')",
            x_var.Max, x_var.BitSize, x_var.TreeName, x_var.Type
          ) );
        }
      }

      // This check applies to every type, Enum included.
      if( x_var.Max < x_var.Min ) {
        throw new ArgumentException( String.Format(
          "Max value '{0}' > Min '{1}' value for '{2}' (type = '{3}')",
          x_var.Max, x_var.Min, x_var.TreeName, x_var.Type
        ) );
      }

      // Enum string copy
      string sDefault = x_var.Default.ToString();

      // Comparison between Min and Max and adapted type
      try {
        // The default goes through text so that whatever object JSON produced, such as a long for
        // a UInt16 variable, is parsed into the variable's own type. Here that would be a ushort,
        // and it replaces Default.
        x_var.Default =
          ParseValue( sDefault, x_var.Type, x_var.Min, x_var.Max, x_var.TreeName + "/Default" );

        if( x_var.Type == VarType.Enum ) {
          string enumVal = (string)x_var.Default;

          // A null EnumValues counts as not found, so an Enum variable without enum values always
          // fails here.
          if( !x_var.EnumValues?.ContainsKey( enumVal ) ?? true ) {
            throw new ArgumentException( String.Format(
              "Default value '{0}' is not found in EnumValues list for '{1}' (type = '{2}')",
              enumVal, x_var.TreeName, x_var.Type
            ) );
          }
        }
      } catch( Exception x_e ) {
        // Only the inner message is kept in the new exception.
        throw new ArgumentException( x_e.Message );
      }

      if( x_var.Type != VarType.Bool && x_var.Type != VarType.Enum ) {
        // Bool and Enum defaults are not numeric, so only the other types are checked against
        // Min/Max here.
        uint uDef = Convert.ToUInt32( x_var.Default );
        if( ( uDef > x_var.Max ) || ( uDef < x_var.Min ) ) {
          throw new ArgumentException( String.Format(
            "Default value '{0}' is out of Min/Max range for '{1}' (type = '{2}')",
            uDef, x_var.TreeName, x_var.Type
          ) );
        }
      }

    }

    public enum VarType {
      Empty,   // File body: Do not use or programmer error
      Formula, // File body: Do not use or programmer error
      Bool,
      Byte,
      UInt16,
      UInt32,
      Enum
    }

    public enum BehaviorFlags {
      // CONFIG/SET: Val can be Loaded/Saved. Min/Max must be directly enforceable by GUI
      // CONFIG: Load/save val into File
      // SET: Display dedicated GUI
      Saved,
      // CONFIG/SET: No concern
      // CONFIG: Do not Load/save val into File
      // SET: Handle with global GUI
      NotSaved,
      // CONFIG/SET: No concern
      // CONFIG: Do not Load/save val into File
      // SET: Send value but auto reset it
      AutoResetNotSaved
    }

    public enum GraphicalAspect {
      Enabled,
      Disabled,
      NotShown,
      Invisible
    }

    public class GuiProperties {
      [JsonConverter( typeof( StringEnumConverter ) )]
      public GraphicalAspect Graphical { get; private set; } = GraphicalAspect.Enabled;

      public bool HexaDecimalDisplay { get; private set; } = false;

      [JsonIgnore]
      public bool SpecialIndexes { get; private set; } = false;

      public IReadOnlyList<ushort> InvisibleIndexes { get; private set; }
      public IReadOnlyList<ushort> DisabledIndexes { get; private set; }

      /// <summary>
      /// SpecialIndexes is not read from JSON. It becomes true after reading when either index list
      /// is present.
      /// </summary>
      [OnDeserialized]
      private void OnDeserialized( StreamingContext context ) {
        if( InvisibleIndexes != null || DisabledIndexes != null ) { SpecialIndexes = true; }
      }
    }

    public class FormulaProperties {
      public string ConversionFormula { get; private set; } = "value";

      public byte FloatDigits { get; private set; } = 2;

      // Arrays of SharpQuery with CharArrayToF32.js implementation
      // Note : Min/Max parameters not available here but will be given whe const&parse from config
      public byte CharTextSizeOverwrite { get; private set; } = 0;

      /// <summary>
      /// When the flag is set, every 'value' substring in the formula is replaced by the raw text,
      /// so 'value*2' with '21' becomes '21*2'. MathParser then evaluates it, and the result is
      /// formatted with FloatDigits decimals in N format. Parser failures become
      /// InvalidOperationException.
      /// </summary>
      public String ConvertValue( string x_value, bool x_hasConversionFormula ) {
        String valStr = x_value;

        if( x_hasConversionFormula ) {
          try {
            double newVal = MathParser.MathParser.ParseTerm( ConversionFormula.Replace( "value", x_value ) )( 0 );
            valStr = newVal.ToString( "N" + FloatDigits );
          } catch( Exception x_e ) {
            throw new InvalidOperationException( "DescVariable : Formula exception for '" + ConversionFormula + "' : " + x_e.Message );
          }
        }
        return valStr;
      }
    }

    /// <summary>
    /// One JSON entry of an enum list; both Name and Code must be present.
    /// </summary>
    public class EnumType {
      [JsonProperty( Required = Required.Always )]
      public string Name;

      [DefaultValue( null )]
      [JsonProperty( Required = Required.Always )]
      public int Code;
    }
    /// <summary>
    /// Raw enum list from JSON 'EnumValues'; OnDeserialized checks it and builds EnumValues from
    /// it.
    /// </summary>
    [JsonProperty( "EnumValues" )]
    public IReadOnlyList<EnumType> _enumValues { get; private set; }
  }
}
