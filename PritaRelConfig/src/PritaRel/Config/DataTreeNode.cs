/*
 * Builds the data side of the config tree. Each DataTreeNode is tied to the DescTreeNode that
 * describes it and to its parent, and only a DataTreeRoot may have no parent. CopyFrom and
 * CompareTo first check that the two nodes match at this level, then hand off to the subclass's
 * CopyFromImpl or CompareToImpl. Nodes with children can recurse through CopyChildren and
 * CompareChildren, which pair children by index. Errors name the nodes by TreeName, a
 * slash-separated path built by walking up through the parents. DataTreeInfo carries the file
 * version as a string in JSON and rebuilds a VersionNumber from it after reading.
 */
using System;
using System.Text;
using Newtonsoft.Json;
using System.Diagnostics;

namespace PritaRel.Config {
  /// <summary>
  /// Raised when two data trees differ. The message labels the first node 'local:' and the second
  /// 'read:', and adds the difference kind in lower case, so Description reads 'have a different
  /// description'.
  /// </summary>
  public class ConfigComparisonException : Exception {
    public DataTreeNode ComparedTreeNode1 { get; }
    public DataTreeNode ComparedTreeNode2 { get; }

    public enum DifferenceType {
      Type,
      Description,
      Value
    }

    public ConfigComparisonException( DataTreeNode x_treeNode, DataTreeNode x_otherTreeNode, DifferenceType x_diff )
      : base( "Comparison error: data nodes '" + "local:" + x_treeNode.TreeName + "' and '" + "read:" + x_otherTreeNode.TreeName +
          "' have a different " + x_diff.ToString().ToLower() ) {
    }

    /// <summary>
    /// Same message, with the extra text added in parentheses at the end.
    /// </summary>
    public ConfigComparisonException( DataTreeNode x_treeNode, DataTreeNode x_otherTreeNode, DifferenceType x_diff, string x_strAdd )
      : base( "Comparison error: data nodes '" + "local:" + x_treeNode.TreeName + "' and '" + "read:" + x_otherTreeNode.TreeName +
          "' have a different " + x_diff.ToString().ToLower() + " (" + x_strAdd + ")" ) {
    }
  }

  [DebuggerDisplay( "TreeName = {TreeName}" )]
  public abstract class DataTreeNode {

    public virtual string Name { get { return Desc.Name; } }
    [JsonIgnore]
    public string TreeName {
      get {
        // Prepends '/' and each node's Name while climbing to the top, so the root's name is
        // included: a node X under a root R gives '/R/X'.
        var builder = new StringBuilder();

        DataTreeNode curNode = this;
        do {
          builder.Insert( 0, curNode.Name );
          builder.Insert( 0, "/" );
          curNode = curNode.Parent;
        } while( curNode != null );

        return builder.ToString();
      }
    }

    [JsonIgnore]
    public DescTreeNode Desc { get; }
    [JsonIgnore]
    public DataTreeRoot Root { get { return Parent?.Root ?? (DataTreeRoot)this; } }
    [JsonIgnore]
    public DataTreeNode Parent { get; private set; }

    protected DataTreeNode( DataTreeNode x_parent, DescTreeNode x_descTreeNode ) {
      // The 'is' test sees the derived type even inside this base constructor, so every node
      // except a DataTreeRoot must be given a parent.
      if( !( this is DataTreeRoot ) && ( x_parent == null ) ) {
        throw new NullReferenceException( "DataTreeNode : Only the root node has no parent (" + x_descTreeNode?.Name + ")" );
      }
      if( x_descTreeNode == null ) { throw new NullReferenceException( "The DescTreeNode 'x_descTreeNode' in DataTreeNode is null" ); }

      Desc = x_descTreeNode;
      Parent = x_parent;
    }

    public void CopyFrom( DataTreeNode x_src ) {
      // Copying a node onto itself does nothing. Otherwise both nodes must have the exact same
      // runtime type and the same description node before CopyFromImpl does the type-specific
      // work.
      if( x_src == this ) { return; }

      if( GetType() != x_src.GetType() ) {
        throw new InvalidOperationException( "Copy error: data nodes '" + TreeName + "' and '" + x_src.TreeName + "' have a different type" );
      }
      if( Desc != x_src.Desc ) {
        throw new InvalidOperationException( "Copy error: data nodes '" + TreeName + "' and '" + x_src.TreeName + "' have a different description node" );
      }

      CopyFromImpl( x_src );
    }
    protected abstract void CopyFromImpl( DataTreeNode x_src );

    internal static void CopyChildren( IDataTreeNodeWithChildren x_src, IDataTreeNodeWithChildren x_dst ) {
      // Children are matched by position, so both lists need the same count; a null source or a
      // null child list counts as zero. Each destination child copies from the source child at the
      // same index through CopyFrom, so the type and description checks apply all the way down.
      int count = x_src?.Children?.Count ?? 0;
      if( ( x_dst == null ) || ( x_dst.Children?.Count != count ) ) {
        throw new InvalidOperationException(
          "Copy error: data nodes '" + ( x_dst.TreeName ) + "' and '" + x_src.TreeName + "' have a different number of children"
        );
      }
      for( int i = 0; i < count; ++i ) {
        x_dst.Children[i].CopyFrom( x_src.Children[i] );
      }
    }

    public void CompareTo( DataTreeNode x_other ) {
      // Comparing a node with itself returns at once. Otherwise the description nodes must match
      // before CompareToImpl handles the rest; any exception labels this node 'local' and x_other
      // 'read'.
      if( x_other == this ) { return; }

      var other = x_other as DataTreeNode;
      if( other == null ) {
        throw new ConfigComparisonException( this, x_other, ConfigComparisonException.DifferenceType.Type );
      }
      if( Desc != other.Desc ) {
        throw new ConfigComparisonException( this, x_other, ConfigComparisonException.DifferenceType.Description );
      }

      CompareToImpl( x_other );
    }
    protected abstract void CompareToImpl( DataTreeNode x_other );

    internal static void CompareChildren( IDataTreeNodeWithChildren x_src, IDataTreeNodeWithChildren x_dst ) {
      int count = x_src?.Children?.Count ?? 0;
      if( ( x_dst == null ) || ( x_dst.Children?.Count != count ) ) {
        throw new InvalidOperationException(
          "Comparison error: data nodes '" + ( x_dst.TreeName ) + "' and '" + x_src.TreeName + "' have a different number of children"
        );
      }
      for( int i = 0; i < count; ++i ) {
        // The destination child calls CompareTo, so in exception messages the x_dst side appears
        // as 'local' and the x_src side as 'read'.
        x_dst.Children[i].CompareTo( x_src.Children[i] );
      }
    }

    public override string ToString() {
      return TreeName;
    }
  }

  /// <summary>
  /// FileVersion is skipped by JSON. The private File_Version string is what gets written and read,
  /// and Required.Always makes reading fail when it is missing.
  /// </summary>
  [JsonObject]
  public class DataTreeInfo {

    [JsonIgnore]
    public VersionNumber FileVersion;
    [JsonProperty( Required = Required.Always )]
    private string File_Version;

    internal DataTreeInfo( VersionNumber x_version ) {
      FileVersion = x_version;
      File_Version = x_version.ToString();
    }

    public DataTreeInfo() {
      // For Json Deserialization
    }

    [System.Runtime.Serialization.OnDeserialized]
    private void OnDeserialized( System.Runtime.Serialization.StreamingContext context ) {
      // Runs after JSON has filled File_Version and turns that string back into the VersionNumber.
      FileVersion = new VersionNumber( File_Version );
    }
  }
}
