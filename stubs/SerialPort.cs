// Stand-in for the GPS receiver board on its serial port: not the real board, nor the framework's
// SerialPort. gpsconsole.csproj compiles it in place of System.IO.Ports.SerialPort when gpsconsole
// is not built on Windows, so that Program.cs runs as it is. Only the members that Program.cs calls
// are here. The board is on COM1; it answers each "@NAME args" line with "[NAME] Done", hands its
// four memories out (GEMG, LEMG, GALG, LALG; silent for one it has not been given) and takes them in
// (GEMS, LEMS, GALS, LALS), and sends a data frame once a second between START and STOP.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace System.IO.Ports
{
    public class SerialPort
    {
        // What the board has sent and the program has not read yet. The read thread may be suspended
        // anywhere, so the readers share no lock: a lock-free queue and a count of its whole lines.
        private readonly ConcurrentQueue<byte> received = new ConcurrentQueue<byte>();
        private int receivedLines;

        // The board's memories by the first three letters of their commands: GPS and GLONASS
        // ephemeris (GEM, LEM), GPS and GLONASS almanac (GAL, LAL).
        private readonly Dictionary<string, byte[]> memories = new Dictionary<string, byte[]>();
        private string memoryToLoad;

        private Timer dataTimer;
        private int dataFrames;

        public SerialPort(string portName)
        {
        }

        public static string[] GetPortNames()
        {
            return new[] { "COM1" };
        }

        public int BaudRate { get; set; }
        public Parity Parity { get; set; }
        public StopBits StopBits { get; set; }
        public int DataBits { get; set; }
        public Handshake Handshake { get; set; }
        public bool RtsEnable { get; set; }
        public bool DtrEnable { get; set; }
        public int WriteBufferSize { get; set; }
        public int ReadBufferSize { get; set; }
        public int ReadTimeout { get; set; }
        public int WriteTimeout { get; set; }

        public int BytesToRead
        {
            get { return received.Count; }
        }

        /// <summary>
        /// This opens nothing and never throws, whereas the framework's SerialPort throws for a
        /// port that is missing or already in use.
        /// </summary>
        public void Open()
        {
        }

        public void Close()
        {
            StopData();
        }

        public void DiscardInBuffer()
        {
            byte b;
            while (received.TryDequeue(out b))
            {
                Taken(b);
            }
        }

        public void DiscardOutBuffer()
        {
        }

        public void Write(string text)
        {
            foreach (string line in text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                Command(line);
            }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            if (memoryToLoad == null)
            {
                return;
            }
            byte[] memory = new byte[count];
            Array.Copy(buffer, offset, memory, 0, count);
            memories[memoryToLoad.Substring(0, 3)] = memory;
            Send("[" + memoryToLoad + "] Done\r\n");
            memoryToLoad = null;
        }

        public string ReadLine()
        {
            WaitFor(() => Volatile.Read(ref receivedLines) > 0);
            List<byte> line = new List<byte>();
            byte b;
            while (true)
            {
                if (!received.TryDequeue(out b))
                {
                    Thread.Sleep(1);
                    continue;
                }
                Taken(b);
                if (b == '\n')
                {
                    return Encoding.ASCII.GetString(line.ToArray());
                }
                line.Add(b);
            }
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            WaitFor(() => !received.IsEmpty);
            int read = 0;
            byte b;
            while (read < count && received.TryDequeue(out b))
            {
                Taken(b);
                buffer[offset + read++] = b;
            }
            return read;
        }

        private void WaitFor(Func<bool> ready)
        {
            // A ReadTimeout of -1, the framework's default, puts the deadline in the past, so this
            // throws at once when nothing waits, whereas the framework's SerialPort waits without
            // limit. The property here also starts at 0, not -1.
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(ReadTimeout);
            while (!ready())
            {
                if (DateTime.UtcNow >= deadline)
                {
                    throw new TimeoutException("The operation has timed out.");
                }
                Thread.Sleep(1);
            }
        }

        private void Taken(byte b)
        {
            if (b == '\n')
            {
                Interlocked.Decrement(ref receivedLines);
            }
        }

        private void Send(string text)
        {
            Send(Encoding.ASCII.GetBytes(text));
        }

        private void Send(byte[] bytes)
        {
            int lines = 0;
            foreach (byte b in bytes)
            {
                received.Enqueue(b);
                if (b == '\n')
                {
                    lines++;
                }
            }
            Interlocked.Add(ref receivedLines, lines);
        }

        // One command line from the program: "@NAME args".
        private void Command(string line)
        {
            if (!line.StartsWith("@"))
            {
                return;
            }
            string name = line.Substring(1).Split(' ', ',')[0];
            switch (name)
            {
                case "GEMG":
                case "LEMG":
                case "GALG":
                case "LALG":
                    byte[] memory;
                    if (!memories.TryGetValue(name.Substring(0, 3), out memory))
                    {
                        return;
                    }
                    Send(memory);
                    break;
                case "GEMS":
                case "LEMS":
                case "GALS":
                case "LALS":
                    memoryToLoad = name;
                    Send("[" + name + "] Ready\r\n");
                    return;
                case "START":
                    StopData();
                    dataFrames = 0;
                    dataTimer = new Timer(state => SendDataFrame(), null, 1000, 1000);
                    break;
                case "STOP":
                    StopData();
                    break;
            }
            Send("[" + name + "] Done\r\n");
        }

        private void SendDataFrame()
        {
            Send("$DATASTART\r\n" + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n$DATASTOP\r\n[DATA] " + ++dataFrames + "\r\n");
        }

        private void StopData()
        {
            if (dataTimer != null)
            {
                dataTimer.Dispose();
                dataTimer = null;
            }
        }
    }
}
