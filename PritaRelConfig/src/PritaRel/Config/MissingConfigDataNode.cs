/*
 * Exception reporting, by TreeName, the description node whose data was missing; a null node
 * leaves the name blank.
 */
using System;

namespace PritaRel.Config {

  public class MissingConfigDataNode : Exception {
    public DescTreeNode DescParams { get; }

    public MissingConfigDataNode( DescTreeNode x_descParams )
      : base( "Missing node in XML file: " + x_descParams?.TreeName ) {
      DescParams = x_descParams;
    }
  }
}
