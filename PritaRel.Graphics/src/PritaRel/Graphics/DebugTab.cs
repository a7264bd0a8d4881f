using Gtk;
using PritaRel.Board;
using System;
using NumberStyles = System.Globalization.NumberStyles;

namespace PritaRel.Graphics {
	[System.ComponentModel.ToolboxItem(true)]
	public partial class DebugTab : Gtk.Bin {

        /// <summary>
        /// Null until Initialize is called; every button handler checks it and does nothing while
        /// it is still null.
        /// </summary>
        private BoardLink m_link;

        /// <summary>
        /// Hold the last line
        /// </summary>
        private HBox m_lastLine;

        /// <summary>
        /// Initializes the debug tab
        /// </summary>
        public DebugTab() {
			// Build must run first, because it creates the combo box that the loop below fills.
			Build();

            // Append the items to the combobox
            for (int i = 0; i < 8; ++i) {
                // Indexes 0 to 7 are the only user-set slots offered. OnUserSet converts the
                // chosen text to a byte, so every entry here must stay a decimal number from 0 to
                // 255.
                this.comboboxUserSetIndexes.AppendText(i.ToString());
            }
            // Selects index 0 so that ActiveText is never null when OnUserSet converts it.
            this.comboboxUserSetIndexes.Active = 0;
		}

        /// <summary>
        /// Create a new line for the applications widgets
        /// </summary>
        public void AddLine() {
            // Later AddWidget calls pack into this new row. Earlier rows stay in vboxApp
            // unchanged.
            m_lastLine = new HBox();
            // Rows neither expand nor fill, so extra height in the Application frame stays empty.
            vboxApp.PackStart(m_lastLine, false, false, 0);
        }

        /// <summary>
        /// Add a widget in the application frame
        /// </summary>
        public void AddWidget(Widget x_widget) {
            // Lets callers skip AddLine for the first widget.
            if (m_lastLine == null) AddLine();
            // Widgets are packed left to right in call order, at their natural size.
            m_lastLine.PackStart(x_widget, false, false, 0);
        }

        /// <summary>
        /// Initialize the tab with the BoardLink
        /// </summary>
        /// <param name="x_link">The BoardLink</param>
        public void Initialize(BoardLink x_link) {
            // Rejecting null here keeps m_link from being set to null after it was already set.
            if(x_link == null) throw new System.NullReferenceException("The BoardLink 'x_link' in DebugTab.Initialize is null");           
            m_link = x_link;
        }

        /// <summary>
        /// On Lib get button clicked, calls userGet function of the protocol
        /// </summary>
        protected void OnUserGet(object sender, System.EventArgs e) {
            // Clicks before Initialize are ignored without any message.
            if(m_link != null) {
                try {
                    // Parse the fields 
                    ushort address;
                    // Hex mode reads digits only, with no 0x prefix (the label shows it). Either
                    // mode rejects values above 65535. Decimal text of "" converts to 0, while hex
                    // text of "" throws FormatException.
                    ushort result;                    
                    // If value in hexa
                    if (chkUserGetHexa.Active) {
                        // Parse the address to hexadecimal
                        address = System.UInt16.Parse(entryGetAddress.Text, NumberStyles.HexNumber);
                        // Call the userGet function
                        result = m_link.Protocol.userGetDbg(address, 0);
                        // Show the result
                        labelGetResult.Text = "(@0x" + String.Format("{0:X}", entryGetAddress.Text) + "):" + "0x" + String.Format("{0:X}", result);
                    }
                    // If value in decimal
                    else {
                        // Convert the address to a decimal number
                        address = System.Convert.ToUInt16(entryGetAddress.Text);
                        // Call the userGet function
                        result = m_link.Protocol.userGetDbg(address, 0);
                        // Show the result
                        labelGetResult.Text = "(@" + entryGetAddress.Text + "):" + result;
                    }
                }
                catch(System.Exception ex) {
                    // OverflowException (from a value above 65535) is not a FormatException. It
                    // goes to the generic branch below and is shown as a raw exception.
                    if(ex is System.FormatException) m_link.UserInput.Show("Incorrect format for User Get address in text box (UINT16 required)", "User Get Error", Tools.MessageSeverity.Warning);
                    else if(ex is UFE_PritaRel.Protocol.ProtocolException) m_link.UserInput.Show(ex.Message, "User Get Error during protocol handling", Tools.MessageSeverity.Warning);
                    else m_link.UserInput.Show(ex, "User Get Error");
                }
            }
        }

        /// <summary>
        /// On Lib Set Cmd button clicked, calls userSetCmd function of the protocol
        /// </summary>
        protected void OnUserSetCmd(object sender, System.EventArgs e) {
            // Clicks before Initialize are ignored without any message.
            if (m_link != null) {
                try {
                    // Parse the fields
                    ushort address;
                    // Both fields are parsed before anything is sent. If either one is invalid,
                    // the command is not sent at all.
                    ushort value;                   
                    // If value in hexa
                    if (chkUserSetCmdHexa.Active) {
                        // Parse the address and value to hexadecimal
                        address = System.UInt16.Parse(entrySetCmdAddress.Text, NumberStyles.HexNumber);
                        // Hex parse accepts digits only, without a 0x prefix. For example, "FF"
                        // gives 255.
                        value = System.UInt16.Parse(entrySetCmdValue.Text, NumberStyles.HexNumber);
                    }
                    // If value in decimal
                    else {
                        // Convert the address and value to decimal numbers
                        address = System.Convert.ToUInt16(entrySetCmdAddress.Text);
                        // Decimal conversion: "65536" throws OverflowException, not
                        // FormatException.
                        value = System.Convert.ToUInt16(entrySetCmdValue.Text);
                    }
                    // Call the userSetCmd function
                    m_link.Protocol.userSetCmdDbg(address, value, 0);
                }
                catch(System.Exception ex) {
                    // The same message is used whether the address or the value failed to parse.
                    if(ex is System.FormatException) m_link.UserInput.Show("Incorrect format for User Set Cmd value in text box (UINT16 required)", "User Set Cmd Error", Tools.MessageSeverity.Warning);
                    else if(ex is UFE_PritaRel.Protocol.ProtocolException) m_link.UserInput.Show(ex.Message, "User Set Cmd Error during protocol handling", Tools.MessageSeverity.Warning);
                    else m_link.UserInput.Show(ex, "User Set Cmd Error");
                }
            }
        }

        /// <summary>
        /// On Lib Set button clicked, calls userSet function of the protocol
        /// </summary>
        protected void OnUserSet(object sender, System.EventArgs e) {
            // Clicks before Initialize are ignored without any message.
            if (m_link != null) { 
                try {
                    // Parse the fields
                    byte index = System.Convert.ToByte(comboboxUserSetIndexes.ActiveText);
                    // Hex parse accepts digits only. For example, "1A" gives 26. Values above FFFF
                    // throw OverflowException.
                    ushort value;
                    // If value is in hexa
                    if (chkUserSetHexa.Active) {
                        // Parse the value to hexadecimal
                        value = System.UInt16.Parse(entrySetValue.Text, NumberStyles.HexNumber);
                    }
                    // If value is decimal
                    else {
                        // Convert the value to a decimal number
                        value = System.Convert.ToUInt16(entrySetValue.Text);
                    }
                    // Call the userSet function
                    m_link.Protocol.userSetDbg(index, value, 0);
                }
                catch (System.Exception ex) {
                    // Overflow is not a FormatException, so it falls through to the generic
                    // message.
                    if(ex is System.FormatException) m_link.UserInput.Show("Incorrect format for User Set value in text box (UINT16 required)", "User Set Error", Tools.MessageSeverity.Warning);
                    else if(ex is UFE_PritaRel.Protocol.ProtocolException) m_link.UserInput.Show(ex.Message, "User Set Error during protocol handling", Tools.MessageSeverity.Warning);
                    else m_link.UserInput.Show(ex, "User Set Error");
                }
            }
        }

        /// <summary>
        /// Change the label according to the "hexa" checkbox value
        /// </summary>
        protected void OnUserGetHexa(object sender, System.EventArgs e) {
            // The label supplies the 0x prefix, because the entry must hold digits only in hex
            // mode.
            if(chkUserGetHexa.Active) labelGetAddress.Text = "Address: 0x";
            else labelGetAddress.Text = "Address:";
        }

        /// <summary>
        /// Change the label according to the "hexa" checkbox value
        /// </summary>
        protected void OnUserSetHexa(object sender, System.EventArgs e) {
            // Only the value label changes. The index is always chosen in decimal from the combo.
            if(chkUserSetHexa.Active) labelSetValue.Text = "Value: 0x";
            else labelSetValue.Text = "Value:";
        }

        /// <summary>
        /// Change the label according to the "hexa" checkbox value
        /// </summary>
        protected void OnUserSetCmdHexa(object sender, System.EventArgs e) {
            // One checkbox controls both fields of this row, so both labels change together.
            if(chkUserSetCmdHexa.Active) {
                labelSetCmdAddress.Text = "Address: 0x";
                labelSetCmdValue.Text = "Value: 0x";
            } else {
                labelSetCmdAddress.Text = "Address:";
                labelSetCmdValue.Text = "Value:";
            }
        }
    }
}
