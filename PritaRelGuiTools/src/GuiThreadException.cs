/*
 * RunOnGuiThread rethrows Gui-thread failures as this, keeping the original as inner exception.
 */
using System;

namespace PritaRel.GuiTools {
public class GuiThreadException : Exception{
	///<summary>
	///Constructor
	///</summary>
	public GuiThreadException(Exception x_ex) : base("Exception while running code on Gui thread", x_ex) { }
}
}
