/*
 * Main loads and checks the settings, connects and initialises the terminal, routes its progress
 * and status callbacks to the console, feeds each input line to Run, then disconnects. Run either
 * sets the controller's inputs, calls one of its methods and returns LastError's message or
 * Result, or calls the terminal directly. Exit codes: 1 for a missing file or a null settings
 * table, 2 when connecting throws IngenicoException, 0 after quit or end of input.
 */
using System;
using System.Collections;
using System.IO;
using TellaVex;

namespace App.TerminalLink
{
    /// <summary>
    /// Console start in place of the user interface: loads the settings, connects the terminal,
    /// then runs one command a line from standard input until quit or the end of input.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string file = args.Length > 0 ? args[0] : "PanPad.ini";
            if (!File.Exists(file))
            {
                Console.Error.WriteLine("Settings file not found: " + file);
                return 1;
            }
            Hashtable settings = TerminalConnector.loadIniFile(file);
            if (settings == null)
            {
                Console.Error.WriteLine("Settings file has no value for the required key: " + file);
                return 1;
            }
            IngenicoBase terminal;
            try
            {
                // Only IngenicoException is caught here; any other exception from connecting
                // leaves Main.
                terminal = TerminalConnector.connectIngenico(settings);
            }
            catch (IngenicoException ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 2;
            }
            // initialize sets the revision, so it must run before getPanPadVersion is printed
            // below, which would otherwise show 0.
            terminal.initialize();
            // An upload of three packets prints "0/3 ...", then hide ends the line.
            terminal.statusBarCallbackShow = count => Console.Write("0/" + count + " ");
            terminal.statusBarCallbackUpdate = () => Console.Write(".");
            terminal.statusBarCallbackHide = () => Console.WriteLine();
            terminal.statusTextCallbackShow = Console.WriteLine;
            TerminalController controller = new TerminalController { Terminal = terminal };
            Console.WriteLine("Connected: " + terminal.getConnectionID() + ", revision " + terminal.getPanPadVersion());

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // Splitting into at most two parts keeps the spaces inside the rest, so "process
                // PAY 12 00" gives "process" and "PAY 12 00". An empty line gives the command "",
                // which Run reports as unknown.
                string[] words = line.Trim().Split(new[] { ' ' }, 2);
                try
                {
                    // Any exception a command throws is printed, and the loop goes on with the
                    // next line.
                    Console.WriteLine(Run(controller, words[0], words.Length > 1 ? words[1] : ""));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
            terminal.disconnect();
            return 0;
        }

        private static string Run(TerminalController controller, string command, string rest)
        {
            IngenicoBase terminal = controller.Terminal;
            // A second split serves the commands that take two arguments: "PAY 12 00" gives "PAY"
            // and "12 00".
            string[] parts = rest.Split(new[] { ' ' }, 2);
            controller.InputData = rest;
            // Clearing Result and LastError keeps the value returned at the end from belonging to
            // the previous command.
            controller.Result = null;
            controller.LastError = null;
            switch (command)
            {
                case "send": controller.Send(); break;
                case "receive": controller.Receive(); break;
                case "query": controller.Query(); break;
                case "print": controller.Print(); break;
                case "sendwithtimeout": controller.SendWithTimeout(); break;
                case "process":
                    controller.InputData = parts[0];
                    controller.Parameter = parts.Length > 1 ? parts[1] : "";
                    controller.Process();
                    break;
                // These cases bypass the controller and return the terminal's answer directly.
                case "pin": return terminal.ReadPinEntry(rest);
                case "signature": return terminal.ReadSignatureEntry(rest);
                case "manual": return terminal.ReadManualEntry(rest);
                case "line":
                    terminal.ShowLine(rest);
                    return "";
                case "upload":
                    // Only the file name is sent, and the second word is the key, or "" if none is
                    // given. A missing file throws, and Main prints the error.
                    terminal.SendFile(Path.GetFileName(parts[0]), File.ReadAllBytes(parts[0]), parts.Length > 1 ? parts[1] : "");
                    return "";
                case "ping": return terminal.Ping().ToString();
                default: return "Unknown command: " + command;
            }
            // LastError takes precedence over Result. A null Result prints as an empty line.
            return controller.LastError != null ? controller.LastError.Message : controller.Result;
        }
    }
}
