/*
 * Runs a script on a background worker and shows its console output, status and transfer counters
 * in a modal window. The constructor redirects Console.Out to a writer built on this window, and
 * the AppendText overloads only enqueue text, so a worker thread never waits on GTK. A 200 ms GLib
 * timeout on the main loop drains the queue into the text view, trims old lines, and refreshes the
 * status and counters from m_runner.ScriptSync. RunScriptInBackground switches the buttons to the
 * running set, and the worker's completion handler restores them on the main thread. CleanUp
 * restores Console.Out and removes the timeout.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using Gtk;
using PritaRel.Board;
using PritaRel.Config;
using PritaRel.GuiTools;
using PritaRel.Scripting;
using PritaRel.Tools;
using UFE_PritaRel.Scripting;
using System.Collections.Generic;

namespace PritaRel.Graphics
{
    public class TextBufferRangeAutoDelete
    {
        public TextBufferRangeAutoDelete(uint x_deletedLines = 500, uint x_remainingLines = 1000)
        {
            DeletedLines = x_deletedLines;
            RemainingLines = x_remainingLines;
        }

        public uint DeletedLines { get; set; }
        public uint RemainingLines { get; set; }
    }

    public class ScriptWindow : Window, UFE_IConsoleWindow
    {

        #region Private member variables

        /// <summary>
        /// This is the original standard out stream.
        /// We keep it aside to resume writing to standard out when the dialog window closes...
        /// </summary>
        TextWriter           m_originalConsoleOut;

        /// <summary>
        /// In order to prevent a deadlock in the case where the background
        /// thread (executing the script) is blocked by a Console.WriteLine call while trying
        /// to request (via Invoke) to the main Gtk thread  to display the string on the console window 
        /// (which is blocked while waiting to stop blocking and returning control to the main
        /// loop), we never make the background thread wait for a Gtk.Application.Invoke call.
        /// The background thread just writes the strings onto the Concurrent queue which is thread safe.
        /// Then, in the main Gtk thread, a timeout callback is used to periodically update the text.
        /// </summary>
        ConcurrentQueue<string> m_stringsToDisplay;
        /// <summary>
        /// Used only on the GTK thread to join all strings drained in one tick, so the buffer gets
        /// a single Insert per tick. It is cleared after each insert.
        /// </summary>
        StringBuilder           m_strBuilder;

        TextBufferRangeAutoDelete   m_textBufferRangeAutoDelete;

        /// <summary>
        /// Set only in the constructor. It drives the spinner frame and the elapsed time shown
        /// during a run, so after Re-Run both keep counting from window creation.
        /// </summary>
        DateTime m_startTime;
        /// <summary>
        /// GLib source id of the refresh timeout. CleanUp removes this source and sets the field to
        /// 0.
        /// </summary>
        uint m_refreshTimerId;

        /// <summary>
        /// Zero makes the counters read in KBytes. Any other value switches the labels to events
        /// and is passed to getXferRateAndNb.
        /// </summary>
        uint m_bytesPerEvent;
        /// <summary>
        /// Set by the runner's clear-screen callback. It is acted on only in a timer tick that has
        /// pending text, so a request stays armed until the next output arrives.
        /// </summary>
        bool m_clearScreenReq;

        /// <summary>
        /// Becomes true on a tick that sees Running or Sleeping, and the counters update on every
        /// tick while it is true. The first Idle tick after that makes the final update with x_end
        /// true and resets the flag.
        /// </summary>
        bool m_started;

        /// <summary>
        /// File name of the script to run
        /// </summary>
        readonly string m_scriptFileName;

        /// <summary>
        /// A wrapper containing everyting needed to run a script
        /// </summary>
        readonly ScriptRunner m_runner;

        #endregion Private member variables

        #region Widgets

        VBox vbox1;
        HBox hbox2;
        Label labelFilename;
        Button buttonHelp;
        HBox hbox3;
        Label lblXfer1;
        Label lblTransfNb;
        Label lblXfer2;
        Label lblTransfRate;
        Label lblTime;
        Label lblElapsedTime;
        ScrolledWindow GtkScrolledWindow;
        TextView textviewOutput;
        HBox hbox1;
        Button buttonAbort;
        Button buttonClose;
        Button buttonReRun;
        Button buttonContinue;
        Button buttonRTMessages;
        Button buttonMonitoring;
        CheckButton chkExFullMessage;
        Label labelStatus;

        #endregion Widgets

        #region Properties

        /// <summary>
        /// Board link from the constructor. It supplies the main-thread dispatcher, user input,
        /// readout thread and elapsed time.
        /// </summary>
        BoardLink Link { get; }

        #endregion



        #region Constructor & Dispose

        /// <summary>
        /// Create the script console window used to monitor the progress of a script.
        /// Execution of the script will start immediately.
        /// </summary>
        /// <param name="x_scriptFilename">Script file</param>
        /// <param name="x_link">Board Link</param>
        public ScriptWindow(
            string x_scriptFilename, 
            BoardLink x_link, 
            IConfigLoader x_configLoader, 
            int[] x_windowSize,
            UFE_BaseSynchronization x_appScriptingObject = null,
            System.Action x_monitoring = null,
            uint x_bytesPerEvent = 0,
            MessageSeverity x_logMessageSeverityLevel = MessageSeverity.None,
            TextBufferRangeAutoDelete x_textBufferRangeAutoDelete = null) : base(WindowType.Toplevel)
        {
            // The lambda reads the check box each time it is called, so toggling Full Message
            // Error during a run is seen. chkExFullMessage exists only after Build below.
            var showRunTimeMessages = new Func<bool>(() => { return chkExFullMessage.Active; });

            // The clear-screen callback only raises a flag. The buffer itself is cleared later by
            // the refresh timer on the GTK thread.
            m_runner = new ScriptRunner(x_link, x_configLoader, showRunTimeMessages, x_appScriptingObject
                                        , x_logMessageSeverityLevel: x_logMessageSeverityLevel
                                        , x_clearScreen: ()=>m_clearScreenReq=true);              
            // Restores the button set for a finished script: Close and Re-Run appear, Abort is
            // disabled. The worker completes on a pool thread: the buttons change on the GTK thread.
            m_runner.DoRunWorkerCompleted += (_) => x_link.MainThread.RunOnMainThread(RunWorkerCompleted, true);

            m_scriptFileName = x_scriptFilename;
            m_textBufferRangeAutoDelete = x_textBufferRangeAutoDelete;

            Build();
            // The size is applied only when exactly two values, width then height, are given.
            // Otherwise the 640x480 default from Build stays.
            if (x_windowSize.Length==2)
            {
                this.Resize(x_windowSize[0],x_windowSize[1]);
            }

            // The Monitoring button appears and gets a handler only when a monitoring action was
            // supplied.
            buttonMonitoring.Visible = x_monitoring!=null;
            if (x_monitoring!=null)
                buttonMonitoring .Clicked += (_, __) => x_monitoring();

            // Keeps the view at the bottom whenever the scrolled area is resized. Upper − PageSize
            // is the last scroll position: for example, Upper 2000 and PageSize 400 gives 1600.
            GtkScrolledWindow.SizeAllocated += delegate (object o, SizeAllocatedArgs args)
            {
                Adjustment adj = GtkScrolledWindow.Vadjustment;
                adj.Value = adj.Upper - adj.PageSize;
            };

            // A close from the window manager is vetoed while a script is busy.
            this.DeleteEvent += ScriptWindow_DeleteEvent;
            m_started = false;
            this.Link = x_link;
            m_startTime = DateTime.Now;
            labelStatus.Text = String.Empty;
            labelFilename.Text = "Script: " + System.IO.Path.GetFileName(x_scriptFilename);

            m_bytesPerEvent = x_bytesPerEvent;
            // The labels match the unit that getXferRateAndNb reports, which depends on
            // m_bytesPerEvent.
            if (x_bytesPerEvent != 0)
            {
                lblXfer1.Markup = "<span font='8' foreground=\"grey\">Total Transfered (Events):</span>";
                lblXfer2.Markup = "<span font='8' foreground=\"grey\">Transfer Rate (Events/s):</span>";
            }
            else
            {
                lblXfer1.Markup = "<span font='8' foreground=\"grey\">Total Transfered (KBytes):</span>";
                lblXfer2.Markup = "<span font='8' foreground=\"grey\">Transfer Rate (KBytes/s):</span>";
            }
            lblTime.Markup = "<span font='8' foreground=\"grey\">Time (h:m:s):</span>";
            lblTransfNb.Markup = "<span font='8' foreground=\"grey\">0</span>";
            lblTransfRate.Markup = "<span font='8' foreground=\"grey\">0</span>";
            lblElapsedTime.Markup = "<span font='8' foreground=\"grey\">00:00:00</span>";

            //Remember current output
            m_originalConsoleOut = Console.Out;
            //Redirect console output to the dialog text box
            Console.SetOut(new UFE_ConsoleWriter(this));

            // Created before the script starts, because console writes from the run land in this
            // queue.
            m_stringsToDisplay = new ConcurrentQueue<string>();
            m_strBuilder = new StringBuilder();

            //Start the script.
            RunScriptInBackground();

            //Start the timer that periodically updates the text buffer with
            //new text written to the concurrent queue from the background thread.
            m_refreshTimerId = GLib.Timeout.Add(200, new GLib.TimeoutHandler(OnRefreshTimerCallback));
        }

        /// <summary>
        /// Element 0 of the result is the transferred amount and element 1 is the rate. x_end is
        /// true only for the last update after the script goes Idle. While running, the timer
        /// overwrites the elapsed-time label written here with the window's own elapsed time.
        /// </summary>
        void AppendRateAndNb(bool x_end)
        {
            var rateNb = BoardTab.getXferRateAndNb(Link.ReadoutSyncThread, x_end, m_bytesPerEvent);
            lblTransfNb.Markup = "<span font='8' foreground=\"grey\">" + rateNb[0] + "</span>" ;
            lblTransfRate.Markup = "<span font='8' foreground=\"grey\">" + rateNb[1] + "</span>" ;
            lblElapsedTime.Markup = "<span font='8' foreground=\"grey\">" + Link.ElapsedTime.ToString("hh\\:mm\\:ss") +" </span>" ;
        }

        /// <summary>
        /// Can be called from the script's thread through the console writer, so it only enqueues
        /// and never touches widgets. The same text is copied to the script log when a sync object
        /// exists.
        /// </summary>
        public void AppendText(char x_char)
        {
            var str = x_char.ToString();
            m_stringsToDisplay.Enqueue( str );
            m_runner.ScriptSync?.Sync?.AppendLogString(str);
         }

        public void AppendText(string x_str)
        {
            m_stringsToDisplay.Enqueue( x_str );
            m_runner.ScriptSync?.Sync?.AppendLogString(x_str);
        }

        /// <summary>
        /// Starts or restarts the script and throws while one is still busy. It resets the buttons
        /// to the running set and clears earlier output before starting.
        /// </summary>
        void RunScriptInBackground()
        {
            if (m_runner.IsBusy)
                throw new InvalidOperationException("A script is already being ran");

            buttonClose.Visible = false;
            buttonContinue.Visible = false;
            buttonAbort.Sensitive = true;
            buttonReRun.Visible = false;
            textviewOutput.Buffer.Clear();

            // Hands the script ScriptInputDialog.RequestUserInput as its input prompt, so a
            // cancelled prompt reaches the script as an OperationCanceledException.
            m_runner.Run(m_scriptFileName, new ScriptDialogs(m_runner.ScriptSync.ShowingDialog, m_runner.ScriptSync.AbortExecution
                                                               , ScriptInputDialog.RequestUserInput, Link.MainThread, Link.UserInput)
                         );
        }


        /// <summary>
        /// Timeout handler on the GTK main loop. It drains the queue, then applies at most one of
        /// clear or trim before appending, so a clear request takes precedence over trimming in
        /// that tick. It returns true on every path; the timer ends only when CleanUp removes it.
        /// </summary>
        bool OnRefreshTimerCallback()
        {
            string str;
            // Strings enqueued while this loop runs are also taken, or else left for the next
            // tick.
            while (m_stringsToDisplay.TryDequeue(out str))
            {
                m_strBuilder.Append(str);
            }

            if (m_strBuilder.Length > 0)
            {
                if(m_clearScreenReq)
                {
                    textviewOutput.Buffer.Clear();
                    m_clearScreenReq=false;
                }
                else if (m_textBufferRangeAutoDelete!=null 
                    && textviewOutput.Buffer.LineCount >= (m_textBufferRangeAutoDelete.DeletedLines + m_textBufferRangeAutoDelete.RemainingLines))
                {
                    TextIter from = textviewOutput.Buffer.StartIter;
                    TextIter to = textviewOutput.Buffer.GetIterAtLine((Int32)m_textBufferRangeAutoDelete.DeletedLines);

                    textviewOutput.Buffer.Delete(ref from, ref to);
                }

                TextIter end = textviewOutput.Buffer.EndIter;
                textviewOutput.Buffer.Insert(ref end, m_strBuilder.ToString());

                // Scrolls to the end so the newest output stays visible.
                textviewOutput.ScrollToIter(textviewOutput.Buffer.EndIter, 0, false, 0, 0);
                m_strBuilder.Clear();
            }

            // Until the runner has a sync object there is no status to read, so the label shows
            // "?" and the timer keeps going.
            if (m_runner.ScriptSync == null)
            {
                labelStatus.Text = "?";
                return true; //Remain the timer active
            }

            // Monitor the status changes and update the window

            string[] anim = new string[]{ "|", "/", "-", "\\", "|", "/", "-", "\\" };
            TimeSpan elapsedTime = DateTime.Now - m_startTime;
            // The frame changes every 500 ms. For example, 1750 ms gives 1750 / 500 = 3, and 3 % 8
            // = 3 selects the backslash frame.
            String animC = anim[(Int32)(elapsedTime.TotalMilliseconds/500) % anim.Length];

            String statusTxt = string.Empty;
            // Only Running and Sleeping mark the run as started. The other statuses leave
            // m_started as it is.
            switch(m_runner.ScriptSync.Status)
            {
                case UFE_ScriptSynchronization.ScriptStatus.Idle:
                    statusTxt = string.Empty;
                break;
                case UFE_ScriptSynchronization.ScriptStatus.Compiling:
                    statusTxt = "Compiling "+animC;
                break;
                case UFE_ScriptSynchronization.ScriptStatus.Running:
                    statusTxt = "Running "+animC;
                    m_started=true;
                break;
                case UFE_ScriptSynchronization.ScriptStatus.Sleeping:
                    statusTxt = String.Format("Sleeping for {0} ms", m_runner.ScriptSync.Sync.SleepTimer);
                    m_started=true;
                break;
                case UFE_ScriptSynchronization.ScriptStatus.SleepUntil:
                    statusTxt = "Waiting on event";
                break;
                case UFE_ScriptSynchronization.ScriptStatus.Paused:
                    statusTxt = "Paused "+animC;
                break;
                case UFE_ScriptSynchronization.ScriptStatus.Aborted:
                    statusTxt = "Aborted!";
                break;
            }


            // The suffix is added on top of whatever status text was chosen above.
            if (m_runner.BoardLinkScripting.IsTransferingData)
            {
                statusTxt += " (DAQ transfer)";
            }


            labelStatus.Text = statusTxt;
            // Makes the single final counter update when the script returns to Idle after having
            // started.
            if (m_runner.ScriptSync.Status == UFE_ScriptSynchronization.ScriptStatus.Idle
                && m_started)
            {
                AppendRateAndNb(true);
                m_started=false;
            }
            else if(m_started)
            {
                AppendRateAndNb(false);
                // Replaces the link's elapsed time written by AppendRateAndNb with the time since
                // window creation.
                lblElapsedTime.Markup = "<span font='8' foreground=\"grey\">" + elapsedTime.ToString("hh\\:mm\\:ss") + " </span>" ;
            }

            // Continue appears while the script is suspended. It is hidden again by the Continue
            // click, by a restart, or on completion.
            if(m_runner.ScriptSync?.SuspendFlag ?? false)
            {
                buttonContinue.Visible = true;
            }

            //Return true to remain the timer active; return false will make it stop
            return true;
        }

        /// <summary>
        /// While the runner is busy, RetVal = true keeps the window open. Otherwise the console and
        /// timer are released before the window goes away.
        /// </summary>
        void ScriptWindow_DeleteEvent (object o, DeleteEventArgs args)
        {
            if (m_runner.IsBusy)
            {
                //Cancel the closing while the script is still running.
                args.RetVal = true;
            }
            else
            {
                CleanUp();
            }
        }


        /// <summary>
        /// Releases the console redirect and the timer before the base dispose.
        /// </summary>
        public override void Dispose()
        {
            CleanUp();
            base.Dispose();
        }

        /// <summary>
        /// Can run more than once, as Close followed by Dispose does. After it, console writes go
        /// to the original writer and no more ticks run.
        /// </summary>
        void CleanUp()
        {
            //Resume output to standard output.
            Console.SetOut(m_originalConsoleOut);

            GLib.Source.Remove(m_refreshTimerId);
            m_refreshTimerId = 0;
        }

        /// <summary>
        /// Builds the widget tree in code: a header, a statistics row, the scrolled output and a
        /// button row. It shows the children and then attaches the button handlers. Every widget
        /// field is null until this has run.
        /// </summary>
        protected virtual void Build()
        {
            Stetic.Gui.Initialize(this);

            this.Name = "PritaRel.Graphics.ScriptWindow";
            this.Title = Mono.Unix.Catalog.GetString("ScriptWindow");
            this.WindowPosition = WindowPosition.CenterOnParent;
            this.Modal = true;
            this.DefaultWidth = 640;
            this.DefaultHeight = 480;
            this.SkipTaskbarHint = true;

            vbox1 = new VBox { Name = "vbox1", Spacing = 6 };

            // Header: script file name and help button
            hbox2 = new HBox { Name = "hbox2", Spacing = 6 };
            labelFilename = CreateLabel("labelFilename", "Filename");
            labelFilename.Ellipsize = Pango.EllipsizeMode.Middle;
            AddToBox(hbox2, labelFilename, 0);
            buttonHelp = CreateButton("buttonHelp", "Help");
            AddToBox(hbox2, buttonHelp, 1, false, false, x_packType: PackType.End);
            AddToBox(vbox1, hbox2, 0, false, false);

            // Transfer statistics
            hbox3 = new HBox { Name = "hbox3", Homogeneous = true, Spacing = 6 };
            lblXfer1 = CreateLabel("lblXfer1", "Total Transfered (KBytes):");
            AddToBox(hbox3, lblXfer1, 0, false, false);
            lblTransfNb = CreateLabel("lblTransfNb", "0");
            AddToBox(hbox3, lblTransfNb, 1);
            lblXfer2 = CreateLabel("lblXfer2", "Transfer Rate (KBytes/s):");
            AddToBox(hbox3, lblXfer2, 2, false, false);
            lblTransfRate = CreateLabel("lblTransfRate", "0");
            AddToBox(hbox3, lblTransfRate, 3, false);
            lblTime = CreateLabel("lblTime", "Time (h:m:s):");
            AddToBox(hbox3, lblTime, 4, false, false);
            lblElapsedTime = CreateLabel("lblElapsedTime", "0");
            AddToBox(hbox3, lblElapsedTime, 5);
            AddToBox(vbox1, hbox3, 1, false, false);

            // Script output
            GtkScrolledWindow = new ScrolledWindow { Name = "GtkScrolledWindow", ShadowType = ShadowType.In };
            textviewOutput = new TextView
            {
                CanFocus = true,
                Name = "textviewOutput",
                Editable = false,
                CursorVisible = false
            };
            GtkScrolledWindow.Add(textviewOutput);
            AddToBox(vbox1, GtkScrolledWindow, 2);

            // Command buttons and status
            hbox1 = new HBox { Name = "hbox1", Spacing = 6 };
            buttonAbort = CreateButton("buttonAbort", "Request Abort");
            AddToBox(hbox1, buttonAbort, 0, false, false);
            buttonClose = CreateButton("buttonClose", "Close");
            AddToBox(hbox1, buttonClose, 1, false, false);
            buttonReRun = CreateButton("buttonReRun", "Re-Run");
            AddToBox(hbox1, buttonReRun, 2, false, false);
            buttonContinue = CreateButton("buttonContinue", "Continue");
            AddToBox(hbox1, buttonContinue, 3, false, false);
            buttonRTMessages = CreateButton("buttonRTMessages", "R.T. Messages");
            AddToBox(hbox1, buttonRTMessages, 4, false, false);
            buttonMonitoring = CreateButton("buttonMonitoring", "Monitoring");
            AddToBox(hbox1, buttonMonitoring, 5, false, false);
            chkExFullMessage = new CheckButton { CanFocus = true, Name = "chkExFullMessage" };
            chkExFullMessage.Label = Mono.Unix.Catalog.GetString("Full Message Error");
            chkExFullMessage.DrawIndicator = true;
            chkExFullMessage.UseUnderline = true;
            AddToBox(hbox1, chkExFullMessage, 6);
            labelStatus = new Label { Name = "labelStatus" };
            labelStatus.LabelProp = Mono.Unix.Catalog.GetString("Status");
            AddToBox(hbox1, labelStatus, 7, false, false, 5);
            AddToBox(vbox1, hbox1, 3, false, false);

            this.Add(vbox1);
            if (this.Child != null)
            {
                this.Child.ShowAll();
            }
            this.Show();

            buttonHelp.Clicked += buttonHelp_Clicked;
            buttonAbort.Clicked += buttonAbort_Clicked;
            buttonClose.Clicked += buttonClose_Clicked;
            buttonReRun.Clicked += buttonReRun_Clicked;
            buttonContinue.Clicked += buttonContinue_Clicked;
        }

        static Label CreateLabel(string x_name, string x_text)
        {
            var label = new Label { Name = x_name, Xalign = 0f };
            label.LabelProp = Mono.Unix.Catalog.GetString(x_text);
            return label;
        }

        static Button CreateButton(string x_name, string x_text)
        {
            var button = new Button { CanFocus = true, Name = x_name, UseUnderline = true };
            button.Label = Mono.Unix.Catalog.GetString(x_text);
            return button;
        }

        /// <summary>
        /// Adds the child, then sets its packing through the box's child record. Position is set
        /// after Add, so it reorders the child among those already present. Expand and fill default
        /// to true.
        /// </summary>
        static void AddToBox(Box x_box, Widget x_child, int x_position, bool x_expand = true, bool x_fill = true,
                             uint x_padding = 0, PackType x_packType = PackType.Start)
        {
            x_box.Add(x_child);
            var boxChild = (Box.BoxChild)x_box[x_child];
            boxChild.PackType = x_packType;
            boxChild.Position = x_position;
            boxChild.Expand = x_expand;
            boxChild.Fill = x_fill;
            boxChild.Padding = x_padding;
        }

        #endregion Methods

        #region Callbacks

        /// <summary>
        /// Asks the runner to cancel and disables Abort so it is not sent twice. The other buttons
        /// return only when the worker completes.
        /// </summary>
        protected void buttonAbort_Clicked (object sender, System.EventArgs e)
        {
            m_runner.Cancel();
            buttonAbort.Sensitive = false;
        }
        
        /// <summary>
        /// Close is shown only after a run has finished, so CleanUp runs here with the script idle.
        /// </summary>
        protected void buttonClose_Clicked (object sender, System.EventArgs e)
        {
            CleanUp();
            Destroy();
        }

        /// <summary>
        /// Resumes a suspended script and hides Continue until the script suspends again.
        /// </summary>
        protected void buttonContinue_Clicked (object sender, EventArgs e)
        {
            m_runner.ScriptSync.ResumeExecution();
            buttonContinue.Visible=false;
        }

        /// <summary>
        /// Re-Run is visible only after completion, so the busy check in RunScriptInBackground does
        /// not trip here.
        /// </summary>
        protected void buttonReRun_Clicked (object sender, EventArgs e)
        {
            RunScriptInBackground();
        }

        /// <summary>
        /// Runs on the GTK thread through RunOnMainThread from the completion handler.
        /// </summary>
        void RunWorkerCompleted()
        {
            buttonClose.Visible = true;
            buttonContinue.Visible = false;
            buttonAbort.Sensitive = false;
            buttonReRun.Visible = true;
        }

        /// <summary>
        /// Replaces the output with help for the scripting type that matches the link:
        /// USBBoardScripting for a USB link and EthBoardScripting for any other link. Later script
        /// output is appended after the help text.
        /// </summary>
        protected void buttonHelp_Clicked (object sender, EventArgs e)
        {
            textviewOutput.Buffer.Clear();
            if (this.Link is USBBoardLink)
                textviewOutput.Buffer.Text = UFE_ScriptSynchronization.BuildHelp(m_runner.AppScriptingObject, typeof(USBBoardScripting),false);
            else
                textviewOutput.Buffer.Text = UFE_ScriptSynchronization.BuildHelp(m_runner.AppScriptingObject, typeof(EthBoardScripting),false);
        }


        #endregion Callbacks
    }
}
