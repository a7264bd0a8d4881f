using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using System.IO;

using Gtk;

namespace PritaRel.GuiTools {
	///<summary>
	///Collection of Gui helper methods
	///</summary>
	public static class GuiHelpers {
	#region "File Operations"
	#region "Variables"
		/// <summary>
		/// Thread ids already found not to be the Gui thread, so the stack walk in IsGuiThread runs
		/// once per thread.
		/// </summary>
		private static HashSet<int> m_nonMainThreadIds = new HashSet<int>();
		/// <summary>
		/// Zero means the Gui thread has not been identified yet; once set it is never cleared.
		/// </summary>
		private static int m_mainThreadId = 0;
	#endregion
	#region "Properties"
		///<summary>
		///Reference to the first visible Window
		///</summary>
		public static Window MainWindow =>
			Window.ListToplevels().FirstOrDefault(w => w.Visible);
		///<summary>
		///Reference to the current and active Window
		///</summary>
		public static Window ActiveWindow {
			get{
				Window[] l_wins = Window.ListToplevels();
				// The last focused toplevel wins; if none has focus, falls back to the first
				// visible window, or null.
				Window l_ret = l_wins.Where(w => w.HasToplevelFocus).LastOrDefault();
				return l_ret ?? l_wins.FirstOrDefault(w => w.Visible);
			}
		}
	#endregion
	#region "Methods"
		///<summary>
		///Pick a file to Read (System File Chooser)
		///</summary>
		///<param name="x_title">Window Title</param>
		///<param name="x_filter">File Filters (name, ext, name2, ext2, ...)</param>
		///<param name="x_filename">Default filename</param>
		///<param name="x_parent">Parent Window</param>
		///<param name="x_currentDirectory">Parent Directory</param>
		public static String PickFileToRead(String x_title, String[] x_filter=null, String x_filename=null, Window x_parent=null, String x_currentDirectory = null){
			String l_ret = null;
			using(FileChooserDialog l_fc = new FileChooserDialog(x_title, x_parent ?? ActiveWindow, FileChooserAction.Open, "Cancel", ResponseType.Cancel, "Open", ResponseType.Accept)){
				try {
					if (x_currentDirectory != null) {
						l_fc.SetCurrentFolder(x_currentDirectory);
					}
					if (x_filter!=null) {
						// Filters are read as name/pattern pairs, so an odd-length array throws on
						// the last index.
						for (int l_i = 0; l_i < x_filter.Length; l_i+=2) {
							FileFilter l_filter = new FileFilter();
							l_filter.Name = x_filter[l_i];
							l_filter.AddPattern(x_filter[l_i+1]);
							l_fc.AddFilter(l_filter);
						}
						// "All files" is only added when filters were given, and always comes
						// last.
						FileFilter l_filter2 = new FileFilter();
						l_filter2.Name = "All files";
						l_filter2.AddPattern("*.*");
						l_fc.AddFilter(l_filter2);
					}
					if (x_filename != null) {
						l_fc.SetFilename (x_filename);
					}
					if (l_fc.Run() == (int)ResponseType.Accept) {
						l_ret = l_fc.Filename;
					}
				} finally {
					l_fc.Destroy();
				}
			}
			return l_ret;
		}

		///<summary>
		///Pick a file to Write (System File Chooser)
		///</summary>
		///<param name="x_title">Window Title</param>
		///<param name="x_filter">File Filters (name, ext, name2, ext2, ...)</param>
		///<param name="x_filename">Default filename</param>
		///<param name="x_parent">Parent Window</param>
		///<param name="x_currentDirectory">Parent Directory</param>
		public static String PickFileToWrite(String x_title, String[] x_filter=null, String x_filename=null, Window x_parent=null, String x_currentDirectory = null){
			String l_ret = null;
			using(FileChooserDialog l_fc = new FileChooserDialog(x_title, x_parent ?? ActiveWindow, FileChooserAction.Save , "Cancel", ResponseType.Cancel, "Select", ResponseType.Accept)){
				try {
					if (x_currentDirectory != null) {
						l_fc.SetCurrentFolder(x_currentDirectory);
					}

					if (x_filter!=null) {
						for (int l_i = 0; l_i < x_filter.Length; l_i+=2) {
							FileFilter l_filter = new FileFilter();
							l_filter.Name = x_filter[l_i];
							l_filter.AddPattern(x_filter[l_i+1]);
							l_fc.AddFilter(l_filter);
						}

						FileFilter l_filter2 = new FileFilter();
						l_filter2.Name = "All files";
						l_filter2.AddPattern("*.*");
						l_fc.AddFilter(l_filter2);
					}
					if (x_filename != null) {
						l_fc.SetFilename (x_filename);
					}
					if (l_fc.Run() == (int)ResponseType.Accept) {
						l_ret = l_fc.Filename;

						//fix extension
						if(x_filter!=null && l_fc.Filter != null){
							for (int l_i = 0; l_i < x_filter.Length; l_i+=2) {
								if(x_filter[l_i]==l_fc.Filter.Name){
									// A pattern without a dot adds nothing and lets the search
									// continue with any later filter of the same name.
									int l_pointIndex = x_filter[l_i+1].LastIndexOf('.');
									if(l_pointIndex>=0){
										string l_ext = x_filter[l_i+1].Substring(l_pointIndex);
										// A name that already has any extension is left unchanged,
										// even if it differs from the filter's.
										if(!string.IsNullOrWhiteSpace(l_ext) && !Path.HasExtension(l_ret))
											l_ret += l_ext;
										break;
									}
								}
							}
						}
					}
				} finally {
					l_fc.Destroy();
				}
			}
			return l_ret;
		}

		///<summary>
		///Pick a directory (System Directory Picker)
		///</summary>
		///<param name="x_title">Window Title</param>
		///<param name="x_parent">Parent Window</param>
		///<param name="x_currentDirectory">Current Directory</param>
		public static String PickDirectory(String x_title, Window x_parent=null, String x_currentDirectory=null){
			String l_ret = null;
			// With a null title the dialog shows this fixed text.
			using(FileChooserDialog l_fc = new FileChooserDialog(x_title ?? "Pick a config file to open", x_parent ?? GuiHelpers.ActiveWindow, FileChooserAction.SelectFolder , "Cancel", ResponseType.Cancel, "Select", ResponseType.Accept)){
				try {
					if (x_currentDirectory != null) 
						l_fc.SetCurrentFolder(x_currentDirectory);
					
					if (l_fc.Run() == (int)ResponseType.Accept) 
						l_ret = l_fc.Filename;
				} finally {
					l_fc.Destroy();
				}
			}
			return l_ret;
		}

		///<summary>
		///Returns file name markup for file changed status (true: set markup to the file name, false: revert it 
		///to the original file name )
		///</summary>
		///<param name="filename">File name</param>
		///<param name="x_changed">Flag if file changed</param>
		public static string SetFileNameMarkup(string filename, bool x_changed = false) =>
			x_changed ? $"<span foreground=\"blue\"><b>{filename}</b></span>" : filename;

	#endregion
	#endregion
	#region "Threading"
	#region "Properties"
		///<summary>
		///Flag marker if the thread is Main Gui Thread
		///</summary>
		public static bool IsGuiThread {
			get {
				Thread l_thisThread = Thread.CurrentThread;
				// Once the Gui thread is known, every other thread is answered by id alone.
				if (m_mainThreadId != 0) {   // a faster check if we can identify the main thread 
					return m_mainThreadId == l_thisThread.ManagedThreadId;
				} else if (IsKnownNonMainThread (l_thisThread.ManagedThreadId)) {   // a faster check if we know it is not the main thread
					return false; 
				} else {   // run a slower check with the stack trace to see if this thread leads to Main()
					bool l_isMainThread = false;
					// Background, pool and dead threads are never treated as the Gui thread and
					// skip the stack walk.
					if (!l_thisThread.IsBackground && !l_thisThread.IsThreadPoolThread && l_thisThread.IsAlive)
					{
						StackTrace l_stackTrace = new StackTrace();
						MethodInfo l_entryMethod = Assembly.GetEntryAssembly().EntryPoint;

						// A thread counts as the Gui thread only if the entry assembly's Main is
						// on its current stack.
						l_isMainThread = l_stackTrace.GetFrames().Any(l_frame => l_frame.GetMethod() == l_entryMethod);
					}

					if (l_isMainThread) {
						m_mainThreadId = l_thisThread.ManagedThreadId;
					} else {
						lock (m_nonMainThreadIds) {
							m_nonMainThreadIds.Add (l_thisThread.ManagedThreadId);
						}
					}

					return l_isMainThread;
				}
			}
		}

		private static bool IsKnownNonMainThread(int x_threadId) {
			lock (m_nonMainThreadIds) {
				return m_nonMainThreadIds.Contains (x_threadId);
			}
		}
	#endregion
	#region "Methods"
		/// <summary>
		/// Runs the action directly on the Gui thread; otherwise queues it there and, unless
		/// allowAsync, blocks until it finishes and rethrows any failure as GuiThreadException.
		/// </summary>
		public static void RunOnGuiThread(System.Action x_action, bool allowAsync = false) {
			if (IsGuiThread) {
				x_action();
			} else {
				Exception l_ex = null;
				// With allowAsync no event is created, the caller returns at once and any
				// exception from the action is dropped.
				var l_resetEv = allowAsync ? null : new ManualResetEvent(false);

				Application.Invoke((a,c)=>{
					try {
						x_action();
					} catch (Exception e) {
						l_ex = e;
					} finally {
						// Set in finally so the waiting thread is released even when the action
						// throws.
						l_resetEv?.Set();
					}
				});
				if(!allowAsync){
					l_resetEv.WaitOne();
					if (l_ex != null) throw new GuiThreadException(l_ex);
				}
			}
		}

		/// <summary>
		/// Same as RunOnGuiThread but always waits and returns the function's result; default(T) is
		/// never returned on failure since the exception is rethrown.
		/// </summary>
		public static T RunOnGuiThread<T>(Func<T> x_func) {
			if (IsGuiThread) {
				return x_func();
			} else {
				Exception l_ex = null;
				T l_ret = default(T);
				var l_resetEv = new ManualResetEvent(false);

				Application.Invoke((a,c)=>{
					try {
						l_ret = x_func();
					} catch (Exception e) {
						l_ex = e;
					} finally {
						l_resetEv.Set();
					}
				});
				l_resetEv.WaitOne();
				if (l_ex != null) throw new GuiThreadException(l_ex);
				return l_ret;
			}
		}
	#endregion
	#endregion
	}
}
