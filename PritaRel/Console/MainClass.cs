using System;
using PritaRel.Board;
using PritaRel.Scripting;
using PritaRel.Tools;

namespace PritaRel.ConsoleApp
{
    /// <summary>
    /// The command-line program: one interpreter command on the board of a USB device index,
    /// joined as PritaRel's MainWindow joins the board link, with no GUI loop.
    /// </summary>
    public static class MainClass
    {
        const string m_settingsFilename = "app-settings.json";
        const string m_settingsDefaultFilename = "app-settings-defaults.json";

        public static void Main(string[] args)
        {
            var l_settings = new Settings<App.AppSettings.Application>(m_settingsFilename, m_settingsDefaultFilename);
            var l_userInput = new UserInput((x_text, x_title, x_buttons) =>
            {
                Console.WriteLine(x_title + ": " + x_text);
                return UserInputResponse.OK;
            });
            // No GUI loop: each action runs in place.
            var l_mainThread = new MainThread(x_action => x_action());
            var l_appScripting = new App.AppScripting(null);

            if (args.Length == 1 && args[0] == "/?")
            {
                ConsoleInterpreter.Help(true, typeof(USBBoardScripting), l_appScripting);
                ConsoleInterpreter.Help(false, typeof(USBBoardScripting), l_appScripting);
                return;
            }

            USBBoardLink l_link = null;
            new ConsoleInterpreter().Run(args, x_dataTree => l_link = new USBBoardLink(x_dataTree, l_settings.BoardLibSettings,
                x_usb => new App.Protocol(x_usb, l_settings.BoardLibSettings, x_msg => l_userInput.Show(x_msg, "Error during Protocol communication (asynchronous cmd/ans)")),
                l_mainThread, l_userInput, () => l_settings.BoardLibSettings.BoardId.AutoBoardId), l_appScripting);
            l_link?.Dispose();
        }
    }
}
