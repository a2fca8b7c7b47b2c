using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Resources;
using System.Threading;
using App.TerminalLink;
using App.TerminalLink.StandIn;
using TellaVex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PanPad.Tests
{
    /// <summary>The customer at the stand-in terminal: each typed line answers one request.</summary>
    internal sealed class Customer : TextReader
    {
        private readonly BlockingCollection<string> lines = new BlockingCollection<string>();

        public void Type(string line)
        {
            lines.Add(line);
        }

        public override string ReadLine()
        {
            string line;
            return lines.TryTake(out line, Timeout.Infinite) ? line : null;
        }

        protected override void Dispose(bool disposing)
        {
            lines.CompleteAdding();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// A stand-in terminal in this process with its multiplexer and serial ports, the socat
    /// bridge for the serial line, and settings files that point the program at them.
    /// </summary>
    internal sealed class Rig : IDisposable
    {
        public const string Token = "TOKEN-1";
        public const string Serial = "SN-1";
        public static readonly string Texts = "PanPadTexts";
        public readonly Customer Customer = new Customer();
        public readonly StandInTerminal Terminal;
        public readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        public readonly int MuxPort;
        public IngenicoBase Device;
        private readonly StringWriter screen = new StringWriter();
        private readonly int rawPort;
        private Process socat;

        /// <summary>Every settings file names this resource file, which overrides one text.</summary>
        static Rig()
        {
            using (ResourceWriter writer = new ResourceWriter(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Texts + ".resources")))
                writer.AddResource(CCStrings.DEVICE_INIT, StringTable.Get(5994) + StringTable.Get(2112));
        }

        public Rig(string revision = "3")
        {
            Terminal = new StandInTerminal(Token, Serial, "AK-1", revision, Folder, Customer, screen);
            MuxPort = Terminal.ListenMux(0);
            rawPort = Terminal.ListenRaw(0);
        }

        public string Shown
        {
            get { lock (screen) return screen.ToString(); }
        }

        public static string Line(int prefix, object value)
        {
            return StringTable.Get(prefix) + StringTable.Get(807) + value;
        }

        /// <summary>A settings file for the serial line or the multiplexer, answers due in seconds.</summary>
        public string Settings(string link, int seconds, params string[] more)
        {
            string[] lines = { Line(798, StringTable.Get(810) + "KEY"), Line(1120, Texts), Line(1766, seconds) };
            if (link == "serial")
                lines = lines.Concat(new[] { Line(1456, Bridge()) }).ToArray();
            else
                lines = lines.Concat(new[] { Line(1141, "127.0.0.1"), Line(1181, MuxPort), Line(1201, Token), Line(1345, 2), Line(1393, 5) }).ToArray();
            string file = Path.Combine(Folder, Guid.NewGuid() + ".ini");
            File.WriteAllLines(file, lines.Concat(more));
            return file;
        }

        /// <summary>Connects as the program does and reads the terminal's status.</summary>
        public IngenicoBase Connect(string link, int seconds = 5, params string[] more)
        {
            Device = TerminalConnector.connectIngenico(TerminalConnector.loadIniFile(Settings(link, seconds, more)));
            Device.statusTextCallbackShow = text => { lock (screen) screen.WriteLine(text); };
            Device.initialize();
            return Device;
        }

        /// <summary>A pseudo-terminal named like a port (the name holds a 3), bridged to the raw port.</summary>
        private string Bridge()
        {
            string pty = Path.Combine(Folder, "ttyPanPad3");
            socat = Process.Start(new ProcessStartInfo("socat", "pty,link=" + pty + ",raw,echo=0 tcp:127.0.0.1:" + rawPort) { UseShellExecute = false });
            for (int i = 0; i < 50 && !File.Exists(pty); i++)
                Thread.Sleep(100);
            return pty;
        }

        public void Dispose()
        {
            Customer.Dispose();
            if (Device != null)
                Device.disconnect();
            Terminal.Stop();
            if (socat != null && !socat.HasExited)
                socat.Kill();
        }
    }
}
