using System.Collections.Generic;

namespace App.TerminalLink
{
    /// <summary>
    /// The numbers the code reads by id, chosen from how each caller uses them: a bool that
    /// means failure is 0 and success 1, array indices start at 0, sizes and timeouts are in
    /// milliseconds (settings in seconds are multiplied by 1000).
    /// </summary>
    internal static class Constants
    {
        private static readonly Dictionary<int, int> values = new Dictionary<int, int>
        {
            // CCSerialPortInterface: 115200 baud, Parity.None, 8 data bits, StopBits.One, buffers,
            // the timeout threshold and defaults, buffer offsets, SeekOrigin.Begin,
            // RegexOptions.None, the smallest timeout allowed and the read buffer size.
            { 4, 115200 }, { 8, 0 }, { 12, 8 }, { 16, 1 }, { 20, 4096 }, { 24, 4096 },
            { 28, 0 }, { 32, 5000 }, { 36, 5000 }, { 40, 0 }, { 44, 0 }, { 48, 0 }, { 52, 0 },
            { 56, 0 }, { 60, 0 }, { 64, 0 }, { 68, 0 }, { 72, 0 }, { 1912, 1024 },

            // TerminalConnector.loadIniFile: shortest line read, the offset after the separator
            // (its placeholder's length; the second key of the shared prefix takes another
            // offset), reader end, and the log entry's parts.
            { 136, 3 }, { 140, 5 }, { 144, 5 }, { 148, 5 }, { 152, 5 }, { 156, 5 }, { 160, 5 },
            { 164, 5 }, { 168, 5 }, { 172, 5 }, { 176, 5 }, { 180, 5 }, { 184, 5 }, { 188, 5 },
            { 192, 5 }, { 196, 5 }, { 200, 5 }, { 204, 5 }, { 208, 5 }, { 212, 5 }, { 216, 5 },
            { 220, 5 }, { 224, 5 }, { 228, 6 }, { 232, 5 }, { 236, 5 }, { 240, 5 }, { 244, 5 },
            { 248, 5 }, { 252, 5 }, { 256, 5 }, { 260, -1 },
            { 264, 4 }, { 268, 0 }, { 272, 1 }, { 276, 2 }, { 280, 3 },

            // SerialPortWrapper: open failed / succeeded, wait for the reply (not for a block
            // sent without the frame end), default timeout.
            { 284, 0 }, { 288, 1 }, { 292, 1 }, { 296, 1 }, { 300, 0 }, { 304, 5000 },

            // CCStrings: resource set lookup flags, shortest usable override and default (the
            // app-connected default is empty), substring start, the fill guard and the display
            // maximum.
            { 336, 1 }, { 340, 1 }, { 344, 1 }, { 348, 0 }, { 352, 0 }, { 356, 0 }, { 360, 64 },

            // TerminalController: error code when not connected, default timeout.
            { 844, 1 }, { 848, 5000 },

            // PinPadDevice: port list loop, connect results, disconnect, reboot waits and the
            // attempt limit that ends the reboot loop, amount timeout threshold.
            { 852, 0 }, { 856, 1 }, { 860, 0 }, { 864, 0 }, { 868, 0 }, { 872, 0 }, { 876, 1 },
            { 880, 0 }, { 884, 1000 }, { 888, 0 }, { 892, 1 }, { 896, 0 }, { 900, 1000 },
            { 904, 3 }, { 908, 500 }, { 912, 0 }, { 916, 1 },
            // Printing in blocks: block size, rounding up, first block, pause, final timeout.
            { 940, 128 }, { 944, 127 }, { 948, 0 }, { 952, 0 }, { 956, 1 }, { 960, 1 },
            { 964, 1 }, { 968, 1 }, { 1008, 0 }, { 1012, 50 }, { 1016, 1 }, { 1020, 1 },
            { 1060, 10000 },
            // Identity check.
            { 1092, 0 }, { 1096, 0 }, { 1100, 2 }, { 1104, 0 }, { 1108, 1 }, { 1112, 0 },
            // Upload: frame size and overheads, packet numbering, retries.
            { 1116, 512 }, { 1120, 8 }, { 1124, 8 }, { 1128, 1 }, { 1132, 0 }, { 1176, 1 },
            { 1180, 1 }, { 1184, 0 }, { 1188, 1 }, { 1192, 0 }, { 1196, 1 }, { 1200, 1 },
            // Response timeout default, seconds to milliseconds, fallback, amount prompt mode.
            { 1204, 60000 }, { 1208, 1000 }, { 1212, 60000 }, { 1216, 0 }, { 1220, 1 },

            // PanPadTerminal: connect results, InputBox position (centred), waits, message
            // parts, print limit, status results, reboot waits, timeouts, amount prompt mode, the
            // attempt limit that ends the reboot wait.
            { 1224, 0 }, { 1228, -1 }, { 1232, -1 }, { 1236, 0 }, { 1240, 0 }, { 1244, 0 },
            { 1248, 1 }, { 1252, 1 }, { 1256, 1 }, { 1260, 0 }, { 1264, 1 }, { 1268, 1 },
            { 1272, 1 }, { 1276, 4 }, { 1280, 0 }, { 1284, 1 }, { 1288, 2 }, { 1292, 3 },
            { 1296, 0 }, { 1300, 0 }, { 1304, 4096 },
            { 1308, 5 }, { 1312, 0 }, { 1316, 1 }, { 1320, 2 }, { 1324, 3 }, { 1328, 4 },
            { 1332, 1 }, { 1336, 0 }, { 1340, 2 }, { 1344, 0 }, { 1348, 1 }, { 1352, -1 },
            { 1356, 0 }, { 1360, 2000 }, { 1364, 1000 }, { 1368, 1 },
            { 1372, 60000 }, { 1376, 1000 }, { 1380, 1000 }, { 1384, 5000 }, { 1388, 10000 },
            { 1392, 1000 }, { 1396, 60000 }, { 1400, 0 }, { 1404, 1 }, { 1408, 30 },
        };

        public static int Get(int id)
        {
            return values[id];
        }

        public static int GetValue(int id)
        {
            return Get(id);
        }

        public static int GetInt(int id)
        {
            return Get(id);
        }
    }
}
