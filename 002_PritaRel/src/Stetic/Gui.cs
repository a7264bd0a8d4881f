using System;
using Stetic;

namespace Stetic
{
	internal class Gui
	{
		private static bool initialized;
		
		internal static void Initialize (Gtk.Widget iconRenderer)
		{
			// Only the first call sets the flag, and later calls do nothing.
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
		
		/// <summary>
		/// Returns null for every name.
		/// </summary>
		public static Gtk.ActionGroup GetActionGroup (string name)
		{
			return null;
		}
	}
}
