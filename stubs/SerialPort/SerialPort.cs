// Stands in for System.IO.Ports.SerialPort (System.dll), which under Mono can't open a pty: its
// Open sets DTR and the pty refuses that call. This one opens the port name (COM1 and so on) as a
// file in the working folder, with no modem-control calls; socat links a pty there:
//   socat pty,link=COM1,raw,echo=0 pty,link=station,raw,echo=0
// Line settings are kept but not applied: the far end is a pty, not a UART. Only the members the
// receiver's Ademco 685 and Surgard servers call are here.
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace System.IO.Ports
{
    public class SerialPort
    {
        private string portName;
        private FileStream input;
        private FileStream output;
        private Thread reader;
        private Queue<byte> received = new Queue<byte>();

        public SerialPort(string portName)
        {
            this.portName = portName;
            BaudRate = 9600;
            Parity = Parity.None;
            StopBits = StopBits.One;
            Handshake = Handshake.None;
            ReadTimeout = -1;
        }

        public int BaudRate { get; set; }
        public Parity Parity { get; set; }
        public StopBits StopBits { get; set; }
        public Handshake Handshake { get; set; }
        public int ReadTimeout { get; set; }

        public void Open()
        {
            string path = Path.Combine(Environment.CurrentDirectory, portName);
            output = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            // The line is read by a thread of its own, so BytesToRead can tell what has come in
            // without blocking the caller.
            reader = new Thread(ReadLine);
            reader.IsBackground = true;
            reader.Start();
        }

        private void ReadLine()
        {
            byte[] buffer = new byte[256];
            try
            {
                int n;
                while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    lock (received)
                    {
                        for (int i = 0; i < n; i++)
                        {
                            received.Enqueue(buffer[i]);
                        }
                        Monitor.PulseAll(received);
                    }
                }
            }
            catch (IOException)
            {
                // the far end of the line went away
            }
        }

        public int BytesToRead
        {
            get { lock (received) { return received.Count; } }
        }

        public void Write(string text)
        {
            // SerialPort's default encoding is ASCII.
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            output.Write(bytes, 0, bytes.Length);
            output.Flush();
        }

        public int ReadByte()
        {
            lock (received)
            {
                WaitForData();
                return received.Dequeue();
            }
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            if (buffer.Length - offset < count)
            {
                throw new ArgumentException("offset plus count is past the buffer's end");
            }
            lock (received)
            {
                WaitForData();
                int n = 0;
                while (n < count && received.Count > 0)
                {
                    buffer[offset + n++] = received.Dequeue();
                }
                return n;
            }
        }

        public void DiscardInBuffer()
        {
            lock (received)
            {
                received.Clear();
            }
        }

        // Called holding the lock: waits up to ReadTimeout (-1 is no limit) for a byte, as
        // SerialPort's reads do, and throws TimeoutException when none comes.
        private void WaitForData()
        {
            DateTime until = DateTime.Now.AddMilliseconds(ReadTimeout);
            while (received.Count == 0)
            {
                int left = ReadTimeout < 0 ? Timeout.Infinite : (int)(until - DateTime.Now).TotalMilliseconds;
                if (ReadTimeout >= 0 && left <= 0)
                {
                    throw new TimeoutException();
                }
                Monitor.Wait(received, left);
            }
        }
    }
}
