/*
 * Program entry point: it initialises GTK, shows a splash window and runs the main loop. A 100 ms
 * timer then creates the main window and hides the splash. Any exception escaping is written to a
 * crash log in the working directory.
 */
using Gtk;
using System;
using System.IO;
using PritaRel.Graphics;
using PritaRel.Tools;

namespace BabyMindFrontEnd.App
{
    class MainClass
    {

        public static void Main(string[] args)
        {
            try
            {
                Application.Init();

                // Start splash window here
                StartWindow l_startWindow = new StartWindow();
                l_startWindow.Show();
                // time out
                GLib.Timeout.Add(100, new GLib.TimeoutHandler(() =>
                {
                    MainWindow app = new MainWindow();
                    app.Show();
                    l_startWindow.Hide();
                    l_startWindow = null;
                    // Returning false removes the timer, so the main window is created only once.
                    return false;
                }));
                Application.Run();
            }
            catch (Exception ex)
            {
                // The file name comes from the current date and time; spaces and any characters
                // the platform rejects in file names become underscores.
                string l_filename = "Crash_" + System.DateTime.Now.ToString().Replace(' ', '_') + ".log";
                foreach (char l_invalid in Path.GetInvalidFileNameChars())
                    l_filename = l_filename.Replace(l_invalid, '_');
                File.WriteAllText(l_filename, Utils.ExceptionToString(ex));
            }
        }
    }
}
