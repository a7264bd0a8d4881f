/*
 * Provides the Stetic designer's runtime helpers: Gui.Initialize only sets a one-time flag,
 * ActionGroups returns null for every type or name, and BinContainer forwards a bin's size request
 * and allocation to its child.
 */
using System;
using Stetic;

namespace Stetic
{
	internal class Gui
	{
		private static bool initialized;
		
		internal static void Initialize (Gtk.Widget iconRenderer)
		{
			if (!initialized)
			{
				initialized = true;
			}
		}
		
	}
	
	internal class ActionGroups
	{
		
		public static Gtk.ActionGroup GetActionGroup (Type type)
		{
			return GetActionGroup (type.FullName);
		}
		
		public static Gtk.ActionGroup GetActionGroup (string name)
		{
			return null;
		}
	}
	
	/// <summary>
	/// Lets a Bin widget pass its size request and allocation to its one child.
	/// </summary>
	internal class BinContainer
	{
		private Gtk.Widget child;
		
		public static BinContainer Attach (Gtk.Bin bin)
		{
			BinContainer bc = new BinContainer ();
			// The returned object holds the child reference and stays reachable through these
			// handlers as long as the bin does.
			bin.SizeRequested += new Gtk.SizeRequestedHandler (bc.OnSizeRequested);
			bin.SizeAllocated += new Gtk.SizeAllocatedHandler (bc.OnSizeAllocated);
			bin.Added += new Gtk.AddedHandler (bc.OnAdded);
			return bc;
		}
		
		private void OnSizeRequested (object sender, Gtk.SizeRequestedArgs args)
		{
			// Until a child is added, the requisition is left as the bin set it.
			if (this.child != null)
			{
				args.Requisition = this.child.SizeRequest ();
			}
		}
		
		private void OnSizeAllocated (object sender, Gtk.SizeAllocatedArgs args)
		{
			if (this.child != null)
			{
				this.child.Allocation = args.Allocation;
			}
		}
		
		private void OnAdded (object sender, Gtk.AddedArgs args)
		{
			// Each Add replaces the tracked child with the new widget.
			this.child = args.Widget;
		}
	}
}
