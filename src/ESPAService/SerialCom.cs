/*
 * Wraps one serial port for the ESPA link: the port name and baud rate come from app settings, and
 * the port is opened in the constructor with 7 data bits, even parity and two stop bits. Each
 * received byte is passed, one at a time and in arrival order, to an ESPAByteReceiver, which is
 * given this instance. The internal methods write EOT, ACK or the US+NAK pair, or close the port.
 */
using System;
using System.Configuration;
using System.IO.Ports;

namespace ESPAService
{
    public class SerialCom : IDisposable
    {
        #region Fields

        private readonly Log log;
        private readonly Handshake handshake;
        private readonly ESPAByteReceiver byteReceiver;

        public const byte SOH = 0x01; // 01
        public const byte STX = 0x02; // 02
        public const byte ETX = 0x03; // 03
        public const byte EOT = 0x04; // 04
        public const byte ENQ = 0x05; // 05
        public const byte ACK = 0x06; // 06
        public const byte NAK = 0x15; // 21
        public const byte RS = 0x1E;  // 30 - RecordSeparator
        public const byte US = 0x1F;  // 31 - UnitSeparator

        #endregion

        #region Serial Port values

        private readonly SerialPort  serialPort  = new SerialPort();
        /// <summary>
        /// Field initializers run before the constructor body, so a missing or non-numeric baudRate
        /// setting makes int.Parse throw before any port is touched.
        /// </summary>
        private readonly int         baudRate    = int.Parse(ConfigurationManager.AppSettings["baudRate"]);
        private readonly int         dataBits    = 7;
        private readonly Parity      parity      = Parity.Even;
        private readonly string      portName    = ConfigurationManager.AppSettings["ComPort"];
        private readonly StopBits    stopBits    = StopBits.Two;

        #endregion

        #region Constructor and destructor

        public SerialCom(EspaEventHandler espaEventHandler, Log log)
        {
            this.log = log;

            // The receiver is created before the port opens, so the DataReceived handler has a
            // target as soon as bytes can arrive.
            byteReceiver = new ESPAByteReceiver(this, espaEventHandler, log);

            // Open failures are logged, not thrown, so construction completes even if the port is
            // unavailable.
            OpenSerialPort();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The port and receiver are released only on the disposing path; with no finalizer, a call
        /// with false does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                serialPort.Dispose();
                byteReceiver.Dispose();
            }
        }

        #endregion

        private bool OpenSerialPort()
        {
            bool opened = false;
            try
            {
                // Ställ in värden för seriell port.
                serialPort.BaudRate = baudRate;
                serialPort.DataBits = dataBits;
                serialPort.Handshake = handshake;
                serialPort.Parity = parity;
                serialPort.PortName = portName;
                serialPort.StopBits = stopBits;

                // Vad som skall hända när serieport tar emot data
                serialPort.DataReceived += SerialPort_DataReceived;
                
                // Mer serieport data
                serialPort.DtrEnable = true;
                serialPort.RtsEnable = true;

                // Öppna com-port
                serialPort.Open();
                opened = true;

                log.Info("Serial port " + portName + " opened", Log.ID_APP_Start, Log.CATEGORY_SERIAL);
            }
            catch
            {
                 log.Error("Could not open " + portName, Log.ID_COMPORT_UNAVAILABLE, Log.CATEGORY_SERIAL);
            }
            return opened;
        }

        internal void ClosePort()
        {
            serialPort.Close();
        }

        internal void SendEOT()
        {
            var bytes = new byte[] { EOT };
            serialPort.Write(bytes, 0, 1);

        }

        internal void Send1NACK()
        {
            // Two bytes go out together: the unit separator 0x1F, then NAK 0x15.
            var bytes = new byte[] { US, NAK };
            serialPort.Write(bytes, 0, 2);
        }

        internal void SendACK()
        {
            var bytes = new byte[] { ACK };
            serialPort.Write(bytes, 0, 1);
        }

        /// <summary>
        /// Anropas när vi fått bytes på serieporten, lästa bytes skickas vidare till ESPAByteReceiver
        /// </summary>
        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // SerialPort raises this event on a worker thread. Read returns how many bytes it
            // actually copied, e.g. 3 bytes waiting gives read = 3, and only buffer[0] to
            // buffer[2] are forwarded.
            var buffer  = new byte[serialPort.ReadBufferSize];
            var read    = serialPort.Read(buffer, 0, buffer.Length);

            for (var i = 0; i < read; i++)
            {
                CharRead(buffer[i]);
            }
        }

        /// <summary>
        /// För varje tecken anropas denna metoden
        /// </summary>
        private void CharRead(byte v)
        {
            byteReceiver.NewByte(v);

        }
    }
}
