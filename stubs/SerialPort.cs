// Stand-in for System.IO.Ports.SerialPort and the sign pad behind it (a device).
// Mono's SerialPort never raises DataReceived and cannot open a pseudo-terminal, so on a
// non-Windows build this class takes its place (see the project file); a Windows build keeps
// the real port. Behind port "COM1" sits one simulated sign pad that answers the frames
// STX, LEN(2, big-endian, CMD..ETX), CMD, data, ETX, LRC (XOR of every byte after STX):
//   A0 -> ACK, A9 -> B9 (its identity), AF start (LEN 7) -> ACK, AF block -> kept, ACK,
//   EOT -> kept blocks written in index order to signpad_firmware.bin, no answer;
//   a wrong LRC -> NAK. Answers arrive on another thread after the request's time on the wire.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace System.IO.Ports
{
    public class SerialPort
    {
        private const string DevicePortName = "COM1";
        private const string FirmwareFileName = "signpad_firmware.bin";

        // The sign pad outlives the port objects: the program reopens the port mid-update.
        private static readonly SortedDictionary<int, byte[]> keptBlocks = new SortedDictionary<int, byte[]>();

        private readonly List<byte> requestBuffer = new List<byte>();
        private readonly List<byte> answerBuffer = new List<byte>();

        // The sign pad's model name in its B9 answer; a test may give it another device's.
        public static string ModelName { get; set; } = "SIGNPAD-S1";

        public string PortName { get; set; }
        public int BaudRate { get; set; } = 9600;
        public Parity Parity { get; set; }
        public int DataBits { get; set; }
        public StopBits StopBits { get; set; }
        public Handshake Handshake { get; set; }
        public bool IsOpen { get; private set; }

        public event SerialDataReceivedEventHandler DataReceived;

        public static string[] GetPortNames()
        {
            return new[] { DevicePortName };
        }

        public void Open()
        {
            if (PortName != DevicePortName)
                throw new IOException("The port '" + PortName + "' does not exist.");
            IsOpen = true;
        }

        public void Close()
        {
            IsOpen = false;
        }

        public int BytesToRead
        {
            get { lock (answerBuffer) return answerBuffer.Count; }
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            lock (answerBuffer)
            {
                count = Math.Min(count, answerBuffer.Count);
                answerBuffer.CopyTo(0, buffer, offset, count);
                answerBuffer.RemoveRange(0, count);
                return count;
            }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            if (!IsOpen)
                throw new InvalidOperationException("The port is closed.");
            lock (requestBuffer)
            {
                requestBuffer.AddRange(buffer.Skip(offset).Take(count));
                byte[] frame;
                while ((frame = TakeFrame()) != null)
                {
                    byte[] answer = Answer(frame);
                    if (answer != null)
                        Deliver(answer, frame.Length * 10 * 1000 / BaudRate);
                }
            }
        }

        // One whole frame from the request bytes, or null while it is still incomplete.
        private byte[] TakeFrame()
        {
            int stx = requestBuffer.IndexOf(0x02);
            if (stx < 0)
            {
                requestBuffer.Clear();
                return null;
            }
            requestBuffer.RemoveRange(0, stx);
            if (requestBuffer.Count < 3)
                return null;
            int length = 3 + (requestBuffer[1] << 8 | requestBuffer[2]) + 1;
            if (requestBuffer.Count < length)
                return null;
            byte[] frame = requestBuffer.Take(length).ToArray();
            requestBuffer.RemoveRange(0, length);
            return frame;
        }

        private static byte[] Answer(byte[] frame)
        {
            if (Lrc(frame) != frame[frame.Length - 1] || frame[frame.Length - 2] != 0x03)
                return Frame(0x15, new byte[0]);

            int dataLength = frame.Length - 6;
            switch (frame[3])
            {
                case 0xA0:
                    return Frame(0x06, new byte[0]);
                case 0xA9:
                    return Frame(0xB9, Identity());
                case 0xAF:
                    if (dataLength > 5)
                    {
                        int index = int.Parse(Encoding.ASCII.GetString(frame, 14, 8));
                        lock (keptBlocks)
                            keptBlocks[index] = frame.Skip(22).Take(dataLength - 18).ToArray();
                    }
                    return Frame(0x06, new byte[0]);
                case 0x04:
                    lock (keptBlocks)
                    {
                        File.WriteAllBytes(FirmwareFileName, keptBlocks.Values.SelectMany(b => b).ToArray());
                        keptBlocks.Clear();
                    }
                    return null;
                default:
                    return null;
            }
        }

        // B9 data: ModelCode 3, ModelName 10, ProgramInfo 2, ProgramVersion 15, CurnalVersion 30,
        // AppVersion 30, RfVersion 30, SerailNo 30, InterType 1, ProgramBuildDate 8,
        // UpgradeDate 8, EtcInfo 20; ASCII, space-padded.
        private static byte[] Identity()
        {
            string[] fields = { "SP1", ModelName, "01", "1.0.0", "KERNEL 4.9", "APP 1.0.0", "RF 2.1",
                                "SP1000000001", "1", "20260801", "20260901", "STAND-IN" };
            int[] widths = { 3, 10, 2, 15, 30, 30, 30, 30, 1, 8, 8, 20 };
            return Encoding.ASCII.GetBytes(string.Concat(fields.Select((f, i) => f.PadRight(widths[i]))));
        }

        private static byte[] Frame(byte command, byte[] data)
        {
            int length = 1 + data.Length + 1;
            byte[] frame = new byte[3 + length + 1];
            frame[0] = 0x02;
            frame[1] = (byte)(length >> 8);
            frame[2] = (byte)length;
            frame[3] = command;
            data.CopyTo(frame, 4);
            frame[frame.Length - 2] = 0x03;
            frame[frame.Length - 1] = Lrc(frame);
            return frame;
        }

        // XOR of every byte after STX, up to the LRC slot.
        private static byte Lrc(byte[] frame)
        {
            byte lrc = 0;
            for (int i = 1; i < frame.Length - 1; i++)
                lrc ^= frame[i];
            return lrc;
        }

        // The answer comes on another thread once the request has had its time on the wire.
        private void Deliver(byte[] answer, int delayMs)
        {
            Task.Delay(delayMs).ContinueWith(_ =>
            {
                if (!IsOpen)
                    return;
                lock (answerBuffer)
                    answerBuffer.AddRange(answer);
                DataReceived?.Invoke(this, null);
            });
        }
    }
}
