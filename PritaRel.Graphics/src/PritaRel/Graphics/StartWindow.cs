/*
 * Shows a small splash window with a logo, a title and a status line that callers update while the
 * application loads. The constructor calls Build, which lays out the widgets and already shows the
 * window, and then replaces the title text with bold markup. updateLabel only changes the status
 * line.
 */
using Gtk;

namespace PritaRel.Graphics
{
    /// <summary>
    /// Start window form named 'StartWindow'.
    /// </summary>
    public class StartWindow : Gtk.Window
    {
        #region Fields
        private VBox vbox2;
        private Frame frame3;
        private Alignment GtkAlignment;
        private VBox vbox4;
        private Image image3;
        private Label TitleLabel;
        private Label UpdateLabel;
        #endregion

        #region Constructor
        /// <summary>
        /// A popup window is not decorated by the window manager, so it appears without a title bar
        /// or border.
        /// </summary>
        public StartWindow() : base(WindowType.Popup)
        {
            this.Build();
            WindowPosition = WindowPosition.CenterAlways;
            // Replaces the plain 'PritaRel Interface' text set in Build. Markup is parsed as Pango
            // markup, so the string must stay well-formed.
            TitleLabel.Markup = "<span font='10'><b>PritaRel Application</b></span>";
        }
        #endregion

        #region Methods
        /// <summary>
        /// Only replaces the status text. The constructor has already built the window, so
        /// UpdateLabel exists.
        /// </summary>
        public void updateLabel(string x_text)
        {
            UpdateLabel.Text = x_text;
        }
        #endregion

        /// <summary>
        /// Build is virtual and called from the constructor, so an override runs before a subclass
        /// constructor body. An override must still set TitleLabel, which the constructor uses
        /// next.
        /// </summary>
        protected virtual void Build()
        {
            // Prepares Stetic designer support for this window before any widget is created.
            Stetic.Gui.Initialize(this);
            // Widget PritaRel.Graphics.StartWindow
            Name = "PritaRel.Graphics.StartWindow";
            // Catalog.GetString returns the translated text from the gettext catalog, or the given
            // text when no translation exists.
            Title = Mono.Unix.Catalog.GetString("StartWindow");
            // The icon and header image are loaded by resource name, so the names must match
            // resources embedded in this assembly.
            Icon = Gdk.Pixbuf.LoadFromResource("PritaRel.Graphics.Images.Dramedor3.ico");
            WindowPosition = WindowPosition.CenterAlways;
            Modal = true;
            BorderWidth = ((uint)(10));
            Resizable = false;
            AllowGrow = false;
            // Container child PritaRel.Graphics.StartWindow.Gtk.Container+ContainerChild
            vbox2 = new Gtk.VBox();
            vbox2.Name = "vbox2";
            vbox2.Spacing = 6;
            // Container child vbox2.Gtk.Box+BoxChild
            frame3 = new Gtk.Frame();
            frame3.Name = "frame3";
            frame3.LabelXalign = 0.5F;
            frame3.BorderWidth = ((uint)(5));
            // Container child frame3.Gtk.Container+ContainerChild
            GtkAlignment = new Gtk.Alignment(0F, 0F, 1F, 1F);
            GtkAlignment.Name = "GtkAlignment";
            // Indents the whole content block 12 pixels from the frame's left edge.
            GtkAlignment.LeftPadding = ((uint)(12));
            // Container child GtkAlignment.Gtk.Container+ContainerChild
            vbox4 = new Gtk.VBox();
            vbox4.Name = "vbox4";
            vbox4.Spacing = 6;
            vbox4.BorderWidth = ((uint)(5));
            // Container child vbox4.Gtk.Box+BoxChild
            image3 = new Gtk.Image();
            image3.Name = "image3";
            image3.Pixbuf = Gdk.Pixbuf.LoadFromResource("PritaRel.Graphics.Images.DramedorHeaderSmall.png");
            vbox4.Add(image3);
            // Position, Expand and Fill keep each child in its slot at natural size. The image,
            // title and status line therefore stack top to bottom without stretching.
            global::Gtk.Box.BoxChild w1 = ((global::Gtk.Box.BoxChild)(vbox4[image3]));
            w1.Position = 0;
            w1.Expand = false;
            w1.Fill = false;
            // Container child vbox4.Gtk.Box+BoxChild
            TitleLabel = new Gtk.Label();
            TitleLabel.Name = "TitleLabel";
            TitleLabel.LabelProp = Mono.Unix.Catalog.GetString("PritaRel Interface");
            vbox4.Add(TitleLabel);
            global::Gtk.Box.BoxChild w2 = ((global::Gtk.Box.BoxChild)(vbox4[TitleLabel]));
            w2.Position = 1;
            w2.Expand = false;
            w2.Fill = false;
            // Container child vbox4.Gtk.Box+BoxChild
            UpdateLabel = new Gtk.Label();
            UpdateLabel.Name = "UpdateLabel";
            UpdateLabel.LabelProp = Mono.Unix.Catalog.GetString("Loading interface...");
            vbox4.Add(UpdateLabel);
            global::Gtk.Box.BoxChild w3 = ((global::Gtk.Box.BoxChild)(vbox4[UpdateLabel]));
            w3.Position = 2;
            w3.Expand = false;
            w3.Fill = false;
            GtkAlignment.Add(vbox4);
            frame3.Add(GtkAlignment);
            vbox2.Add(frame3);
            global::Gtk.Box.BoxChild w10 = ((global::Gtk.Box.BoxChild)(vbox2[frame3]));
            w10.Position = 0;
            w10.Expand = false;
            w10.Fill = false;
            Add(vbox2);
            // ShowAll on the child makes every nested widget visible; the window itself appears
            // with Show below.
            if ((Child != null))
            {
                Child.ShowAll();
            }
            // Default size of the splash window; with Resizable false the user cannot change it.
            DefaultWidth = 400;
            DefaultHeight = 227;
            // The window appears as soon as it is constructed, so callers need no separate Show
            // call.
            Show();
        }
    }
}
