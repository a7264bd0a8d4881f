using System;

namespace PritaRel.GuiTools {
	/// <summary>
	/// Widget names are built as "mnu_" plus the label with spaces turned into underscores, so
	/// equal labels give equal names.
	/// </summary>
	public static class GuiMenu {
		/// <summary>Adds a simple menu item to a menu</summary>
		/// <param name="x_menu">menu</param>
		/// <param name="x_label">menu item label</param>
		/// <param name="x_onClicked">action associated to the menu item Activated event</param>
		/// <returns>Added MenuItem</returns>
		public static Gtk.MenuItem AddMenuItem(Gtk.Menu x_menu, string x_label, Action x_onClicked) {
			// "Save as" gets the name "mnu_Save_as"; a null label throws here.
			var item = new Gtk.MenuItem(x_label){Name="mnu_"+x_label.Replace(' ','_')};
			// The handler is wrapped so the caller's action takes no arguments.
			item.Activated += (sender,e) => { x_onClicked(); };
			x_menu.Append(item);
			return item;
		} //AddMenuItem
		/// <summary>Adds a simple menu item to a menu</summary>
		/// <param name="x_menu">menu</param>
		/// <param name="x_label">menu item label</param>
		/// <param name="x_onClicked">action associated to the menu item Activated event</param>
		/// <param name="x_shortcut">optional shortcut char</param>
		/// <param name="x_accelGroup">accelGroup for shortcut (needed only if x_shortcut!=null)</param>
		/// <param name="x_accelMods">Shortcut modifier e.g. Gdk.ModifierType.ControlMask </param>
		/// <returns>Added MenuItem</returns>
		public static Gtk.MenuItem AddMenuItem(Gtk.Menu x_menu, string x_label, Action x_onClicked,
				char? x_shortcut, Gtk.AccelGroup x_accelGroup, Gdk.ModifierType x_accelMods = Gdk.ModifierType.ControlMask) {
			var item = new Gtk.MenuItem(x_label) { Name = "mnu_" + x_label.Replace(' ', '_') };
			item.Activated += (sender, e) => { x_onClicked(); };
			// The char is used directly as its code value as the key, so the case of the letter
			// selects a different key value.
			if(x_shortcut!=null) item.AddAccelerator("activate", x_accelGroup, (uint)x_shortcut, x_accelMods, Gtk.AccelFlags.Visible);
			x_menu.Append(item);
			return item;
		} //AddMenuItem
		/// <summary>Adds a sub menu to a menu</summary>
		/// <param name="x_menu">menu</param>
		/// <param name="x_label">subMenu item label</param>
		/// <param name="x_onClicked">optional action on clicked 1st item of the subMenu</param>
		/// <returns>subMenu</returns>
		public static Gtk.Menu AddSubMenu(Gtk.Menu x_menu, string x_label, Action<Gtk.Menu> x_onClicked = null) {
			var subItem = new Gtk.MenuItem(x_label) { Name = "mnu_" + x_label.Replace(' ', '_') };
			var subMenu = new Gtk.Menu();
			subItem.Submenu = subMenu;
			// Activating the parent item passes its submenu to the callback, for example to fill
			// it in just before it opens.
			if (x_onClicked != null) subItem.Activated += (sender, e) => { x_onClicked(subMenu); };
			x_menu.Append(subItem);
			return subMenu;
		} //AddSubMenu
		/// <summary>Adds a sub menu to a menu</summary>
		/// <param name="x_label">subMenu item label</param>
		/// <param name="x_item">Added subMenu MenuItem</param>
		/// <param name="x_onClicked">optional action on clicked 1st item of the subMenu</param>
		/// <returns>subMenu</returns>
		public static Gtk.Menu AddSubMenu(string x_label, out Gtk.MenuItem x_item, Action<Gtk.Menu> x_onClicked = null) {
			// The item is returned but not appended; the caller must attach it to a menu bar or
			// menu.
			x_item = new Gtk.MenuItem(x_label) { Name = "mnu_" + x_label.Replace(' ', '_') };
			var subMenu = new Gtk.Menu();
			x_item.Submenu = subMenu;
			if (x_onClicked != null) x_item.Activated += (sender, e) => { x_onClicked(subMenu); };
			return subMenu;
		} //AddSubMenu
		/// <summary>Adds a separator to a menu</summary>
		/// <param name="x_menu">menu</param>
		public static void AddMenuSeparator(Gtk.Menu x_menu) {
			var separator = new Gtk.SeparatorMenuItem();
			x_menu.Append(separator);
		} //AddMenuSeparator
	} //GuiMenu
} //ns
