// Stand-in for System.IO.Ports.SerialPort, compiled into the service when not building on Windows:
// Mono's SerialPort can't open a pseudo-terminal and never raises DataReceived. Only the members
// SerialCom uses; it reads and writes the device named by PortName (a pty) with FileStreams. Line
// settings are kept but not applied: a pty has no baud rate, parity or modem lines.
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace System.IO.Ports
{
    public class SerialDataReceivedEventArgs : EventArgs
    {
    }

    public class SerialPort : IDisposable
    {
        private readonly Queue<byte> received = new Queue<byte>();
        private FileStream input;
        private FileStream output;

        public int BaudRate { get; set; }
        public int DataBits { get; set; }
        public Handshake Handshake { get; set; }
        public Parity Parity { get; set; }
        public string PortName { get; set; }
        public StopBits StopBits { get; set; }
        public bool DtrEnable { get; set; }
        public bool RtsEnable { get; set; }
        public int ReadBufferSize { get; set; } = 4096;

        public event EventHandler<SerialDataReceivedEventArgs> DataReceived;

        public void Open()
        {
            input = new FileStream(PortName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            output = new FileStream(PortName, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            new Thread(ReadLoop) { IsBackground = true, Name = "SerialPort " + PortName }.Start();
        }

        private void ReadLoop()
        {
            var buffer = new byte[256];
            try
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    lock (received)
                    {
                        for (var i = 0; i < read; i++) received.Enqueue(buffer[i]);
                    }
                    DataReceived?.Invoke(this, new SerialDataReceivedEventArgs());
                }
            }
            catch (Exception)
            {
                // The port was closed or the device went away: the reader ends.
            }
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            lock (received)
            {
                var n = 0;
                while (n < count && received.Count > 0) buffer[offset + n++] = received.Dequeue();
                return n;
            }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            if (output == null) throw new InvalidOperationException("The port is closed.");
            output.Write(buffer, offset, count);
            output.Flush();
        }

        public void Close()
        {
            input?.Dispose();
            output?.Dispose();
            input = null;
            output = null;
        }

        public void Dispose()
        {
            Close();
        }
    }
}
