using System;
using System.IO;
using System.Linq;

namespace PritaRel.GuiTools {
	/// <summary>Static class with Gui helper methods</summary>
	public static class GuiHelpers {
		/// <summary>Copy of GuiLoading.MainWindow . Call it only after Gtk.Application.Init()</summary>
		public static Gtk.Window MainWindow {
			// Takes the first visible toplevel in the order GTK lists them; null when no window is
			// visible.
			get { return Gtk.Window.ListToplevels().FirstOrDefault(w => w.Visible);}
		} //MainWindow
		public static Gtk.Window ActiveWindow {
			get { Gtk.Window[] windows=Gtk.Window.ListToplevels();
				// Prefers the last focused toplevel; when none has focus, falls back to the first
				// visible one, so the result can still be null.
				return windows.Where(w=>w.HasToplevelFocus).LastOrDefault() ?? windows.FirstOrDefault(w=>w.Visible); }
		}
		/// <summary>Opens a dialog to select a file to be read</summary>
		/// <param name="x_title">dialog title</param>
		/// <param name="x_filter">filter <c>description1, pattern1,...,descriptionN,patternN</c> where patterns are in the form <c>"*.exe;*.bin"</c> </param>
		/// <param name="x_filename">optional initial filename</param>
		/// <param name="x_parent">optional parent window, if null <see cref="GuiHelpers.ActiveWindow"/> will be used</param>
		/// <param name="x_currentDirectory">optional initial current directory (instead <see cref="Environment.CurrentDirectory"/>)</param>
		/// <returns><see langword="null"/> if not selected</returns>
		public static string PickFileToRead(string x_title, string[] x_filter = null, string x_filename = null,
			Gtk.Window x_parent = null, string x_currentDirectory = null) {
			string res = null;
			using (var dialog = new Gtk.FileChooserDialog(x_title, x_parent ?? GuiHelpers.ActiveWindow, Gtk.FileChooserAction.Open,
											"Cancel", Gtk.ResponseType.Cancel, "Open", Gtk.ResponseType.Ok)) {
				try {
					if (x_currentDirectory != null) dialog.SetCurrentFolder(x_currentDirectory);
					if (x_filter != null) {
						// Filter entries come in description/pattern pairs; an odd-length array
						// throws on the last description when reading x_filter[i+1].
						for(int i = 0; i < x_filter.Length; i+=2) {
							var fil = new Gtk.FileFilter { Name = x_filter[i] };
							foreach (string pat in x_filter[i+1].Split(';')) fil.AddPattern(pat);
							dialog.AddFilter(fil);
						} //for i
						// The catch-all filter is added only when a filter list was given, so an
						// unfiltered dialog shows every file anyway.
						var filall = new Gtk.FileFilter { Name = "All files" };
						filall.AddPattern("*.*");
						dialog.AddFilter(filall);
					} //if filter
					if(x_filename!=null) dialog.SetFilename(x_filename);
					// Cancel, closing the window or any other response leaves res null.
					if (dialog.Run() == (int)Gtk.ResponseType.Ok)
						res = dialog.Filename;
				} finally {
					// Destroy removes the native widget; Dispose by itself only releases the
					// managed wrapper, so both are needed.
					dialog.Destroy();
				} //try-finally
			} //using FileChooser
			return res;
		} //PickFileToRead
		/// <summary>Opens a dialog to select a file to be written</summary>
		/// <param name="x_title">dialog title</param>
		/// <param name="x_filter">filter <c>description1, pattern1,...,descriptionN,patternN</c> where patterns are in the form <c>"*.exe;*.bin"</c> </param>
		/// <param name="x_filename">optional initial filename</param>
		/// <param name="x_parent">optional parent window, if null <see cref="GuiHelpers.ActiveWindow"/> will be used</param>
		/// <param name="x_currentDirectory">optional initial current directory (instead <see cref="Environment.CurrentDirectory"/>)</param>
		/// <returns><see langword="null"/> if not selected, otherwise it assures the file extension in case of filter</returns>
		public static string PickFileToWrite(string x_title, string[] x_filter = null, string x_filename = null,
			Gtk.Window x_parent = null, string x_currentDirectory = null) {
			string res = null;
			using (var dialog = new Gtk.FileChooserDialog(x_title, x_parent ?? GuiHelpers.ActiveWindow, Gtk.FileChooserAction.Save,
											"Cancel", Gtk.ResponseType.Cancel, "Select", Gtk.ResponseType.Ok)) {
				try {
					if (x_currentDirectory != null) dialog.SetCurrentFolder(x_currentDirectory);
					if(x_filter!=null) {
						for(int i = 0; i < x_filter.Length; i+=2) {
							var fil = new Gtk.FileFilter{Name=x_filter[i]};
							foreach (string pat in x_filter[i+1].Split(';')) fil.AddPattern(pat);
							dialog.AddFilter(fil);
						} //for i
						var filall = new Gtk.FileFilter { Name = "All files" };
						filall.AddPattern("*.*");
						dialog.AddFilter(filall);
					} //if filter
					// An empty name is skipped as well as null, so the save box keeps its default
					// text.
					if (x_filename != null && x_filename != "") dialog.CurrentName = x_filename;
					if (dialog.Run() == (int)Gtk.ResponseType.Ok) {
						res = dialog.Filename;
						// The filter the user selected is matched back to x_filter by its display
						// name, so duplicate names resolve to the first pair.
						if (x_filter != null && (dialog.Filter != null)) {
							for (int i = 0; i < x_filter.Length; i += 2)
								if (x_filter[i] == dialog.Filter.Name && x_filter[i + 1].LastIndexOf('.') >= 0) {
									// The extension is taken from the last dot of the pattern,
									// e.g. "*.exe;*.bin" gives ".bin".
									string ext = x_filter[i + 1].Substring(x_filter[i + 1].LastIndexOf('.'));
									// A name the user typed with its own extension is kept as is;
									// "All files" never matches a pair, so it adds nothing.
									if (string.IsNullOrWhiteSpace(ext) || Path.HasExtension(res))
										break;
									res = res + ext;
									break;
								} //i
						} //if filter
					} //if
				} finally {
					dialog.Destroy();
				} //try-finally
			} //using
			return res;
		} //PickFileToWrite

		/// <summary>Open a dialog to select a directory</summary>
		/// <param name="x_title">dialog title</param>
		/// <param name="x_parent">parent window</param>
		/// <param name="x_currentDirectory">optional initial current directory</param>
		/// <returns><see langword="null"/> if not selected, otherwise path with forward slashes</returns>
		public static string PickDirectory(string x_title, Gtk.Window x_parent = null, string x_currentDirectory = null) {
			string res = null;
			using (var dialog = new Gtk.FileChooserDialog(x_title, x_parent ?? GuiHelpers.ActiveWindow, Gtk.FileChooserAction.SelectFolder,
											"Cancel", Gtk.ResponseType.Cancel, "Select", Gtk.ResponseType.Ok)) {
				try {
					if (x_currentDirectory != null) dialog.SetCurrentFolder(x_currentDirectory);
					if (dialog.Run() == (int)Gtk.ResponseType.Ok) {
						res = dialog.Filename;
					} //if
				} finally {
					dialog.Destroy();
				} //try-finally
			} //using
			// Normalises Windows separators, e.g. "C:\data\run" becomes "C:/data/run".
			res = res?.Replace("\\", "/");
			return res;
		} //PickDirectory
		/// <summary>Marks filename as changed (basically bold and different color, if changed)</summary>
		/// <param name="filename">filename</param>
		/// <param name="x_changed">has changed</param>
		/// <returns>filename as markup string.</returns>
		public static string SetFileNameMarkup(string filename, bool x_changed = false) {
			// The name is not escaped, so characters such as '<' or '&' in it produce invalid
			// Pango markup when changed is true.
			if (!x_changed) return filename;
			return "<span foreground=\"blue\"><b>" + filename + "</b></span>";
		} //SetFileNameMarkup
	} //GuiHelpers
} //ns
