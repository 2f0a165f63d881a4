/*
 * Carries messages to and from the TMS server over one TCP connection. TMSServerConnect must
 * succeed before any send, because SendData writes to the stream it opens. It also starts a
 * background thread that splits incoming bytes into STX frames and three-byte control codes.
 * Frames go into a queue that WaitForMessage takes from, an EOT wakes WaitForEot, and every unit
 * is also raised through DataReceived. Outgoing messages are built by reflection from the
 * HostMessage-marked properties of the header object Smh and then of the message itself, and
 * RecvParsingSocketMessage fills the same kinds of objects back from a received frame.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

namespace AlraDex
{
    /// <summary>
    /// TMS 서버 TCP 통신
    /// 전문: STX + LEN(본문 바이트 수, ASCII 4자리) + 본문 + ETX, 제어문자는 같은 바이트 3개 (ACK/EOT/CAN)
    /// 본문: SocketMessageHeader 필드 + 전문 필드 (선언 순서, 필드마다 Length 바이트, 오른쪽 공백 채움)
    /// </summary>
    public class TMSProc
    {
        private const byte STX = 0x02;
        private const byte ETX = 0x03;
        private const byte EOT = 0x04;
        private const byte ACK = 0x06;
        private const byte CAN = 0x18;

        private TcpClient tcpClient = null;
        private NetworkStream stream = null;
        private BlockingCollection<byte[]> messages = new BlockingCollection<byte[]>(); // 수신 전문 (제어문자 제외)
        private AutoResetEvent eotEvent = new AutoResetEvent(false);

        /// <summary>
        /// 수신된 전문 및 제어문자 3바이트
        /// </summary>
        public event Action<byte[]> DataReceived;

        /// <summary>
        /// App.config 의 TmsServerIp / TmsServerPort 로 접속 (성공 1, 실패 0)
        /// </summary>
        public int TMSServerConnect()
        {
            // Drops any earlier connection first; closing its client makes the old receive
            // thread's read fail, so that thread ends through its catch.
            Close();
            try
            {
                string ip = ConfigurationManager.AppSettings["TmsServerIp"];
                // A port setting that is not numeric throws here and is caught below, so the
                // method returns 0.
                int port = Convert.ToInt32(ConfigurationManager.AppSettings["TmsServerPort"]);
                tcpClient = new TcpClient();
                tcpClient.Connect(ip, port);
                stream = tcpClient.GetStream();
            }
            catch (Exception ex)
            {
                Console.WriteLine("TMS 서버 연결 오류: " + ex.Message);
                // Clears the fields again so a half-made client is not left behind after a failed
                // connect.
                Close();
                return 0;
            }

            // A new queue for each connection, so a frame from an earlier session is never taken
            // by WaitForMessage.
            messages = new BlockingCollection<byte[]>();
            // Clears an EOT signalled on a previous connection that no one waited for.
            eotEvent.Reset();
            // The thread gets this connection's stream and queue as locals, so an old thread still
            // running can only write to its own queue.
            NetworkStream recvStream = stream;
            BlockingCollection<byte[]> recvQueue = messages;
            new Thread(() => ReceiveLoop(recvStream, recvQueue)) { IsBackground = true }.Start();
            return 1;
        }

        private void ReceiveLoop(NetworkStream recvStream, BlockingCollection<byte[]> recvQueue)
        {
            try
            {
                int first;
                // ReadByte gives -1 at end of stream, which ends the loop.
                while ((first = recvStream.ReadByte()) >= 0)
                {
                    byte[] data;
                    if (first == STX)
                    {
                        // LEN is four ASCII digits counting body bytes only, so one more byte is
                        // read for ETX: for example "0042" reads 43 bytes and data is 48 long.
                        // Non-digit LEN makes int.Parse throw, ending the thread.
                        byte[] len = ReadExactly(recvStream, 4);
                        byte[] rest = ReadExactly(recvStream, int.Parse(Encoding.ASCII.GetString(len)) + 1); // 본문 + ETX
                        // The whole frame is rebuilt with STX and LEN, because
                        // RecvParsingSocketMessage reads LEN at offsets 1 to 4.
                        data = new byte[5 + rest.Length];
                        data[0] = STX;
                        Array.Copy(len, 0, data, 1, 4);
                        Array.Copy(rest, 0, data, 5, rest.Length);
                        recvQueue.Add(data);
                    }
                    else
                    {
                        // Any other first byte is taken as a control code followed by its two
                        // repeats; the three bytes are not compared.
                        byte[] rest = ReadExactly(recvStream, 2);
                        data = new byte[] { (byte)first, rest[0], rest[1] };
                        // Only EOT wakes WaitForEot; ACK and CAN reach callers through
                        // DataReceived alone.
                        if (first == EOT)
                            eotEvent.Set();
                    }
                    // Handlers run on this receive thread, so one that updates controls has to
                    // marshal to the UI thread.
                    DataReceived?.Invoke(data);
                }
            }
            catch (Exception ex)
            {
                // A closed connection or a bad frame ends receiving for good; nothing reconnects.
                Console.WriteLine("TMS 수신 종료: " + ex.Message);
            }
        }

        private static byte[] ReadExactly(Stream source, int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                // Read may return fewer bytes than asked, so it loops until count bytes are in; 0
                // means the peer closed.
                if ((n = source.Read(buffer, read, count - read)) <= 0)
                    throw new EndOfStreamException("연결 종료");
            }
            return buffer;
        }

        public void SendData(byte[] data)
        {
            // Needs a connection: stream is null before TMSServerConnect and after Close.
            stream.Write(data, 0, data.Length);
        }

        public byte[] SendMakeSocketMessage(SendSocketMessage sendSocketMessage)
        {
            List<byte> body = new List<byte>();
            // Header fields come first in the body, then the message's own fields.
            WriteFields(body, sendSocketMessage.GetType().GetProperty("Smh").GetValue(sendSocketMessage, null));
            WriteFields(body, sendSocketMessage);

            List<byte> message = new List<byte> { STX };
            // For example a 120-byte body gives LEN "0120"; STX, LEN and ETX are not counted.
            message.AddRange(Encoding.ASCII.GetBytes(body.Count.ToString("D4")));
            message.AddRange(body);
            message.Add(ETX);
            return message.ToArray();
        }

        public void SendTransportUserData(SendSocketMessage sendSocketMessage)
        {
            SendData(SendMakeSocketMessage(sendSocketMessage));
        }

        // HostMessage 속성이 있는 필드만, 각각 Length 바이트 (오른쪽 공백 채움, 초과분 잘라냄)
        private static void WriteFields(List<byte> body, object source)
        {
            // Fields are written in the order GetProperties returns them, and the receiving side
            // must read them in that order.
            foreach (PropertyInfo propertyInfo in source.GetType().GetProperties())
            {
                HostMessage userAttr = (HostMessage)Attribute.GetCustomAttribute(propertyInfo, typeof(HostMessage));
                if (userAttr == null)
                    continue;

                // A null value becomes all spaces. With Length 10, "AB" gives "AB" and eight
                // spaces; with Length 2, "ABC" gives "AB".
                byte[] text = Encoding.Default.GetBytes((string)propertyInfo.GetValue(source, null) ?? string.Empty);
                for (int i = 0; i < userAttr.Length; i++)
                    body.Add(i < text.Length ? text[i] : (byte)0x20);
            }
        }

        public void RecvParsingSocketMessage(ref RecvSocketMessage recvSocketMessage, byte[] frame)
        {
            // The body starts at 5, so with LEN "0042" end is 47, the ETX index.
            int end = 5 + int.Parse(Encoding.ASCII.GetString(frame, 1, 4)); // ETX 위치
            // ReadFields returns where the header stopped, and the message fields continue from
            // there.
            int offset = ReadFields(recvSocketMessage.GetType().GetProperty("Smh").GetValue(recvSocketMessage, null), frame, 5, end);
            ReadFields(recvSocketMessage, frame, offset, end);
        }

        // 필드마다 Length 바이트 (본문이 모자라면 남은 만큼), byte[] 필드(Data)는 바이트 그대로
        private static int ReadFields(object target, byte[] frame, int offset, int end)
        {
            foreach (PropertyInfo propertyInfo in target.GetType().GetProperties())
            {
                HostMessage userAttr = (HostMessage)Attribute.GetCustomAttribute(propertyInfo, typeof(HostMessage));
                if (userAttr == null)
                    continue;

                // The length is clamped to what is left of the body: offset 45, end 47 and Length
                // 10 give 2, and once the body runs out every later field gets 0 bytes.
                int length = Math.Max(0, Math.Min(userAttr.Length, end - offset));
                // byte[] properties are copied raw, so binary data is not changed by text
                // decoding.
                if (propertyInfo.PropertyType == typeof(byte[]))
                {
                    byte[] data = new byte[length];
                    Array.Copy(frame, offset, data, 0, length);
                    propertyInfo.SetValue(target, data, null);
                }
                else
                {
                    propertyInfo.SetValue(target, Encoding.Default.GetString(frame, offset, length), null);
                }
                offset += length;
            }
            return offset;
        }

        public bool WaitForMessage(out byte[] frame, int timeoutMs, bool systemTimerReset)
        {
            // On timeout this returns false and frame is null.
            return messages.TryTake(out frame, timeoutMs);
        }

        public void SendAck()
        {
            // Control codes are sent as three equal bytes, the unit the receive loop reads.
            SendData(new byte[] { ACK, ACK, ACK });
        }

        public void SendCan()
        {
            SendData(new byte[] { CAN, CAN, CAN });
        }

        public bool WaitForEot(int timeoutMs)
        {
            // An EOT that arrived before this call leaves the event set, so the wait returns true
            // at once; each signal releases only one wait.
            return eotEvent.WaitOne(timeoutMs);
        }

        public void Close()
        {
            // Closing the client also ends a receive thread blocked on its stream.
            tcpClient?.Close(); // 스트림도 함께 닫힘
            stream = null;
            tcpClient = null;
        }
    }
}
