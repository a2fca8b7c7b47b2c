/*
 * Runs each terminal job over both links: the serial line, bridged to a pseudo-terminal, and the
 * multiplexer. Rig.Connect yields an IngenicoBase that is already initialized, and Controller
 * wraps it in a TerminalController for one job through InputData and, where needed, Parameter.
 * Customer lines are typed into a blocking queue, and the terminal takes one per request. That is
 * why a line can be typed before or after connecting: connecting takes none. Results are checked
 * on the controller or device and on rig.Shown, the terminal's screen. Tests that disconnect the
 * device themselves, or whose terminal goes away, clear rig.Device so that Rig.Dispose does not
 * disconnect it again.
 */
using System;
using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using App.TerminalLink;
using TellaVex;
using Xunit;

namespace PanPad.Tests
{
    /// <summary>Each job through the serial PIN pad and through the multiplexer.</summary>
    public class TerminalTests
    {
        private static TerminalController Controller(IngenicoBase device, string input)
        {
            return new TerminalController { Terminal = device, InputData = input };
        }

        [Theory, InlineData("serial"), InlineData("mux")]
        public void ConnectsAndShowsTheStartPrompt(string link)
        {
            using (Rig rig = new Rig())
            {
                IngenicoBase device = rig.Connect(link);
                Assert.True(device.IsConnected());
                // Exactly one of COM and TMUX is set, and it tells which link the connection used.
                Assert.Equal(link == "serial", device.COM);
                Assert.Equal(link == "mux", device.TMUX);
                // The initial text is looked up through device.s, so it carries the override from
                // the resource file that Rig writes.
                Assert.Contains(device.s.Lookup(CCStrings.DEVICE_INIT), rig.Shown);
                device.DisplayPrompt(StringTable.Get(2120));
                Assert.Contains(StringTable.Get(9261) + StringTable.Get(2120), rig.Shown);
            }
        }

        /// <summary>An answer time of 0 seconds leaves the serial port's default timeout.</summary>
        [Theory, InlineData("serial", 5), InlineData("mux", 5), InlineData("serial", 0)]
        public void AmountComesBack(string link, int seconds)
        {
            using (Rig rig = new Rig())
            {
                rig.Customer.Type("12.50");
                // InputData holds the prompt text for the amount request.
                TerminalController amount = Controller(rig.Connect(link, seconds), StringTable.Get(3306));
                amount.Receive();
                // StartsWith allows the result to carry more after the typed answer.
                Assert.StartsWith("12.50", amount.Result);
                Assert.Contains(StringTable.Get(9442) + StringTable.Get(3306), rig.Shown);
            }
        }

        [Theory]
        [InlineData("serial", "pin"), InlineData("serial", "signature"), InlineData("serial", "manual")]
        [InlineData("mux", "pin"), InlineData("mux", "signature"), InlineData("mux", "manual")]
        public void EntryComesBack(string link, string entry)
        {
            using (Rig rig = new Rig())
            {
                IngenicoBase device = rig.Connect(link);
                rig.Customer.Type("ENTRY-1");
                // The entry parameter picks one of the three reads, each called with null.
                string answer = entry == "pin" ? device.ReadPinEntry(null) : entry == "signature" ? device.ReadSignatureEntry(null) : device.ReadManualEntry(null);
                Assert.StartsWith("ENTRY-1", answer);
                Assert.Contains(device.s.Lookup(entry == "pin" ? CCStrings.DEVICE_PIN_ENTRY : entry == "signature" ? CCStrings.DEVICE_SIGNATURE_ENTRY : CCStrings.DEVICE_MANUAL_ENTRY), rig.Shown);
            }
        }

        [Theory, InlineData("serial"), InlineData("mux")]
        public void PrintsALongTicket(string link)
        {
            using (Rig rig = new Rig())
            {
                // Joining 40 nulls gives 39 spaces, and each becomes "Line of the ticket. ", so
                // the ticket is 39 copies, 780 characters.
                string ticket = string.Join(" ", new string[40]).Replace(" ", "Line of the ticket. ");
                TerminalController print = Controller(rig.Connect(link), ticket);
                print.Print();
                Assert.Contains(StringTable.Get(9925), print.Result);
                // The ticket followed by a newline must appear in one piece on the screen.
                Assert.Contains("ticket: " + ticket + Environment.NewLine, rig.Shown);
            }
        }

        [Theory, InlineData("serial"), InlineData("mux")]
        public void CommandGetsTheCustomersAnswer(string link)
        {
            using (Rig rig = new Rig())
            {
                rig.Customer.Type("ANSWER-42");
                TerminalController command = Controller(rig.Connect(link), "CMD");
                command.Parameter = "PARAM";
                command.Process();
                // A null LastError means the job ended without error.
                Assert.Null(command.LastError);
                Assert.Contains("ANSWER-42", command.Result);
                Assert.Contains(StringTable.Get(10155) + "CMD" + StringTable.Get(10198) + "PARAM", rig.Shown);
            }
        }

        [Theory, InlineData("serial"), InlineData("mux")]
        public void StatusAndPing(string link)
        {
            using (Rig rig = new Rig())
            {
                TerminalController query = Controller(rig.Connect(link), "");
                query.Query();
                // The device's serial must appear as the text of the element named by this table
                // text.
                Assert.Contains("<" + StringTable.Get(6923) + ">" + Rig.Serial + "<", query.Result);
                // Version 3 matches the default revision "3" passed to Rig.
                Assert.Equal(3, rig.Device.getPanPadVersion());
                Assert.True(rig.Device.Ping());
            }
        }

        [Theory, InlineData("serial"), InlineData("mux")]
        public void CancelReachesTheTerminal(string link)
        {
            using (Rig rig = new Rig())
            {
                IngenicoBase device = rig.Connect(link);
                // Splitting on the text gives one more piece than it has occurrences, so cancel
                // must add exactly one.
                int before = rig.Shown.Split(new[] { StringTable.Get(8136) }, StringSplitOptions.None).Length;
                device.cancel();
                Assert.Equal(before + 1, rig.Shown.Split(new[] { StringTable.Get(8136) }, StringSplitOptions.None).Length);
            }
        }

        [Theory, InlineData("serial"), InlineData("mux")]
        public void UploadWaitsOutTheReboot(string link)
        {
            using (Rig rig = new Rig())
            {
                IngenicoBase device = rig.Connect(link);
                int packets = 0, updates = 0;
                device.statusBarCallbackShow = count => packets = count;
                // Show receives the packet count once and Update runs once per packet, so equal
                // counts mean every packet was reported.
                device.statusBarCallbackUpdate = () => updates++;
                byte[] image = new byte[2000];
                // Seed 7 makes the 2000-byte image the same on every run.
                new Random(7).NextBytes(image);
                device.SendFile("image.bin", image, "KEY");
                // The terminal stores the received file in rig.Folder, so this compares every
                // byte.
                Assert.Equal(image, File.ReadAllBytes(Path.Combine(rig.Folder, "image.bin")));
                Assert.True(packets > 1);
                Assert.Equal(packets, updates);
                Assert.Contains(device.s.Lookup(CCStrings.APP_REBOOT), rig.Shown);
                // A successful Ping after SendFile returns shows the device is talking to the
                // terminal again after the reboot.
                Assert.True(device.Ping());
            }
        }

        [Fact]
        public void UploadToATerminalThatDoesNotComeBackFails()
        {
            using (Rig rig = new Rig())
            {
                IngenicoBase device = rig.Connect("mux");
                // Once the screen shows "stored: " the upload has landed, so stopping the terminal
                // then leaves the reboot wait with nothing to reach.
                new System.Threading.Thread(() =>
                {
                    while (!rig.Shown.Contains("stored: "))
                        System.Threading.Thread.Sleep(10);
                    rig.Terminal.Stop();
                }) { IsBackground = true }.Start();
                rig.Device = null;
                // The lost terminal is expected to surface as a SocketException rather than an
                // IngenicoException.
                Assert.Throws<SocketException>(() => device.SendFile("image.bin", new byte[10], "KEY"));
            }
        }

        /// <summary>Each upload may have as many packets refused as the settings allow.</summary>
        [Fact]
        public void EveryUploadGetsTheRetriesAllowed()
        {
            using (Rig rig = new Rig())
            {
                // The extra settings line sets the allowance that RefusePackets = 1 uses up on
                // each upload.
                IngenicoBase device = rig.Connect("serial", 5, Rig.Line(1734, 1));
                for (int upload = 0; upload < 2; upload++)
                {
                    // One packet is refused on each pass, so the second upload succeeds only if
                    // its allowance is fresh.
                    rig.Terminal.RefusePackets = 1;
                    device.SendFile("image.bin", new byte[10], "KEY");
                }
                Assert.Equal(new byte[10], File.ReadAllBytes(Path.Combine(rig.Folder, "image.bin")));
            }
        }

        [Theory, InlineData("serial"), InlineData("mux")]
        public void DisconnectReleasesTheTerminal(string link)
        {
            using (Rig rig = new Rig())
            {
                IngenicoBase device = rig.Connect(link);
                rig.Device = null;
                device.disconnect();
                Assert.False(device.IsConnected());
                Assert.Contains(device.s.Lookup(CCStrings.DEVICE_NO_CONNECTION), rig.Shown);
            }
        }

        [Fact]
        public void DisconnectClosesThePortWhenTheTerminalDoesNotAnswer()
        {
            using (Rig rig = new Rig())
            {
                IngenicoBase device = rig.Connect("serial");
                // An amount request that the customer leaves open keeps the terminal from answering.
                device.SendWithTimeout(StringTable.Get(9442), 1);
                rig.Device = null;
                device.disconnect();
                // The private fields comm and port are reached by reflection, so renaming either
                // in PinPadDevice or SerialPortWrapper breaks this test.
                object comm = typeof(PinPadDevice).GetField("comm", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(device);
                object port = typeof(SerialPortWrapper).GetField("port", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(comm);
                Assert.False(((CCSerialPortInterface)port).IsOpen);
            }
        }

        [Fact]
        public void WritesTheDebugLog()
        {
            // The log path is relative, so it lands in the current directory; deleting it first
            // means the check reads only this run's output.
            string log = "tellavex_" + Environment.MachineName + ".log";
            File.Delete(log);
            using (Rig rig = new Rig())
                rig.Connect("mux", 5, StringTable.Get(931));
            Assert.Contains(StringTable.Get(285), File.ReadAllText(log));
        }

        [Fact]
        public void NeitherTerminalReachableOrAWrongTokenThrows()
        {
            using (Rig rig = new Rig())
            {
                // The added serial entry names a pseudo-terminal that was never created, and
                // stopping the terminal closes the multiplexer too.
                string unreachable = rig.Settings("mux", 5, Rig.Line(1456, Path.Combine(rig.Folder, "ttyNone3")));
                rig.Terminal.Stop();
                Assert.Throws<IngenicoException>(() => TerminalConnector.connectIngenico(TerminalConnector.loadIniFile(unreachable)));
                // An empty settings table is enough for TryOpen to report that the path cannot be
                // opened.
                Assert.False(new SerialPortWrapper(new Hashtable()).TryOpen(Path.Combine(rig.Folder, "ttyNone3")));
            }
            using (Rig rig = new Rig())
            {
                string wrong = rig.Settings("mux", 5);
                // Only the token is swapped, so the port stays reachable and the token alone
                // causes the failure.
                File.WriteAllText(wrong, File.ReadAllText(wrong).Replace(Rig.Token, "OTHER"));
                Assert.Throws<IngenicoException>(() => TerminalConnector.connectIngenico(TerminalConnector.loadIniFile(wrong)));
            }
        }

        [Theory, InlineData("serial"), InlineData("mux")]
        public void AnotherDeviceAnsweringBricksTheTerminal(string link)
        {
            using (Rig rig = new Rig())
            {
                IngenicoBase device = rig.Connect(link);
                // The device now expects a serial other than the terminal's "SN-1", so Ping fails
                // and the device shows the disabled text.
                device.hsn = "SN-2";
                Assert.False(device.Ping());
                Assert.False(device.IsConnected());
                Assert.Contains(device.s.Lookup(CCStrings.DEVICE_DISABLED), rig.Shown);
            }
        }

        [Fact]
        public void ControllerOnATerminalNotConnectedSetsLastError()
        {
            using (Rig rig = new Rig())
            {
                // Unlike Rig.Connect, this skips initialize, so the device is never connected and
                // rig.Device stays null.
                TerminalController command = Controller(TerminalConnector.connectIngenico(TerminalConnector.loadIniFile(rig.Settings("mux", 5))), "CMD");
                command.Send();
                command.Process();
                Assert.Null(command.Result);
                Assert.Equal(StringTable.Get(8991), command.LastError.Message);
                // Both the message and the code come from tables, compared without decoding
                // either.
                Assert.Equal(Constants.GetInt(844), command.LastError.getErrorCode());
            }
        }

        [Theory, InlineData("serial"), InlineData("mux")]
        public void TerminalThatDoesNotAnswer(string link)
        {
            using (Rig rig = new Rig())
            {
                // An answer time of 1 second with no customer line queued makes the command wait
                // out its timeout.
                IngenicoBase device = rig.Connect(link, 1);
                TerminalController command = Controller(device, "CMD");
                command.Process();
                Assert.IsType<TellaVexException>(command.LastError);
                Assert.Null(command.Result);
                // The serial link gives the timeout text, or null when Mono's own read timeout
                // ends the wait first; the multiplexer's link gives "".
                Assert.Contains(device.ReadPinEntry(null), link == "serial" ? new[] { StringTable.Get(9621), null } : new[] { "" });
            }
        }

        [Theory]
        [InlineData("serial", "1"), InlineData("serial", "3"), InlineData("mux", "1"), InlineData("mux", "3")]
        public void AmountPromptCarriesTheTimeoutOrTheDisplaySuffix(string link, string revision)
        {
            // The revision passed to Rig is the one the terminal reports.
            using (Rig rig = new Rig(revision))
            {
                rig.Customer.Type("1.00");
                rig.Connect(link).ReadDisplayInput(StringTable.Get(3306), 30);
                string frame = StringTable.Get(9442) + StringTable.Get(3306) + StringTable.Get(1913);
                // Revision "3" gets a fixed suffix text, while revision "1" gets a text with the
                // 30-second timeout and a closing text.
                Assert.Contains(frame + (revision == "3" ? StringTable.Get(9477) : StringTable.Get(9534) + "30" + StringTable.Get(1913)) + Environment.NewLine, rig.Shown);
            }
        }
    }
}
