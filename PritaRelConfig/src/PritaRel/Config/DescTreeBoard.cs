/*
 * Describes the board level of the config description. DescTreeBoard reads its three required
 * parameter blocks from JSON. After deserialization it loads the UsbEth settings through
 * JsonConverter and the versions settings from versions-config.json, then gathers all five nodes
 * into Children and the three blocks into Parameters. SetRelations must run after that step so
 * that each child, and each variable inside the blocks, is linked to its parent. SanityCheck gives
 * each parameter block its own 16-bit map and throws when variables overlap or run past its end.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using System.Collections;

namespace PritaRel.Config {
  public sealed class DescTreeBoard : DescTreeNode {

    [JsonIgnore]
    public override string Name { get { return "Board"; } }

    [JsonIgnore]
    public IReadOnlyList<DescTreeNode> Children { get; private set; }
    [JsonIgnore]
    public IReadOnlyList<DescTreeParameters> Parameters { get; private set; }

    [JsonIgnore]
    public DescTreeUsbEthSettings UsbEthSettings { get; private set; }
    [JsonIgnore]
    public DescTreeVersionsSettings VersionsSettings { get; private set; }

    [JsonProperty( Required = Required.Always )]
    public DescTreeDirectParameters DirectParameters { get; private set; }
    [JsonProperty( Required = Required.Always )]
    public DescTreeDataReadoutParameters DataReadoutParameters { get; private set; }
    [JsonProperty( Required = Required.Always )]
    public DescTreeStatusParameters StatusParameters { get; private set; }

    /// <summary>
    /// Uses Children, which exists only once OnDeserialized has run, so relations can be set only
    /// after deserialization.
    /// </summary>
    internal override void SetRelations( DescTreeNode x_parent = null ) {
      base.SetRelations( x_parent );
      foreach( var child in Children ) { child.SetRelations( this ); }
    }

    /// <summary>
    /// For each block, the variables clear the bits they take at instance 0 and offset 0. A
    /// variable that overlaps an earlier one, or ends past bit 15, throws from
    /// CheckAndClearBitArray.
    /// </summary>
    public void SanityCheck() {
      var bitArray = new BitArray( DescTreeParameters.FixedBitSize );

      foreach( var node in Parameters ) {
        // Every block gets its own fresh, fully set map.
        bitArray.SetAll( true );

        foreach( var param in node.Parameters ) {
          param.CheckAndClearBitArray( bitArray, 0, 0 );
        }

        // For the data readout block, bit 0 must still be set after all its variables are placed.
        // The error message reserves that bit for START/STOP DAQ.
        if( node is DescTreeDataReadoutParameters ) {
          if( !bitArray[0] ) {
            throw new InvalidOperationException(
              "DescVariable/CheckAndClearBitArray : Error (bit #0 already used) for 'DataReadoutParameters' while it should be reserved for START/STOP DAQ" );
          }
        }
      }
    }
    [OnDeserialized]
    private void OnDeserialized( StreamingContext context ) {
      // Runs after the three required blocks are read. Children lists the two settings nodes
      // first, then the three parameter blocks in the same order as Parameters.
      UsbEthSettings = JsonConverter.LoadConfigDescUsbEthSettings();
      VersionsSettings = JsonConverter.LoadConfigDescVersionsSettings( "versions-config.json" );
      Children = new DescTreeNode[] { UsbEthSettings, VersionsSettings, DirectParameters, DataReadoutParameters, StatusParameters };
      Parameters = new DescTreeParameters[] { DirectParameters, DataReadoutParameters, StatusParameters };
    }
  }

  /// <summary>
  /// Takes its Name from the JSON 'Name' field and holds a required list of variables, each linked
  /// to this node by SetRelations.
  /// </summary>
  public sealed class DescTreeUsbEthSettings : DescTreeNode {

    [JsonProperty( "Name", Required = Required.Always )]
    private string m_name;

    [JsonIgnore]
    public override string Name { get { return m_name; } }

    [JsonProperty( Required = Required.Always )]
    public IReadOnlyList<DescTreeVar> Settings { get; private set; }

    internal override void SetRelations( DescTreeNode x_parent = null ) {
      base.SetRelations( x_parent );
      foreach( var param in Settings ) { param.SetRelations( this ); }
    }
  }

  /// <summary>
  /// The raw PIds and LibIds arrays come from JSON. After reading, they are passed through
  /// InitializeVersionIdentifierList into new VersionIdentifierList objects.
  /// </summary>
  public sealed class DescTreeVersionsSettings : DescTreeNode {

    [JsonProperty( "PIds", Required = Required.Always )]
    private VersionIdentifierData[] m_PIds;
    [JsonProperty( "LibIds", Required = Required.Always )]
    private VersionIdentifierData[] m_LibIds;

    [JsonIgnore]
    public override string Name { get { return "VersionsParam"; } }

    [JsonIgnore]
    public VersionIdentifierList LibIds { get; private set; }
    [JsonIgnore]
    public VersionIdentifierList PIds { get; private set; }

    [OnDeserialized]
    private void OnDeserialized( StreamingContext context ) {
      PIds = new VersionIdentifierList();
      LibIds = new VersionIdentifierList();
      InitializeVersionIdentifierList( PIds, m_PIds );
      InitializeVersionIdentifierList( LibIds, m_LibIds );
    }
  }

  /// <summary>
  /// Shared base of the three parameter blocks. FixedBitSize sets the size of each block's map in
  /// SanityCheck, and the JSON 'Parameters' list is exposed read-only.
  /// </summary>
  public abstract class DescTreeParameters : DescTreeNode {
    public const int FixedBitSize = 16;

    [JsonProperty( "Parameters", Required = Required.Always )]
    private List<DescTreeVar> _Parameters;

    [JsonIgnore]
    public IReadOnlyList<DescTreeVar> Parameters { get { return _Parameters; } }

    internal override void SetRelations( DescTreeNode x_parent = null ) {
      base.SetRelations( x_parent );
      foreach( var param in Parameters ) { param.SetRelations( this ); }
    }
  }

  /// <summary>
  /// Groups the blocks: DirectParameters and DataReadoutParameters derive from the Set form,
  /// StatusParameters from the Get form.
  /// </summary>
  public abstract class DescTreeSetParameters : DescTreeParameters { }

  public abstract class DescTreeGetParameters : DescTreeParameters { }

  public sealed class DescTreeDirectParameters : DescTreeSetParameters {
    [JsonIgnore]
    public override string Name { get { return "DirectParam"; } }
  }

  public sealed class DescTreeDataReadoutParameters : DescTreeSetParameters {
    [JsonIgnore]
    public override string Name { get { return "DataReadoutParam"; } }
  }

  public sealed class DescTreeStatusParameters : DescTreeGetParameters {
    [JsonIgnore]
    public override string Name { get { return "StatusParam"; } }
  }
}
