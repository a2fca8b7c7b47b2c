// Stand-in: the card terminal and its token multiplexer, for running PanPad without the hardware.
using System;
using System.Collections.Generic;
using System.Threading;

namespace App.TerminalLink.StandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            Dictionary<string, string> options = new Dictionary<string, string> { { "--files", "." } };
            for (int i = 0; i + 1 < args.Length; i += 2)
                options[args[i]] = args[i + 1];
            foreach (string required in new[] { "--token", "--serial", "--key", "--revision" })
            {
                if (!options.ContainsKey(required))
                {
                    Console.Error.WriteLine("usage: mono Terminal.exe --token T --serial S --key K --revision R [--mux PORT] [--raw PORT] [--files DIR]");
                    return 1;
                }
            }
            StandInTerminal terminal = new StandInTerminal(options["--token"], options["--serial"], options["--key"], options["--revision"], options["--files"], Console.In, Console.Out);
            if (options.ContainsKey("--mux"))
                Console.WriteLine("multiplexer on port " + terminal.ListenMux(int.Parse(options["--mux"])));
            if (options.ContainsKey("--raw"))
                Console.WriteLine("serial line on port " + terminal.ListenRaw(int.Parse(options["--raw"])));
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
