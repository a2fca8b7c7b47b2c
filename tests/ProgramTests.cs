/*
 * Runs PanPad.exe under mono as a child process, with one settings file path as its only argument
 * and commands fed on standard input. Run returns standard output and standard error joined
 * together, along with the exit code. The first test points the program at a Rig terminal and
 * queues customer answers beforehand. The second checks the exit codes on failure: 1 for a missing
 * file or a file lacking its key, and 2 for a terminal that cannot be reached. Each failure must
 * print exactly one line.
 */
using System;
using System.Diagnostics;
using System.IO;
using App.TerminalLink;
using Xunit;

namespace PanPad.Tests
{
    /// <summary>The start: mono PanPad.exe with a settings file and commands on standard input.</summary>
    public class ProgramTests
    {
        private static string Run(string settings, string input, out int exit)
        {
            // Both paths are quoted so that a space in either stays inside one argument;
            // PanPad.exe must sit in the test assembly's base directory.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PanPad.exe") + "\" \"" + settings + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process program = Process.Start(start))
            {
                program.StandardInput.Write(input);
                // Closing the input gives the program end-of-stream after the last command; with
                // empty input it sees end-of-stream at once.
                program.StandardInput.Close();
                // The two streams are joined so that each assertion can find a message whichever
                // stream carries it.
                string output = program.StandardOutput.ReadToEnd() + program.StandardError.ReadToEnd();
                program.WaitForExit();
                exit = program.ExitCode;
                return output;
            }
        }

        [Fact]
        public void TypedCommandsReachTheTerminal()
        {
            using (Rig rig = new Rig())
            {
                // Customer lines are taken in order, one per request; the first answers the
                // receive command and the second answers the process command.
                rig.Customer.Type("12.50");
                rig.Customer.Type("ANSWER-42");
                int exit;
                // Each command sits on its own line and quit ends the session, which lets exit
                // code 0 be checked.
                string output = Run(rig.Settings("mux", 5), "receive " + StringTable.Get(3306) + "\nprocess CMD PARAM\nquery\nping\nquit\n", out exit);
                Assert.Equal(0, exit);
                Assert.Contains("12.50", output);
                Assert.Contains("ANSWER-42", output);
                Assert.Contains(Rig.Serial, output);
                Assert.Contains("True", output);
                // rig.Shown is the terminal's own screen, so this proves that the command and its
                // parameter reached the terminal, not just the program's output.
                Assert.Contains(StringTable.Get(10155) + "CMD" + StringTable.Get(10198) + "PARAM", rig.Shown);
            }
        }

        [Fact]
        public void StopsOnBadSettingsOrNoTerminal()
        {
            using (Rig rig = new Rig())
            {
                string noKey = rig.Settings("mux", 5);
                // The file is overwritten with only the port entry, dropping the required key;
                // SettingsTests shows that such a file loads as null.
                File.WriteAllLines(noKey, new[] { Rig.Line(1181, rig.MuxPort) });
                string unreachable = rig.Settings("mux", 5);
                // The settings file was written while the terminal listened, so it names a real
                // port that now no longer answers.
                rig.Terminal.Stop();
                int exit;
                // Trim drops the final newline, so a single message gives exactly one element
                // after the split.
                Assert.Single(Run(Path.Combine(rig.Folder, "none.ini"), "", out exit).Trim().Split('\n'));
                Assert.Equal(1, exit);
                Assert.Single(Run(noKey, "", out exit).Trim().Split('\n'));
                Assert.Equal(1, exit);
                Assert.Single(Run(unreachable, "", out exit).Trim().Split('\n'));
                Assert.Equal(2, exit);
            }
        }
    }
}
