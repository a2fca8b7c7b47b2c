/*
 * Wraps a terminal connection so a caller sets InputData (and Parameter for Process), calls one
 * operation, then reads Result or LastError; every operation first checks the connection and
 * leaves Result unchanged when it is down.
 */
namespace App.TerminalLink {
    internal class TerminalController {
        public string InputData;
        public string Parameter;
        public TellaVex.IngenicoBase Terminal;
        public string Result;
        public TellaVex.TellaVexException LastError;
        /// <summary>
        /// Only SendWithTimeout reads this value, so changing it before that call sets its timeout.
        /// </summary>
        public int Timeout = Constants.GetInt(848);
        public TerminalController() {
        }
        public void SendWithTimeout() {
            if (Terminal.IsConnected()) {
                Result = Terminal.SendWithTimeout(InputData, Timeout);
            }
        }
        public void Send() {
            if (Terminal.IsConnected()) {
                Result = Terminal.Send(InputData);
            }
        }
        public void Receive() {
            if (Terminal.IsConnected()) {
                Result = Terminal.Receive(InputData);
            }
        }
        public void Query() {
            if (Terminal.IsConnected()) {
                Result = Terminal.Query(InputData);
            }
        }
        public void Print() {
            if (Terminal.IsConnected()) {
                Result = Terminal.Print(InputData);
            }
        }
        /// <summary>
        /// Only this operation catches terminal exceptions; a caught one leaves Result at its
        /// previous value.
        /// </summary>
        public void Process() {
            if (Terminal.IsConnected()) {
                try {
                    Result = Terminal.ProcessCommand(InputData, Parameter);
                } catch (TellaVex.TellaVexException ex) {
                    LastError = ex;
                }
            } else {
                // Unlike the other operations, a missing connection here is recorded as an error.
                LastError = new TellaVex.TellaVexException(Constants.GetInt(844), StringTable.GetString(8991));
            }
        }
    }
}
