/*
 * Wraps one serial port connection whose mode and timeout come from a settings table, such as the
 * one TerminalConnector.loadIniFile builds under the same port-mode key. The constructor only
 * records settings, and TryOpen creates and opens the port. TryOpen must succeed before any Send
 * overload or Close is called, because all of them use the port field that TryOpen assigns.
 */
using TellaVex;

using System;
using System.Collections;
using System.Security;
using System.Security.Cryptography;
using System.Net.Sockets;
using System.Web;

namespace App.TerminalLink
{
    class SerialPortWrapper
    {
        /// <summary>
        /// Both keys are optional, and an absent key keeps the field default. A port-mode value
        /// that is not a string becomes null through the as cast, and a timeout that
        /// Convert.ToInt32 cannot parse throws.
        /// </summary>
        public SerialPortWrapper(Hashtable parameters)
        {
            this.parameters = parameters;

            if (parameters.Contains(StringTable.Get(1883)))
                port_mode = parameters[StringTable.Get(1883)] as string;
            if (parameters.Contains(StringTable.Get(2044)))
                timeout = Convert.ToInt32(parameters[StringTable.Get(2044)]);
        }

        #region Data
        private Hashtable parameters;

        /// <summary>
        /// Stays null until TryOpen runs, so calling Send or Close first throws a
        /// NullReferenceException.
        /// </summary>
        private CCSerialPortInterface port;

        private string newLine = string.Empty;
        private int timeout = Constants.Get(304);

        private String port_mode = StringTable.Get(2019);
        #endregion

        /// <summary>
        /// Each call builds a new port object from the mode and timeout held at that moment,
        /// replacing the previous reference.
        /// </summary>
        public bool TryOpen(string portName)
        {
            try
            {
                port = new CCSerialPortInterface(portName, port_mode, timeout);
                port.Open();
            }
            catch
            {
                // A throw from the constructor or Open gives the same result as a port that opened
                // without error but reports IsOpen as false.
                return Constants.Get(284) != 0;
            }
            // Open swallows its own failures, so whether the port opened is read from IsOpen.
            return port.IsOpen ? Constants.Get(288) != 0 : Constants.Get(284) != 0;
        }

        public string Send(string msg)
        {
            // Uses the timeout taken from the settings, while the other overloads take the
            // caller's timeout.
            return port.Send(msg, Constants.Get(292) != 0, timeout);
        }

        public string Send(string msg, int sendTimeout)
        {
            return port.Send(msg, Constants.Get(296) != 0, sendTimeout);
        }

        /// <summary>
        /// The port's NewLine is cleared only for this one send and then restored, even when
        /// port.Send throws.
        /// </summary>
        public string Send(string msg, int sendTimeout, bool useNewLine)
        {
            string temp = port.NewLine;
            if (!useNewLine)
            {
                port.NewLine = "";
            }
            try
            {
                return port.Send(msg, Constants.Get(300) != 0, sendTimeout);
            }
            finally
            {
                port.NewLine = temp;
            }
        }

        public void Close()
        {
            port.Close();
        }

        public void Reserved()
        {
        }
    }
}
