/*
 * Starts the GTK application with a start window, swaps it for the main window once the main loop
 * is running, and keeps the loop going until the application quits. Any exception that reaches the
 * catch is written to a crash log file, along with its whole chain of inner exceptions.
 */
using PritaRel.Config;
using System;
using PritaRel.Graphics;
using PritaRel.Tools;
using System.IO;
using System.Text;

namespace PritaRel.App
{
	class MainClass
	{
		public static void Main (string[] args)
		{
            try
            {
                Gtk.Application.Init();
                var l_startWindow = new PritaRel.Graphics.StartWindow();                
                l_startWindow.Show();
                // Returning false makes this a one-shot timer. The start window stays visible for
                // at least 100 ms before the main window replaces it.
                GLib.Timeout.Add(100, () =>
                {
                    var l_window = new MainWindow();
                    l_window.Show();
                    l_startWindow.Hide();
                    l_startWindow = null;
                    return false;
                });
                Gtk.Application.Run();
            }
            catch (Exception l_exception)
            {
                StringBuilder l_crashMessage = new StringBuilder();

                Exception l_currentException = l_exception;
                // Walks the InnerException chain until it is null. Only the first exception gets
                // the opening header, and each one adds its message and stack trace.
                do
                {
                    if (l_crashMessage.Length == 0)
                    {
                        l_crashMessage.Append("An exception has occurred: ");
                    }
                    else
                    {
                        l_crashMessage.Append("\nInner exception: ");
                    }

                    l_crashMessage.Append(l_currentException.Message);
                    l_crashMessage.Append("\n");
                    l_crashMessage.Append(l_currentException.StackTrace);
                    l_currentException = l_currentException.InnerException;
                }
                while (l_currentException != null);

                // The file goes to the working directory and is named from the local time in a fixed
                // format (year-month-day_hour-minute-second), which holds no character invalid in file names.
                File.WriteAllText("Crash_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".log", l_crashMessage.ToString());
            }
        }
	}
}
