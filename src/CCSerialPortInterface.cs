/*
 * Sends ASCII commands over a serial port and can wait for a reply that ends with the line
 * terminator. The constructor only checks and stores settings. Open builds the SerialPort lazily
 * under a lock, and Send opens it on demand, clears both buffers, sets timeouts and starts an
 * asynchronous write. When a reply is wanted, Send also starts an asynchronous read and blocks on
 * the exchange object until the read callback pulses it. Each request's buffer, terminator and
 * accumulated reply live in a private AsyncExchange passed as the async state, so the static
 * callbacks use no instance fields.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using App.TerminalLink;

public sealed partial class CCSerialPortInterface : IDisposable
{
    /// <summary>
    /// These delegates are shared by every instance; each callback gets its context from
    /// IAsyncResult.AsyncState, not from the instance.
    /// </summary>
    private static readonly AsyncCallback readCallback = new AsyncCallback(OnReadCompleted);
    private static readonly AsyncCallback writeCallback = new AsyncCallback(OnWriteCompleted);

    private SerialPort port;
    /// <summary>
    /// Guards creating and clearing port, so Open and Close on different threads cannot both build
    /// it or both null it.
    /// </summary>
    private readonly object syncRoot = new object();

    public CCSerialPortInterface(string portName, string newLine, int timeout)
    {
        // Checks run in this order: null name, name against a pattern, null terminator, then
        // timeout below a minimum; no port is opened here.
        if (portName == null)
        {
            throw new ArgumentNullException(StringTable.Get(16));
        }
        if (!Regex.IsMatch(portName, StringTable.Get(33), (RegexOptions)Constants.Get(68)))
        {
            throw new ArgumentException(StringTable.Get(56), StringTable.Get(16));
        }
        if (newLine == null)
        {
            throw new ArgumentNullException(StringTable.Get(97));
        }
        if (timeout < Constants.Get(72))
        {
            throw new ArgumentException(StringTable.Get(112), StringTable.Get(149));
        }
        PortName = portName;
        NewLine = newLine;
        Timeout = timeout;
    }

    private string PortName { get; set; }

    public string NewLine { get; set; }

    public bool IsOpen
    {
        get { return port != null && port.IsOpen; }
    }

    private int Timeout { get; set; }

    public void Open()
    {
        lock (syncRoot)
        {
            if (port == null)
            {
                try
                {
                    // port.NewLine is copied only at creation; Send writes through BaseStream and
                    // appends this class's NewLine itself.
                    port = new SerialPort(PortName, Constants.Get(4), (Parity)Constants.Get(8), Constants.Get(12), (StopBits)Constants.Get(16))
                    {
                        NewLine = NewLine,
                        ReadTimeout = Timeout,
                        ReadBufferSize = Constants.Get(20),
                        WriteTimeout = Timeout,
                        WriteBufferSize = Constants.Get(24)
                    };
                    port.Open();
                }
                catch
                {
                    // Any failure while building or opening discards the half-built port, so port
                    // ends null, IsOpen is false and a later Open tries again.
                    Close();
                }
            }
        }
    }

    public void Close()
    {
        lock (syncRoot)
        {
            if (port != null)
            {
                try
                {
                    port.Close();
                }
                catch
                {
                }
                // Cleared even when Close threw, so the next Open creates a fresh SerialPort.
                port = null;
            }
        }
    }

    public string Send(string command, bool waitForResponse, int timeout)
    {
        if (command == null)
        {
            throw new ArgumentNullException(StringTable.Get(1));
        }
        // Opens on demand; if the port is still not open afterwards, the else branch resets it and
        // the method returns null.
        if (!IsOpen)
        {
            Open();
        }
        if (IsOpen)
        {
            // Dropping stale bytes from earlier exchanges makes the reply read below start with
            // this command's response.
            port.DiscardOutBuffer();
            port.DiscardInBuffer();
            // A timeout above the threshold replaces the port's timeouts for this call, and it
            // stays in effect for later calls until something replaces it.
            if (timeout > Constants.Get(28))
            {
                port.ReadTimeout = timeout;
                port.WriteTimeout = timeout;
            }
            else
            {
                port.ReadTimeout = Constants.Get(32);
                port.WriteTimeout = Constants.Get(36);
            }
            // The write exchange uses the encoded command as its buffer; OnWriteCompleted finishes
            // it, and Send does not wait for that.
            AsyncExchange exchange = new AsyncExchange(port, Encoding.ASCII.GetBytes(command + NewLine), NewLine);
            port.BaseStream.BeginWrite(exchange.Buffer, Constants.Get(40), exchange.Buffer.Length, writeCallback, exchange);
            if (waitForResponse)
            {
                // The read exchange gets its own fixed-size buffer and a new MemoryStream to
                // collect the chunks.
                exchange = new AsyncExchange(port, NewLine);
                // The lock is taken before BeginRead so the callback, which locks the same object,
                // cannot pulse before Monitor.Wait begins; Wait releases the lock while it blocks.
                lock (exchange)
                {
                    port.BaseStream.BeginRead(exchange.Buffer, Constants.Get(44), exchange.Buffer.Length, readCallback, exchange);
                    // Data is returned when pulsed; after a read error the callback also pulses,
                    // so Data may be null. The wait uses the port's read timeout set above.
                    if (Monitor.Wait(exchange, port.ReadTimeout))
                    {
                        return exchange.Data;
                    }
                    throw new TimeoutException();
                }
            }
        }
        else
        {
            Close();
        }
        // Reached when no response was requested or when the port could not be opened.
        return null;
    }

    public void Dispose()
    {
        Close();
    }

    /// <summary>
    /// Each completion appends the chunk to ResponseStream, then decodes the whole stream from the
    /// start; it pulses if the text ends with the terminator, or else starts another read on the
    /// same exchange. Example with terminator "\r\n": chunk "OK" gives "OK", which does not match,
    /// so a new read starts; then chunk "\r\n" gives "OK\r\n", which is returned.
    /// </summary>
    private static void OnReadCompleted(IAsyncResult result)
    {
        AsyncExchange exchange = result.AsyncState as AsyncExchange;
        lock (exchange)
        {
            try
            {
                // If the port was closed in the meantime, nothing is read and no pulse is sent, so
                // Send waits until its timeout.
                if (exchange.Port.IsOpen)
                {
                    int count = exchange.Port.BaseStream.EndRead(result);
                    exchange.Port.BaseStream.Flush();
                    exchange.ResponseStream.Write(exchange.Buffer, Constants.Get(48), count);
                    exchange.ResponseStream.Flush();
                    exchange.ResponseStream.Seek(Constants.Get(52), (SeekOrigin)Constants.Get(56));
                    // checked makes a stream longer than int.MaxValue throw, and the catch turns
                    // that into a pulse with Data still null.
                    byte[] data = new byte[checked((int)exchange.ResponseStream.Length)];
                    exchange.ResponseStream.Read(data, Constants.Get(60), data.Length);
                    string text = Encoding.ASCII.GetString(data);
                    if (text.EndsWith(exchange.Terminator))
                    {
                        exchange.Data = text;
                        Monitor.Pulse(exchange);
                    }
                    else
                    {
                        exchange.Port.BaseStream.BeginRead(exchange.Buffer, Constants.Get(64), exchange.Buffer.Length, readCallback, exchange);
                    }
                }
            }
            catch
            {
                Monitor.Pulse(exchange);
            }
        }
    }

    /// <summary>
    /// Completes the write that Send does not wait for; any error is caught here and is not
    /// reported to Send.
    /// </summary>
    private static void OnWriteCompleted(IAsyncResult result)
    {
        AsyncExchange exchange = result.AsyncState as AsyncExchange;
        lock (exchange)
        {
            try
            {
                if (exchange.Port.IsOpen)
                {
                    exchange.Port.BaseStream.EndWrite(result);
                    exchange.Port.BaseStream.Flush();
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Holds the state for one call; it is passed as AsyncState and is also the lock and Monitor
    /// object that links Send with OnReadCompleted.
    /// </summary>
    private class AsyncExchange
    {
        public readonly SerialPort Port;
        public readonly byte[] Buffer;
        public readonly string Terminator;
        public readonly MemoryStream ResponseStream = new MemoryStream();

        public AsyncExchange(SerialPort port)
        {
            Port = port;
            Buffer = new byte[Constants.Get(1912)];
        }

        public AsyncExchange(SerialPort port, string terminator) : this(port)
        {
            Terminator = terminator;
        }

        public AsyncExchange(SerialPort port, byte[] buffer) : this(port)
        {
            Buffer = buffer;
        }

        /// <summary>
        /// Chaining through this(port) allocates the default buffer first; the assignment then
        /// replaces it with the caller's bytes.
        /// </summary>
        public AsyncExchange(SerialPort port, byte[] buffer, string terminator) : this(port)
        {
            Buffer = buffer;
            Terminator = terminator;
        }

        public string Data { get; set; }
    }
}
