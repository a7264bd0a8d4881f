/*
 * Runs a socket server on a BackgroundWorker inside a modal Gtk window and shows the server's text
 * output. The constructor builds the widgets, parses the local IP, hands the worker and a
 * concurrent string queue to UFE_SocketServer, and starts a 100 ms GLib timer that drains that
 * queue into the text view on the GTK thread. The Start/Stop button either launches the worker,
 * whose DoWork updates the widgets on the main thread and then calls SocketServer.Start, or, after
 * confirmation dialogs, calls SocketServer.Stop. When DoWork returns, RunCompleted restores the
 * idle widgets. The window refuses to close while the worker is busy, and closing removes the
 * refresh timer.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;

using Gtk;

using PritaRel.Config;
using PritaRel.Board;
using PritaRel.Scripting;
using PritaRel.Tools;
using UFE_PritaRel.Scripting;

namespace PritaRel.Graphics
{
    public class SocketWindow : Gtk.Window
    {
        /// <summary>
        /// Shared with the socket server, which receives it in the constructor; only
        /// OnRefreshTimerCallback dequeues from it, on the GTK main loop.
        /// </summary>
        private readonly ConcurrentQueue<string> m_stringsToDisplay;
        private readonly BoardLink m_link;
        /// <summary>
        /// Reused buffer that collects every string dequeued in one tick, so the text view is
        /// written at most once per tick; it is cleared after each write.
        /// </summary>
        private readonly StringBuilder m_strBuilder;
        /// <summary>
        /// GLib source id of the 100 ms refresh timer; CleanUp removes that source and resets the
        /// id to 0.
        /// </summary>
        private uint m_refreshTimerId;
        /// <summary>
        /// Last accepted port; the Port getter falls back to it when the entry text is not a valid
        /// UInt16.
        /// </summary>
        private ushort m_port;
        /// <summary>
        /// IsBusy on this worker is how the window tells a running server from a stopped one, both
        /// in StartStopSocket and in the delete handler.
        /// </summary>
        private readonly BackgroundWorker m_backgroundWorker;

        private Gtk.VBox vbox1;
        private Gtk.HBox hbox2;
        private Gtk.Label labelSocket;
        private Gtk.Button buttonHelp;
        private Gtk.Button buttonClear;
        private Gtk.ScrolledWindow GtkScrolledWindow;
        private Gtk.TextView textviewOutput;
        private Gtk.HBox hbox1;
        private Gtk.Button buttonClose;
        private Gtk.Button buttonStartStop;
        private Gtk.Label label2;
        private Gtk.Entry textPort;
        private Gtk.Label labelStatus;

        public UFE_SocketServer SocketServer { get; }

        /// <summary>
        /// The getter re-parses the entry on every read, so reading Port can show a dialog. For
        /// example "5000" is stored and returned, while "abc" or "70000" makes Convert.ToUInt16
        /// throw; the message is shown, the entry is reset to the previous value and that value is
        /// returned.
        /// </summary>
        public ushort Port
        {
            get
            {
                try { m_port = Convert.ToUInt16(textPort.Text); }
                catch
                {
                    m_link.UserInput.Show(string.Format("Port is not an integer, set back to last value({0}) !", m_port), "Socket server port", Tools.MessageSeverity.Info);
                    textPort.Text = m_port.ToString();
                }
                return m_port;
            }
            set
            {
                // No range check is needed because every ushort is a valid port number for the
                // entry.
                m_port = value;
                textPort.Text = value.ToString();
            }
        }

        private IPAddress LocalIP { get; }

        /// <summary>
        /// Build must run before the Port setter, because the setter writes textPort. A null x_link
        /// throws before anything is built. IPAddress rejects a byte array of the wrong length, and
        /// that error is rethrown here as an ArgumentException about the settings format.
        /// </summary>
        public SocketWindow(BoardLink x_link, IConfigLoader x_configLoader, byte[] x_localIP, ushort x_port, UFE_BaseSynchronization x_appScriptingObject = null
                                , bool x_start = false, Tools.MessageSeverity x_logMessageSeverityLevel = Tools.MessageSeverity.All)
                                : base(WindowType.Toplevel)
        {

            if (x_link == null)
                throw new ArgumentException("x_link");
            m_link = x_link;
            Build();
            Port = x_port;
            try { LocalIP = new IPAddress(x_localIP); }
            catch { throw new ArgumentException("The IP address defined in the AppSettings file and used for the Socket Server readout has a wrong format!"); }

            // automatically scroll down on textview update
            GtkScrolledWindow.SizeAllocated += (object o, SizeAllocatedArgs args) => 
            {
                // Upper minus PageSize is the largest scroll value, so the view jumps to the last
                // line; for example Upper 1000 and PageSize 300 give 700.
                Adjustment adj = GtkScrolledWindow.Vadjustment;
                adj.Value = adj.Upper - adj.PageSize;
            };

            // Hooked so a close request can be cancelled while the worker is busy.
            DeleteEvent += SocketWindow_DeleteEvent;

            m_strBuilder = new StringBuilder();

            m_stringsToDisplay = new ConcurrentQueue<string>();

            m_backgroundWorker = new BackgroundWorker();
            m_backgroundWorker.DoWork += backgroundWorker_DoWork;
            m_backgroundWorker.RunWorkerCompleted += backgroundWorker_RunCompleted;

            // Anything the server writes into m_stringsToDisplay reaches the text view only
            // through the refresh timer.
            SocketServer = new UFE_SocketServer(m_backgroundWorker, m_stringsToDisplay, x_link, x_configLoader, x_appScriptingObject, x_logMessageSeverityLevel);
            labelSocket.LabelProp = "Server : Not Connected on local port";
            buttonStartStop.Label = "Start Server";

            // The callback returns true, so this timer repeats until CleanUp removes it.
            m_refreshTimerId = GLib.Timeout.Add(100, OnRefreshTimerCallback);

            // One-shot timeout (the lambda returns false) so the automatic start runs from the
            // GLib main loop after the constructor has finished.
            if (x_start)
                GLib.Timeout.Add(100, () => { StartStopSocket(); return false; });
        }

        /// <summary>
        /// An idle worker means the server is stopped, so the call simply starts it. A busy worker
        /// leads to the stop path. A running script is only cancelled, and the method returns
        /// without stopping, so the user has to press again. A running acquisition or a connected
        /// client needs a Yes before the method falls through to Stop. Widgets are not reset here;
        /// RunCompleted does that once DoWork returns.
        /// </summary>
        private void StartStopSocket()
        {
            if (m_backgroundWorker.IsBusy)
            {
                if (SocketServer.ClientConnected)
                {
                    if (SocketServer.Sync.ScriptRunner.IsBusy)
                    {
                        if (FlexibleMessageBox.Show("A client is still connected and a script is running, you must abort the script before closing the socket server. Abort the script ?", "Close socket server during script run",
                        UserInputChoices.YesNo) != UserInputResponse.Yes)
                            return;
                        // Return right after cancelling, so the server keeps running until the
                        // next Stop request.
                        SocketServer.Sync.ScriptRunner.Cancel();
                        return;
                    }
                    else if (SocketServer.BoardLinkScripting.IsTransferingData)
                    {
                        if (FlexibleMessageBox.Show("A client is still connected and an acquisition is running, do you still want to close the connection and force DAQ to stop ?", "Close socket server during DAQ",
                            UserInputChoices.YesNo) != UserInputResponse.Yes)
                            return;
                    }
                    else if (FlexibleMessageBox.Show("A client is still connected, do you still want to close the connection ?", "Close socket server",
                        UserInputChoices.YesNo) != UserInputResponse.Yes)
                        return;
                }
                else if (SocketServer.Sync.ScriptRunner.IsBusy)
                {
                    if (FlexibleMessageBox.Show("A script is still running, you must abort the script before closing the socket server. Abort the script ?", "Close socket server during script run",
                        UserInputChoices.YesNo) != UserInputResponse.Yes)
                        return;
                    SocketServer.Sync.ScriptRunner.Cancel();
                    return;
                }

                SocketServer.Stop();
                return;
            }

            // The window is passed as the argument, but DoWork builds its endpoint from fields and
            // does not read e.Argument.
            m_backgroundWorker.RunWorkerAsync(this);
        }

        private bool OnRefreshTimerCallback()
        {
            // Drain everything queued since the last tick, so output produced between ticks is
            // appended in one piece.
            while (m_stringsToDisplay.TryDequeue(out string str))
                m_strBuilder.Append(str);

            if (m_strBuilder.Length > 0)
            {
                // append text to output
                textviewOutput.Buffer.Text += m_strBuilder.ToString();
                m_strBuilder.Clear();
            }

            // Cleared on every tick, so the "Status" text from Build, or anything else put here,
            // lasts at most about 100 ms.
            labelStatus.Text = "";

            // Returning true keeps the GLib timeout alive.
            return true;
        }

        /// <summary>
        /// Setting RetVal to true cancels the close while the server runs; otherwise the timer is
        /// removed and the window closes normally.
        /// </summary>
        private void SocketWindow_DeleteEvent(object o, DeleteEventArgs args)
        {
            if (m_backgroundWorker?.IsBusy ?? false)
            {
                args.RetVal = true;
            }
            else
                CleanUp();
        }

        public override void Dispose()
        {
            CleanUp();
            base.Dispose();
        }

        private void CleanUp()
        {
            GLib.Source.Remove(m_refreshTimerId);
            m_refreshTimerId = 0;
        }

        /// <summary>
        /// buttonClose is hidden by DoWork while the server runs, so this normally happens only
        /// with the worker idle.
        /// </summary>
        protected void buttonClose_clicked(object sender, EventArgs e)
        {
            CleanUp();
            Destroy();
        }

        protected void buttonStartStop_Clicked(object sender, EventArgs e)
        {
            StartStopSocket();
        }
        /// <summary>
        /// Refused while a script runs. Otherwise the output is replaced with help built for the
        /// link type: USBBoardScripting for a USBBoardLink, EthBoardScripting for any other link.
        /// </summary>
        protected void buttonHelp_Clicked(object sender, EventArgs e)
        {
            if (SocketServer.Sync.ScriptRunner.IsBusy)
            {
                FlexibleMessageBox.Show("A script is still running, impossible to show the help on socket functions",
                    "Help during script run", UserInputChoices.OkOnly);
                return;
            }

            textviewOutput.Buffer.Clear();
            if (m_link is USBBoardLink)
                textviewOutput.Buffer.Text = UFE_SocketServer.BuildHelp(SocketServer.AppScriptingObj, typeof(USBBoardScripting)) + "\r\n";
            else
                textviewOutput.Buffer.Text = UFE_SocketServer.BuildHelp(SocketServer.AppScriptingObj, typeof(EthBoardScripting)) + "\r\n";
        }
        protected void buttonClear_Clicked(object sender, EventArgs e)
        {
            textviewOutput.Buffer.Clear();
        }

        /// <summary>
        /// localEP is assigned inside the main-thread lambda and read after it, so Start receives a
        /// built endpoint only if the lambda has run by then. Reading Port in the lambda may show
        /// the invalid-port dialog and use the previous port.
        /// </summary>
        private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            IPEndPoint localEP = null;
            // The widgets change on the GTK thread; the server runs on this worker.
            m_link.MainThread.RunOnMainThread(() =>
            {
                textviewOutput.Buffer.Clear();

                buttonClose.Visible = false;
                buttonStartStop.Label = "Stop Server";
                localEP = new IPEndPoint(LocalIP, Port);
                labelSocket.LabelProp = string.Format("Server : Running on local IP:port {0}:{1}", LocalIP.ToString(), localEP.Port);
            });

            // Runs on the worker thread; when Start returns, DoWork ends and RunCompleted fires.
            SocketServer.Start(localEP);
        }

        // Raised on a pool thread: the widgets change on the GTK thread.
        private void backgroundWorker_RunCompleted(object sender, RunWorkerCompletedEventArgs e) => m_link.MainThread.RunOnMainThread(() =>
        {
            buttonClose.Visible = true;
            buttonStartStop.Label = "Start Server";
            labelSocket.LabelProp = "Server : Stopped";
        }, true);

        #region Stetic

        /// <summary>
        /// Builds the widget tree. The top row holds the status label, with Clear and Help packed
        /// at the end. The middle holds a read-only text view in a scrolled window. The bottom row
        /// holds Close, Start/Stop, the "Port:" label, the port entry and a status label. It runs
        /// from the constructor, so the window is shown before the server and timer exist.
        /// </summary>
        protected virtual void Build()
        {
            Stetic.Gui.Initialize(this);
            // Widget PritaRel.Graphics.SocketWindow
            Name = "PritaRel.Graphics.SocketWindow";
            Title = Mono.Unix.Catalog.GetString("SocketWindow");
            WindowPosition = global::Gtk.WindowPosition.CenterOnParent;
            // Modal, so input to other windows of the application is blocked while this one is
            // open.
            Modal = true;
            DefaultWidth = 640;
            DefaultHeight = 480;
            SkipTaskbarHint = true;
            // Container child PritaRel.Graphics.SocketWindow.Gtk.Container+ContainerChild
            vbox1 = new global::Gtk.VBox();
            vbox1.Name = "vbox1";
            vbox1.Spacing = 6;
            // Container child vbox1.Gtk.Box+BoxChild
            hbox2 = new global::Gtk.HBox();
            hbox2.Name = "hbox2";
            hbox2.Spacing = 6;
            // Container child hbox2.Gtk.Box+BoxChild
            labelSocket = new global::Gtk.Label();
            labelSocket.Name = "labelSocket";
            labelSocket.Xalign = 0F;
            labelSocket.LabelProp = Mono.Unix.Catalog.GetString("Socket");
            labelSocket.Ellipsize = global::Pango.EllipsizeMode.Middle;
            hbox2.Add(labelSocket);
            global::Gtk.Box.BoxChild w2 = ((global::Gtk.Box.BoxChild)(hbox2[labelSocket]));
            w2.Position = 0;
            // Container child hbox2.Gtk.Box+BoxChild
            buttonHelp = new global::Gtk.Button();
            buttonHelp.CanFocus = true;
            buttonHelp.Name = "buttonHelp";
            buttonHelp.UseUnderline = true;
            buttonHelp.Label = Mono.Unix.Catalog.GetString("Help");
            hbox2.Add(buttonHelp);
            global::Gtk.Box.BoxChild w3 = ((global::Gtk.Box.BoxChild)(hbox2[buttonHelp]));
            w3.PackType = global::Gtk.PackType.End;
            w3.Position = 1;
            w3.Expand = false;
            w3.Fill = false;
            // Container child hbox2.Gtk.Box+BoxChild
            buttonClear = new global::Gtk.Button();
            buttonClear.CanFocus = true;
            buttonClear.Name = "buttonClear";
            buttonClear.UseUnderline = true;
            buttonClear.Label = Mono.Unix.Catalog.GetString("Clear");
            hbox2.Add(buttonClear);
            global::Gtk.Box.BoxChild w4 = ((global::Gtk.Box.BoxChild)(hbox2[buttonClear]));
            w4.PackType = global::Gtk.PackType.End;
            w4.Position = 2;
            w4.Expand = false;
            w4.Fill = false;
            vbox1.Add(hbox2);
            global::Gtk.Box.BoxChild w5 = ((global::Gtk.Box.BoxChild)(vbox1[hbox2]));
            w5.Position = 0;
            w5.Expand = false;
            w5.Fill = false;
            // Container child vbox1.Gtk.Box+BoxChild
            GtkScrolledWindow = new global::Gtk.ScrolledWindow();
            GtkScrolledWindow.Name = "GtkScrolledWindow";
            GtkScrolledWindow.ShadowType = global::Gtk.ShadowType.In;
            // Container child GtkScrolledWindow.Gtk.Container+ContainerChild
            textviewOutput = new global::Gtk.TextView();
            textviewOutput.CanFocus = true;
            textviewOutput.Name = "textviewOutput";
            textviewOutput.Editable = false;
            textviewOutput.CursorVisible = false;
            GtkScrolledWindow.Add(textviewOutput);
            vbox1.Add(GtkScrolledWindow);
            global::Gtk.Box.BoxChild w7 = ((global::Gtk.Box.BoxChild)(vbox1[GtkScrolledWindow]));
            w7.Position = 1;
            // Container child vbox1.Gtk.Box+BoxChild
            hbox1 = new global::Gtk.HBox();
            hbox1.Name = "hbox1";
            hbox1.Spacing = 6;
            // Container child hbox1.Gtk.Box+BoxChild
            buttonClose = new global::Gtk.Button();
            buttonClose.CanFocus = true;
            buttonClose.Name = "buttonClose";
            buttonClose.UseUnderline = true;
            buttonClose.Label = Mono.Unix.Catalog.GetString("Close");
            hbox1.Add(buttonClose);
            global::Gtk.Box.BoxChild w8 = ((global::Gtk.Box.BoxChild)(hbox1[buttonClose]));
            w8.Position = 0;
            w8.Expand = false;
            w8.Fill = false;
            // Container child hbox1.Gtk.Box+BoxChild
            buttonStartStop = new global::Gtk.Button();
            buttonStartStop.CanFocus = true;
            buttonStartStop.Name = "buttonStartStop";
            buttonStartStop.UseUnderline = true;
            buttonStartStop.Label = Mono.Unix.Catalog.GetString("Start");
            hbox1.Add(buttonStartStop);
            global::Gtk.Box.BoxChild w9 = ((global::Gtk.Box.BoxChild)(hbox1[buttonStartStop]));
            w9.Position = 1;
            w9.Expand = false;
            w9.Fill = false;
            // Container child hbox1.Gtk.Box+BoxChild
            label2 = new global::Gtk.Label();
            label2.Name = "label2";
            label2.LabelProp = Mono.Unix.Catalog.GetString("Port:");
            hbox1.Add(label2);
            global::Gtk.Box.BoxChild w10 = ((global::Gtk.Box.BoxChild)(hbox1[label2]));
            w10.Position = 2;
            w10.Expand = false;
            w10.Fill = false;
            // Container child hbox1.Gtk.Box+BoxChild
            textPort = new global::Gtk.Entry();
            textPort.CanFocus = true;
            textPort.Name = "textPort";
            textPort.IsEditable = true;
            // Five characters fit the largest port, 65535; larger five-digit values such as 70000
            // still fit and are rejected by the Port getter.
            textPort.MaxLength = 5;
            textPort.InvisibleChar = '●';
            hbox1.Add(textPort);
            global::Gtk.Box.BoxChild w11 = ((global::Gtk.Box.BoxChild)(hbox1[textPort]));
            w11.Position = 3;
            w11.Expand = false;
            w11.Padding = 3U;
            // Container child hbox1.Gtk.Box+BoxChild
            labelStatus = new global::Gtk.Label();
            labelStatus.Name = "labelStatus";
            labelStatus.LabelProp = Mono.Unix.Catalog.GetString("Status");
            hbox1.Add(labelStatus);
            global::Gtk.Box.BoxChild w12 = ((global::Gtk.Box.BoxChild)(hbox1[labelStatus]));
            w12.Position = 4;
            w12.Expand = false;
            w12.Fill = false;
            vbox1.Add(hbox1);
            global::Gtk.Box.BoxChild w13 = ((global::Gtk.Box.BoxChild)(vbox1[hbox1]));
            w13.Position = 2;
            w13.Expand = false;
            w13.Fill = false;
            Add(vbox1);
            // ShowAll on the child tree, then Show on the window itself, makes every widget
            // visible at once.
            if ((Child != null))
            {
                Child.ShowAll();
            }
            Show();
            // Click handlers are attached last, after the whole tree exists.
            buttonClear.Clicked += new EventHandler(buttonClear_Clicked);
            buttonHelp.Clicked += new EventHandler(buttonHelp_Clicked);
            buttonClose.Clicked += new EventHandler(buttonClose_clicked);
            buttonStartStop.Clicked += new EventHandler(buttonStartStop_Clicked);
        }
        #endregion
    }
}
