/*
 * Modal dialog that turns its channel text box and multi-channel check box into a four-slot
 * channel selection; Enter in the text box answers Ok.
 */
using System;
using Gtk;

namespace PritaRel.Graphics {
	public partial class ChannelSelectDialog : Gtk.Dialog {

		private uint m_channelMax;
		private VBox vbox2;
		private Label label1;
		private Entry entryChannel;
		private CheckButton checkbuttonMultiChannel;
		private Button buttonCancel;
		private Button buttonOk;

		public PritaRel.Tools.AmplHistoPlot.ChannelsSelection SelectedChannels {
			get {
				/* parse channel text box */	
				string[] inputStrings = entryChannel.Text.Split(' ');

				// Always four slots; with input "5" and multi-channel on the result is channels
				// 5,6,7,8 all selected, with it off only channel 5 is selected.
				uint[] channels = new uint[4];
				bool[] selectedFlags = new bool[4];

				bool multiChannel = inputStrings.Length > 1 || checkbuttonMultiChannel.Active;
				int count = Math.Min(inputStrings.Length, channels.Length);

				// first parse channels from text box
				for(int i = 0; i < count; i++) {
					// A piece that fails to parse, such as the empty one between two adjacent
					// spaces, leaves 0.
					uint.TryParse(inputStrings[i], out channels[i]);
					selectedFlags[i] = multiChannel || i == 0;
				}

				// fill the rest of channels
				for(int i = count; i < channels.Length; i++) {
					// Slots beyond the typed pieces continue from the first channel, so "3 9"
					// gives 3,9,5,6.
					channels[i] = (uint)i + channels[0];
					selectedFlags[i] = multiChannel;
				}

				return new Tools.AmplHistoPlot.ChannelsSelection(channels, selectedFlags, multiChannel, m_channelMax);
			}
		}

		public ChannelSelectDialog(uint x_channelMax, Window x_parent = null) : 
			base("Channel Selection",
			x_parent ?? GuiTools.GuiHelpers.ActiveWindow, 
			DialogFlags.Modal) {
				
			this.Build();
			m_channelMax = x_channelMax;
		}
			
		protected void OnChannelTextInserted (object o, TextInsertedArgs args) {
			// needed to apply intial text box value
			if(args.Length == 1 && !Char.IsDigit(args.Text[0]) && !Char.IsWhiteSpace(args.Text[0])) {
				entryChannel.Text = entryChannel.Text.Remove(args.Position - 1, 1);
			}
		}

		protected void OnChannelActivated (object sender, EventArgs e) {
			this.Respond(ResponseType.Ok);
		}
	}
}
