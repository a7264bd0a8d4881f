/*
 * Initialize only sets a static flag on its first call, and both GetActionGroup overloads return
 * null, the Type overload by passing on its full name.
 */
namespace Stetic
{
	internal class Gui
	{
		private static bool initialized;

		internal static void Initialize(Gtk.Widget iconRenderer)
		{
			if (!initialized)
			{
				initialized = true;
			}		
		}
	}
	
	internal class ActionGroups
	{
		public static Gtk.ActionGroup GetActionGroup(System.Type type)
		{
			return GetActionGroup(type.FullName);
		}
		
		public static Gtk.ActionGroup GetActionGroup(string name)
		{

			return null;
		}
	}
}
