using System;
using Gtk;
using Gdk;

namespace PritaRel.GuiTools{
public static class GuiMenu {
	///<summary>
	///Add a new MenuItem to a x_menu Gtk Menu
	///</summary>
	///<param name="x_menu">Current Gtk Menu</param>
	///<param name="x_label">MenuItem name</param>
	///<param name="x_onClicked">MenuItem activate event handler</param>
	public static MenuItem AddMenuItem(Menu x_menu, string x_label, System.Action x_onClicked) {
		MenuItem l_ret = new MenuItem(x_label);
		// Spaces become underscores in the widget name, e.g. "Save As" gives "mnu_Save_As"; equal
		// labels give equal names.
		l_ret.Name = "mnu_" + x_label.Replace(' ', '_');
		l_ret.Activated += delegate(object sender, EventArgs e) {
			x_onClicked();
		};
		x_menu.Append(l_ret);
		return l_ret;
	}

	///<summary>
	///Add a new MenuItem to a x_menu Gtk Menu
	///</summary>
	///<param name="x_menu">Current Gtk Menu</param>
	///<param name="x_label">MenuItem name</param>
	///<param name="x_shortcut">MenuItem shortcut</param>
	///<param name="x_accelGroup">MenuItem shortcut (accelerator Gtk.AccelGroup)</param>
	///<param name="x_accelMods">MenuItem control, alt, shift modifier bitmask (Gdk Keyboard Modifier : 4="Ctrl")</param>
	///<param name="x_onClicked">MenuItem activate event handler</param>
	public static MenuItem AddMenuItem(Menu x_menu, string x_label, System.Action x_onClicked, char? x_shortcut, AccelGroup x_accelGroup, ModifierType x_accelMods = ModifierType.ControlMask) {
		MenuItem l_ret = new MenuItem(x_label);
		l_ret.Name = "mnu_" + x_label.Replace(' ', '_');
		l_ret.Activated += delegate(object sender, EventArgs e) {
			x_onClicked();
		};
		// A null shortcut adds no accelerator, so x_accelGroup may then be null.
		if (x_shortcut != null)
			l_ret.AddAccelerator("activate", x_accelGroup, (uint)(x_shortcut ?? 0), x_accelMods , AccelFlags.Visible);
		x_menu.Append(l_ret);
		return l_ret;
	}

	///<summary>
	///Add a new SubMenu (Menu) to a x_menu Gtk MenuItem
	///</summary>
	///<param name="x_menu">Current Gtk Menu</param>
	///<param name="x_label">MenuItem name</param>
	///<param name="x_onClicked">MenuItem activate event handler</param>
	public static Menu AddSubMenu(Menu x_menu, string x_label, System.Action<Menu> x_onClicked = null) {
		MenuItem l_item = new MenuItem(x_label);
		l_item.Name = "mnu_" + x_label.Replace(' ', '_');
		Menu l_subMenu = new Menu();
		l_item.Submenu = l_subMenu;
		// The handler receives the submenu itself, letting it fill the menu when the item is
		// activated.
		if(x_onClicked!=null)
			l_item.Activated += delegate(object sender, EventArgs e) {
				x_onClicked(l_subMenu);
			};
		x_menu.Append(l_item);
		return l_subMenu;
	}

	///<summary>
	///Add a new SubMenu (Menu)
	///</summary>
	///<param name="x_label">MenuItem name</param>
	///<param name="x_item">Out MenuItem</param>
	///<param name="x_onClicked">MenuItem activate event handler</param>
	public static Menu AddSubMenu(string x_label, out MenuItem x_item, System.Action<Menu> x_onClicked = null){
		x_item = new MenuItem(x_label);
		x_item.Name = "mnu_" + x_label.Replace(' ', '_');
		Menu l_subMenu = new Menu();
		x_item.Submenu = l_subMenu;
		if (x_onClicked != null)
			x_item.Activated += delegate(object sender, EventArgs e) {
				x_onClicked(l_subMenu);
			};
		return l_subMenu;
	}

	///<summary>
	///Add a Separator to a x_menu Gtk Menu
	///</summary>
	///<param name="x_menu">Current Gtk Menu</param>
	public static void AddMenuSeparator(Menu x_menu) {
		SeparatorMenuItem l_sep = new SeparatorMenuItem();
		x_menu.Append(l_sep);
	}
}
}
