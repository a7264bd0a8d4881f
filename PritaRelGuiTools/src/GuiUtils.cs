/*
 * Finds the last listed toplevel whose type is a Window subclass, used to parent dialogs, and
 * wraps changed filenames in blue bold markup.
 */
using System.Linq;
using Gtk;

namespace PritaRel.GuiTools {
    public class GuiUtils {
        public static Window ActiveWindow => Window.ListToplevels().Last(w =>w.GetType() !=typeof(Window));

        public static string SetFileNameMarkup(string filename, bool x_changed = false)
        {
            return x_changed ? "<span foreground=\"blue\"><b>" + filename + "</b></span>" : filename; 
        }
    }
}
