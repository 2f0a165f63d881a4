// Stand-in TMS server (the real one can't be had here). Listens on 127.0.0.1 at the given port
// and serves one firmware file and its version, taking connections one after another.
//   usage: TmsServer.exe PORT VERSION FILE
// Frames: STX, LEN (4 ASCII digits, body bytes), body, ETX; control codes as three equal bytes.
// Body: the 39-byte header (CommandId 2, IsSendRecv 1, IsManualAuto 1, TermSerialNo 10, TermNo 10,
// PacketSize 1, TotalBlockNo 7, BlockNo 7), then the message's fixed-width fields.
//   P0 -> P0 reply with the served version; P1 for block N -> block N of the file (4000 bytes a
//   block); ACK or CAN -> EOT, and the connection ends.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TmsServer
{
    public static class Program
    {
        const int BlockSize = 4000;

        public static void Main(string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("TMS stand-in on 127.0.0.1:" + args[0] + ", version " + args[1] + ", " + args[2]);
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    try { Serve(client.GetStream(), args[1], File.ReadAllBytes(args[2])); }
                    catch (Exception ex) { Console.WriteLine("session ended: " + ex.Message); }
                }
            }
        }

        static void Serve(NetworkStream stream, string version, byte[] file)
        {
            int totalBlocks = (file.Length + BlockSize - 1) / BlockSize;
            int first;
            while ((first = stream.ReadByte()) >= 0)
            {
                if (first != 0x02)
                {
                    Read(stream, 2);
                    Console.WriteLine("control 0x" + first.ToString("X2") + " -> EOT");
                    stream.Write(new byte[] { 0x04, 0x04, 0x04 }, 0, 3);
                    return;
                }
                byte[] body = Read(stream, int.Parse(Encoding.ASCII.GetString(Read(stream, 4))));
                Read(stream, 1); // ETX
                string command = Encoding.ASCII.GetString(body, 0, 2);
                Console.WriteLine("request " + command);
                if (command == "P0")
                {
                    Send(stream, Header("P0", 0, 0) + "\x1C" + "00" + "\x1C" + Field("OK", 33) + "\x1C" + Field("01", 150)
                        + "\x1C" + Field(version, 800) + "\x1C" + Field("FIRMWARE", 850), new byte[0]);
                    continue;
                }
                int blockNo = int.Parse(Encoding.ASCII.GetString(body, 32, 7).Trim());
                if (blockNo < 1 || blockNo > totalBlocks)
                {
                    Send(stream, Header("P1", totalBlocks, blockNo) + "\x1C" + "N" + "\x1C" + "99" + "\x1C"
                        + Field("NO SUCH BLOCK", 33) + "\x1C" + Field(version, 15) + "\x1C", new byte[0]);
                    continue;
                }
                byte[] data = file.Skip((blockNo - 1) * BlockSize).Take(BlockSize).ToArray();
                Send(stream, Header("P1", totalBlocks, blockNo) + "\x1C" + (blockNo == totalBlocks ? "N" : "Y") + "\x1C" + "00"
                    + "\x1C" + Field("OK", 33) + "\x1C" + Field(version, 15) + "\x1C", data);
            }
        }

        static string Header(string command, int totalBlocks, int blockNo)
        {
            return command + "1" + "1" + Field("", 10) + Field("", 10) + "4"
                + totalBlocks.ToString("D7") + blockNo.ToString("D7");
        }

        static string Field(string text, int length)
        {
            return text.PadRight(length).Substring(0, length);
        }

        static void Send(NetworkStream stream, string text, byte[] data)
        {
            byte[] body = Encoding.Default.GetBytes(text).Concat(data).ToArray();
            byte[] frame = new byte[] { 0x02 }.Concat(Encoding.ASCII.GetBytes(body.Length.ToString("D4")))
                .Concat(body).Concat(new byte[] { 0x03 }).ToArray();
            stream.Write(frame, 0, frame.Length);
        }

        static byte[] Read(NetworkStream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(buffer, read, count - read)) <= 0)
                    throw new EndOfStreamException("connection closed");
            return buffer;
        }
    }
}
