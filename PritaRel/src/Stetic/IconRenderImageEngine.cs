/*
 * Initialization only sets a static flag once, ignoring the widget, and action group lookup by
 * type forwards the type's full name to a name lookup that returns null.
 */
namespace Stetic
{
	internal class Gui 
	{
		private static bool initialized = false;
		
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
		public static Gtk.ActionGroup GetActionGroup (System.Type type)
		{
			return GetActionGroup (type.FullName);
		}
	
		public static Gtk.ActionGroup GetActionGroup (string name)
		{
			return null;
		}
	}
}
