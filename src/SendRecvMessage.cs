/*
 * Defines message layouts and a serial framing layer. HostMessage attributes give each string
 * property a fixed character width, and the Recv and Send classes declare their fields in wire
 * order. SerialComm builds outgoing frames (STX, two-byte big-endian LEN, command, data, ETX, LRC)
 * and writes them with SendData. It also reassembles incoming bytes into frames and raises them
 * through its DataReceived event. A received frame can be classified by GetControlResponseType or
 * cut into a RecvSerialMessage subclass by RecvParingSerialMessage. P1DownloadSession gathers
 * RecvP1Message blocks by their header block number and, once every block is present, writes their
 * data to one file in block order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using System.IO.Ports;
using System.Drawing.Printing;
using System.IO;
using System.Reflection;

namespace AlraDex
{
    /// <summary>
    /// Attached to message properties to give each field its width. RecvParingSerialMessage reads
    /// only Length, so InitialByte and Varialble are carried as data and do not change how anything
    /// in this file is parsed.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public class HostMessage : Attribute
    {
        /// <summary>
        /// Describes a fixed-width field. Length is the character count the parser consumes.
        /// Varialble marks fields flagged as variable, but RecvParingSerialMessage always takes
        /// exactly Length characters.
        /// </summary>
        private byte initialByte;
        private int length;
        private bool varialble;

        public byte InitialByte
        {
            get { return initialByte; }
            set { initialByte = value; }
        }

        public int Length
        {
            get { return length; }
            set { length = value; }
        }

        public bool Varialble
        {
            get { return varialble; }
            set { varialble = value; }
        }
    }


/// <summary>
/// Fixed-width header that the P0 and P1 messages hold through their Smh property. The declared
/// widths add up to 39 characters (2+1+1+10+10+1+7+7). TotalBlockNo and BlockNo are kept as text
/// and turned into numbers by P1DownloadSession.
/// </summary>
public class SocketMessageHeader
{
    [HostMessage(InitialByte = 0x02, Length = 2)]
    public string CommandId
    {
        get { return commandId; }
        set { commandId = value; }
    }

    /// <summary>
    /// 수신, 송신 구분
    /// </summary>
    [HostMessage(InitialByte = 0x02, Length = 1)]
    public string IsSendRecv
    {
        get { return isSendRecv; }
        set { isSendRecv = value; }
    }


    /// <summary>
    /// 자동(Y) , 수동(N)
    /// </summary>
    [HostMessage(InitialByte = 0x02, Length = 1)]
    public string IsManualAuto
    {
        get { return isManualAuto; }
        set { isManualAuto = value; }
    }

    /// <summary>
    /// 단말기 시리얼 번호
    /// </summary>
    [HostMessage(InitialByte = 0x02, Length = 10)]
    public string TermSerialNo
    {
        get { return termSerialNo; }
        set { termSerialNo = value; }
    }

    [HostMessage(InitialByte = 0x02, Length = 10)]
    public string TermNo
    {
        get { return termNo; }
        set { termNo = value; }
    }

    [HostMessage(InitialByte = 0x02, Length = 1)]
    public string PacketSize
    {
        get { return packetSize; }
        set { packetSize = value; }
    }

    /// <summary>
    /// P1DownloadSession trims this seven-character text before parsing it, so "0000012" and " 12"
    /// both read as 12. Blank or non-numeric text reads as 0, which Start rejects.
    /// </summary>
    [HostMessage(InitialByte = 0x03, Length = 7)]
    public string TotalBlockNo
    {
        get { return totalBlockNo; }
        set { totalBlockNo = value; }
    }

    [HostMessage(InitialByte = 0x03, Length = 7)]
    public string BlockNo
    {
        get { return blockNo; }
        set { blockNo = value; }
    }

    // ---- Private Member ---
    private string commandId = string.Empty;
    private string isSendRecv = string.Empty;
    private string isManualAuto = string.Empty;
    private string termSerialNo = string.Empty;
    private string termNo = string.Empty;
    private string packetSize = string.Empty;
    private string totalBlockNo = string.Empty;
    private string blockNo = string.Empty;
}


/// <summary>
/// Collects RecvP1Message payloads keyed by the header block number and writes them end to end in
/// block order. Every read or write of the block map happens under _sync, so AddBlock can run on a
/// receive thread while another thread polls the counters. A session can only be created through
/// Start, which fixes TotalBlocks from the first message and stores that message's block too.
/// </summary>
public sealed class P1DownloadSession 
{
    private readonly object _sync = new object();
    /// <summary>
    /// Maps block number to payload. SaveToFile expects the numbers 1 to TotalBlocks, and each
    /// value is the message's own Data array as assigned in AddBlock.
    /// </summary>
    private readonly SortedDictionary<int, byte[]> _blocks = new SortedDictionary<int, byte[]>();

    public int TotalBlocks { get; private set; }
    public int ReceivedBlocksCount { get { lock (_sync) return _blocks.Count; } }
    /// <summary>
    /// Recomputed on every read by summing all stored payload lengths, widened to long so a large
    /// total cannot overflow int.
    /// </summary>
    public long ReceivedBytes { get { lock (_sync) return _blocks.Values.Sum(b => (long)b.Length); } }
    /// <summary>
    /// This compares counts only. A block numbered above TotalBlocks still counts, so this can be
    /// true while some number in 1..TotalBlocks is absent, which is why SaveToFile also checks each
    /// number.
    /// </summary>
    public bool IsComplete { get { lock (_sync) return TotalBlocks > 0 && _blocks.Count == TotalBlocks; } }

    private P1DownloadSession(int totalBlocks) { TotalBlocks = totalBlocks; }

    /// <summary>
    /// Throws when the first message's TotalBlockNo is blank, zero, negative or not a number, and
    /// AddBlock throws when its BlockNo is unusable. A returned session therefore always holds at
    /// least one block. The first block does not have to be block 1.
    /// </summary>
    public static P1DownloadSession Start(RecvP1Message first)
    {
        if (first == null) throw new ArgumentNullException("first");
        int total = TryParseInt(first.Smh.TotalBlockNo);
        if (total <= 0) throw new InvalidOperationException("총 블록 수를 파악할 수 없습니다.");
        var s = new P1DownloadSession(total);
        // The results are discarded because a fresh session is empty and cannot report a duplicate
        // here.
        s.AddBlock(first, out _, out _);
        return s;
    }

    /// <summary>
    /// Returns true when the block was stored. It returns false with duplicate set when that number
    /// is already present; the block already held is then kept and the new payload dropped.
    /// Example: adding blocks 1, 2 and then 2 again returns true, true, false. A null Smh or an
    /// unparsable BlockNo throws before the lock is taken, and a null Data is stored as an empty
    /// block that adds nothing to the file.
    /// </summary>
    public bool AddBlock(RecvP1Message msg, out int blockNo, out bool duplicate)
    {
        if (msg == null) throw new ArgumentNullException("msg");
        blockNo = TryParseInt(msg.Smh?.BlockNo);
        if (blockNo <= 0) throw new InvalidOperationException("블록 번호를 파악할 수 없습니다.");
        var data = msg.Data ?? new byte[0];

        lock (_sync)
        {
            duplicate = _blocks.ContainsKey(blockNo);
            if (duplicate) return false;
            _blocks[blockNo] = data;     // SortedDictionary → 키 오름차순 보장
            return true;
        }
    }

    /// <summary>
    /// Requires every block 1..TotalBlocks and no others, since the count must equal TotalBlocks.
    /// Payloads are written back to back with nothing between them, so the file length equals
    /// ReceivedBytes. FileMode.Create replaces any file already at path.
    /// </summary>
    public void SaveToFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("유효한 파일 경로가 아닙니다.", "path");

        byte[][] ordered;
        lock (_sync)
        {
            // IsComplete and ReceivedBlocksCount take _sync again. Monitor locks are reentrant on
            // the same thread, so this nested locking does not block.
            if (!IsComplete) throw new InvalidOperationException(string.Format("아직 완료되지 않았습니다. {0}/{1}", ReceivedBlocksCount, TotalBlocks));
            for (int i = 1; i <= TotalBlocks; i++)
                if (!_blocks.ContainsKey(i)) throw new InvalidOperationException(string.Format("블록 {0}가 누락되었습니다.", i));

            // The payload list is captured inside the lock so that the directory creation and file
            // write below run without holding it.
            ordered = _blocks.OrderBy(kv => kv.Key).Select(kv => kv.Value).ToArray();
        }

        // Path.GetDirectoryName returns null for a root path, in which case "." is passed. That
        // directory already exists, so the call does nothing.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".");
        using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            foreach (var b in ordered) fs.Write(b, 0, b.Length);
        }
    }

    /// <summary>
    /// Returns 0 for null, blank, non-numeric or out-of-range text, because int.TryParse fails on
    /// overflow. Callers reject anything at or below zero, so 0 and negative values such as "-3"
    /// both count as invalid.
    /// </summary>
    private static int TryParseInt(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return 0;
        int v; return int.TryParse(s.Trim(), out v) ? v : 0;
    }
}


/// <summary>
/// 기본 형태의 수신 Class
/// </summary>

public class RecvSerialMessage
{
}

/// <summary>
/// Filled by RecvParingSerialMessage, which gives each property the next Length characters of the
/// decoded text. The widths here sum to 190 characters (2+1+3+10+2+15+30+30+30+30+1+8+8+20).
/// </summary>
public class RecvB9Message : RecvSerialMessage
{


    /// <summary>
    /// Data length (Data 영역 길이만 count 함)
    /// </summary>
    [HostMessage(InitialByte = 0x03, Length = 2)]
    public string DataLength
    {
        get { return dataLength; }
        set { dataLength = value; }
    }


    /// <summary>
    /// Command ID
    /// </summary>
    [HostMessage(InitialByte = 0x03, Length = 1)]
    public string CommandId
    {
        get { return commandId; }
        set { commandId = value; }
    }

    /// <summary>
    /// Model Code
    /// </summary>
    [HostMessage(InitialByte = 0x02, Length = 3)]
    public string ModelCode
    {
        get { return modelCode; }
        set { modelCode = value; }
    }


    /// <summary>
    /// 모델명
    /// </summary>
    [HostMessage(InitialByte = 0x02, Length = 10)]
    public string ModelName
    {
        get { return modelName; }
        set { modelName = value; }
    }

    /// <summary>
    /// Program Information
    /// </summary>
    [HostMessage(InitialByte = 0x02, Length = 2)]
    public string ProgramInfo
    {
        get { return programInfo; }
        set { programInfo = value; }
    }

    /// <summary>
    /// Program Version
    /// </summary>
    [HostMessage(InitialByte = 0x02, Length = 15)]
    public string ProgramVersion
    {
        get { return programVersion; }
        set { programVersion = value; }
    }


    [HostMessage(InitialByte = 0x02, Length = 30)]
    public string CurnalVersion
    {
        get { return curnalVersion; }
        set { curnalVersion = value; }
    }


    [HostMessage(InitialByte = 0x02, Length = 30)]
    public string AppVersion
    {
        get { return appVersion; }
        set { appVersion = value; }
    }

    [HostMessage(InitialByte = 0x02, Length = 30)]
    public string RfVersion
    {
        get { return rfVersion; }
        set { rfVersion = value; }
    }

    [HostMessage(InitialByte = 0x02, Length = 30)]
    public string SerailNo
    {
        get { return serailNo; }
        set { serailNo = value; }
    }


    [HostMessage(InitialByte = 0x02, Length = 1)]
    public string InterType
    {
        get { return interType; }
        set { interType = value; }
    }

    /// <summary>
    /// Program BuildDate. YYYYMMDD
    /// </summary>
    [HostMessage(InitialByte = 0x02, Length = 8)]
    public string ProgramBuildDate
    {
        get { return programBuildDate; }
        set { programBuildDate = value; }
    }

    /// <summary>
    /// UpgradeDate. YYYYMMDD
    /// </summary>
    [HostMessage(InitialByte = 0x02, Length = 8)]
    public string UpgradeDate
    {
        get { return upgradeDate; }
        set { upgradeDate = value; }
    }


    /// <summary>
    /// 기타정보
    /// </summary>
    [HostMessage(InitialByte = 0x02, Length = 20)]
    public string EtcInfo
    {
        get { return etcInfo; }
        set { etcInfo = value; }
    }

    // ---- Private Member ---

    private string dataLength = string.Empty;
    private string commandId = string.Empty;
    private string modelCode = string.Empty;
    private string modelName = string.Empty;
    private string programInfo = string.Empty;
    private string programVersion = string.Empty;
    private string curnalVersion = string.Empty;
    private string appVersion = string.Empty;
    private string rfVersion = string.Empty;
    private string serailNo = string.Empty;
    private string interType = string.Empty;
    private string programBuildDate = string.Empty;
    private string upgradeDate = string.Empty;
    private string etcInfo = string.Empty;
}


/// <summary>
/// 기본 형태의 수신 Class
/// </summary>

public class RecvSocketMessage
{
   
}

/// <summary>
/// After the header, one-character separators Fs1 to Fs5 alternate with value fields. The widths
/// after the header total 1+2+1+33+1+150+1+800+1+850 = 1840 characters.
/// </summary>
public class RecvP0Message : RecvSocketMessage
{
    public SocketMessageHeader Smh
    {
        get { return smh; }
        set { smh = value; }
    }


    [HostMessage(InitialByte = 0x02, Length = 1)]
    public string Fs1
    {
        get { return fs1; }
        set { fs1 = value; }
    }


    [HostMessage(InitialByte = 0x02, Length = 2)]
    public string RecvCode
    {
        get { return recvCode; }
        set { recvCode = value; }
    }

    [HostMessage(InitialByte = 0x02, Length = 1)]
    public string Fs2
    {
        get { return fs2; }
        set { fs2 = value; }
    }


    /// <summary>
    /// View Message
    /// </summary>
    [HostMessage(InitialByte = 0x02, Length = 33, Varialble = true)]
    public string ViewMessage
    {
        get { return viewMessage; }
        set { viewMessage = value; }
    }

    [HostMessage(InitialByte = 0x02, Length = 1)]
    public string Fs3
    {
        get { return fs3; }
        set { fs3 = value; }
    }


    [HostMessage(InitialByte = 0x02, Length = 150, Varialble = true)]
    public string ProgramType
    {
        get { return programType; }
        set { programType = value; }
    }

    [HostMessage(InitialByte = 0x02, Length = 1)]
    public string Fs4
    {
        get { return fs4; }
        set { fs4 = value; }
    }


    [HostMessage(InitialByte = 0x02, Length = 800, Varialble = true)]
    public string ProgramTypeVersion
    {
        get { return programTypeVersion; }
        set { programTypeVersion = value; }
    }

    [HostMessage(InitialByte = 0x02, Length = 1)]
    public string Fs5
    {
        get { return fs5; }
        set { fs5 = value; }
    }


    [HostMessage(InitialByte = 0x02, Length = 850, Varialble = true)]
    public string ProgramTypeName
    {
        get { return programTypeName; }
        set { programTypeName = value; }
    }





    // ---- Private Member ---
    private SocketMessageHeader smh = new SocketMessageHeader();

    private string fs1 = string.Empty;
    private string recvCode = string.Empty;
    private string fs2 = string.Empty;
    private string viewMessage = string.Empty;
    private string fs3 = string.Empty;
    private string programType = string.Empty;
    private string fs4 = string.Empty;
    private string programTypeVersion = string.Empty;
    private string fs5 = string.Empty;
    private string programTypeName = string.Empty;


}

/// <summary>
/// Its Smh header supplies the TotalBlockNo and BlockNo that P1DownloadSession keys on. Data is the
/// payload that session writes to the file.
/// </summary>
public class RecvP1Message : RecvSocketMessage
{
    public SocketMessageHeader Smh
    {
        get { return smh; }
        set { smh = value; }
    }


    [HostMessage(InitialByte = 0x02, Length = 1)]
    public string Fs1
    {
        get { return fs1; }
        set { fs1 = value; }
    }

    [HostMessage(InitialByte = 0x02, Length = 1)]
    public string IsInrowData
    {
        get { return isInrowData; }
        set { isInrowData = value; }
    }

    [HostMessage(InitialByte = 0x02, Length = 1)]
    public string Fs2
    {
        get { return fs2; }
        set { fs2 = value; }
    }


    [HostMessage(InitialByte = 0x02, Length = 2)]
    public string RecvCode
    {
        get { return recvCode; }
        set { recvCode = value; }
    }

    [HostMessage(InitialByte = 0x02, Length = 1)]
    public string Fs3
    {
        get { return fs3; }
        set { fs3 = value; }
    }


    /// <summary>
    /// View Message
    /// </summary>
    [HostMessage(InitialByte = 0x02, Length = 33, Varialble = true)]
    public string ViewMessage
    {
        get { return viewMessage; }
        set { viewMessage = value; }
    }

    [HostMessage(InitialByte = 0x02, Length = 1)]
    public string Fs4
    {
        get { return fs4; }
        set { fs4 = value; }
    }


    [HostMessage(InitialByte = 0x02, Length = 15, Varialble = true)]
    public string ReqProgramVer
    {
        get { return reqProgramVer; }
        set { reqProgramVer = value; }
    }

    [HostMessage(InitialByte = 0x02, Length = 1)]
    public string Fs5
    {
        get { return fs5; }
        set { fs5 = value; }
    }


    /// <summary>
    /// Data 
    /// </summary>
    [HostMessage(InitialByte = 0x02, Length = 4000, Varialble = true)]
    public byte[] Data
    {
        get { return data; }
        set { data = value; }
    }

    
    // ---- Private Member ---
    private SocketMessageHeader smh = new SocketMessageHeader();

    private string fs1 = string.Empty;          //데이터 구분은 있으나 이후 데이터는 다른 Message와 동일하여
    private string isInrowData = string.Empty;  //isInrowData은 통합  RecvP1Message: 나누기 위해 추가 함
    private string fs2 = string.Empty;
    private string recvCode = string.Empty;  
    private string fs3 = string.Empty;
    private string viewMessage = string.Empty;
    private string fs4 = string.Empty;
    private string reqProgramVer = string.Empty;
    private string fs5 = string.Empty;
    /// <summary>
    /// Starts as an empty array, so a message whose Data is never set contributes a zero-length
    /// block rather than a null.
    /// </summary>
    private byte[] data = new byte[0];



}


/// <summary>
/// 기본 형태의 송신 Class
/// </summary>
public class SendSocketMessage
{
}

/// <summary>
/// FS1 starts as the ASCII file separator character 0x1C, so a new message already carries its
/// separator and callers fill in the header and TermCode.
/// </summary>
public class SendP0Message : SendSocketMessage
{
    public SocketMessageHeader Smh
    {
        get { return smh; }
        set { smh = value; }
    }

    /// <summary>
    /// FS1
    /// </summary>
    [HostMessage(InitialByte = 0x02, Length = 1)]
    public string FS1
    {
        get { return fs1; }
        set { fs1 = value; }
    }

    /// <summary>
    /// 단말기 Code
    /// </summary>
    [HostMessage(InitialByte = 0x02, Length = 3)]
    public string TermCode
    {
        get { return termCode; }
        set { termCode = value; }
    }


    // ---- Private Member ---
    private SocketMessageHeader smh = new SocketMessageHeader();

    private string fs1 = "\x1C";
    private string termCode = string.Empty;

}


/// <summary>
/// FS1 and Fs2 both start as the ASCII separator 0x1C, so a new message already carries both
/// separators.
/// </summary>
public class SendP1Message : SendSocketMessage
{
    public SocketMessageHeader Smh
    {
        get { return smh; }
        set { smh = value; }
    }

    /// <summary>
    /// FS1
    /// </summary>
    [HostMessage(InitialByte = 0x02, Length = 1)]
    public string FS1
    {
        get { return fs1; }
        set { fs1 = value; }
    }

    /// <summary>
    /// 단말기 Code
    /// </summary>
    [HostMessage(InitialByte = 0x02, Length = 3)]
    public string TermCode
    {
        get { return termCode; }
        set { termCode = value; }
    }

    [HostMessage(InitialByte = 0x02, Length = 2)]
    public string ProgramType
    {
        get { return programType; }
        set { programType = value; }
    }

    [HostMessage(InitialByte = 0x02, Length = 15, Varialble = true)]
    public string NowProgramVer
    {
        get { return nowProgramVer; }
        set { nowProgramVer = value; }
    }

    /// <summary>
    /// FS2
    /// </summary>
    [HostMessage(InitialByte = 0x02, Length = 1)]
    public string Fs2
    {
        get { return fs2; }
        set { fs2 = value; }
    }


    [HostMessage(InitialByte = 0x02, Length = 15, Varialble = true)]
    public string ReqProgramVer
    {
        get { return reqProgramVer; }
        set { reqProgramVer = value; }
    }




    // ---- Private Member ---
    private SocketMessageHeader smh = new SocketMessageHeader();

    private string fs1 = "\x1C" ;
    private string termCode = string.Empty;
    private string programType = string.Empty;
    private string nowProgramVer = string.Empty;
    private string fs2 = "\x1C";
    private string reqProgramVer = string.Empty;
    
  
}

/// <summary>
/// 업데이트 시작 전문 (0xAF Start)
/// </summary>
public class SendAFStartMessage
{
    /// <summary>
    /// SendMakeAFStartMessage sends only two characters of this. A shorter value is padded with
    /// spaces, and null or empty is sent as two spaces.
    /// </summary>
    public string VanId { get; set; }
    /// <summary>
    /// Copied as a single raw byte into the speed position of the start frame;
    /// SendMakeAFStartMessage does not check or convert it.
    /// </summary>
    public byte CommSpeed { get; set; }
}

/// <summary>
/// 업데이트 블록 전문 (0xAF)
/// </summary>
public class SendAFUpdateMessage
{
    public FirmwareUpdateType MType { get; set; }
    public FirmwareUpdateSubType SType { get; set; }
    public string Total { get; set; }
    public string Index { get; set; }
    public byte[] Data { get; set; }
}

public enum FirmwareUpdateType : byte
{
    Firmware = 0x01
}

public enum FirmwareUpdateSubType : byte
{
    None = 0x00
}

/// <summary>
/// 제어 응답 (CMD 위치의 코드). 0xBC는 ENQ이자 UpdateComplete: 같은 값의 두 이름
/// </summary>
public enum ControlResponseType : byte
{
    EOT = 0x04,
    ACK = 0x06,
    NAK = 0x15,
    ESC = 0x1B,
    ENQ = 0xBC,
    UpdateComplete = ENQ
}

/// <summary>
/// Owns one SerialPort set to 8 data bits, no parity, one stop bit and no flow control. Incoming
/// bytes are reassembled in buffer, and each complete frame, without its LRC, is handed out through
/// DataReceived. Outgoing frames come from the SendMake methods and are written with SendData,
/// which sends nothing until Open has succeeded.
/// </summary>
public class SerialComm
{
    private SerialPort serialPort;
    /// <summary>
    /// Supplies CalculateLRC for every frame this class builds.
    /// </summary>
    private HelperFunction helperFunction = new HelperFunction();
    /// <summary>
    /// This holds received bytes across DataReceived events until a complete STX..LRC frame has
    /// arrived.
    /// </summary>
    private List<byte> buffer = new List<byte>(); // 데이터 수신 버퍼

    // ------------------------------------------------------------------------------------------------------------		
    /// <summary>
    /// 데이터 수신 이벤트
    /// </summary>
    // ------------------------------------------------------------------------------------------------------------			    
    public event Action<byte[]> DataReceived; // 수신된 데이터를 전달하는 이벤트

    // ------------------------------------------------------------------------------------------------------------		
    /// <summary>
    /// 생성자
    /// </summary>
    // ------------------------------------------------------------------------------------------------------------		    
    public SerialComm(string portName, int baudRate = 9600)
    {
        // The port is only configured here; nothing is sent or received until Open succeeds.
        serialPort = new SerialPort
        {
            PortName = portName,      // 포트 이름 (예: "COM1")
            BaudRate = baudRate,      // 보드레이트 설정
            Parity = Parity.None,     // 패리티 비트 설정
            DataBits = 8,             // 데이터 비트 수
            StopBits = StopBits.One,  // 스톱 비트 설정
            Handshake = Handshake.None // 흐름 제어 설정
        };

        // 데이터 수신 이벤트 핸들러 등록
        serialPort.DataReceived += SerialPort_DataReceived;
    }

    // ------------------------------------------------------------------------------------------------------------		
    /// <summary>
    /// Port 상태 함수
    /// </summary>
    // ------------------------------------------------------------------------------------------------------------		    
    public bool IsOpen
    {
        get { return serialPort != null && serialPort.IsOpen; }
    }

    // ------------------------------------------------------------------------------------------------------------		
    /// <summary>
    /// Port Name
    /// </summary>
    // ------------------------------------------------------------------------------------------------------------		  
    public string GetPortName()
    {
        return serialPort?.PortName ?? string.Empty;
    }

    // ------------------------------------------------------------------------------------------------------------		
    /// <summary>
    /// Port BaudRate
    /// </summary>
    // ------------------------------------------------------------------------------------------------------------	
    public int GetBaudRate()
    {
        return serialPort?.BaudRate ?? 0;
    }

    // ------------------------------------------------------------------------------------------------------------		
    /// <summary>
    /// Port Open
    /// </summary>
    // ------------------------------------------------------------------------------------------------------------	
    public bool Open()
    {
        // Returns true only when this call opened the port. An already open port and a failed open
        // both return false, and the failure's message goes to the console instead of being
        // thrown.
        try
        {
            if (!serialPort.IsOpen)
            {
                serialPort.Open(); // 포트 열기
                return true;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("포트 열기 오류: " + ex.Message);
        }

        return false;
    }

    // ------------------------------------------------------------------------------------------------------------		
    /// <summary>
    /// Port Close
    /// </summary>
    // ------------------------------------------------------------------------------------------------------------	
    public void Close()
    {
        if (serialPort.IsOpen)
        {
            serialPort.Close(); // 포트 닫기
        }
    }

    // ------------------------------------------------------------------------------------------------------------		
    /// <summary>
    /// 송신
    /// </summary>
    // ------------------------------------------------------------------------------------------------------------	
    public void SendData(byte[] data)
    {
        // While the port is closed the bytes are dropped without any error, so the caller gets no
        // sign that nothing was sent. A null array throws when its Length is read.
        if (serialPort.IsOpen)
        {
            serialPort.Write(data, 0, data.Length);
        }
    }

    // ------------------------------------------------------------------------------------------------------------		
    /// <summary>
    /// 수신
    /// </summary>
    // ------------------------------------------------------------------------------------------------------------	
    private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        // SerialPort raises this on a worker thread, not the UI thread, so DataReceived handlers
        // run there too, and any handler that touches WinForms controls has to marshal to the UI
        // thread. Each call appends whatever bytes are waiting to buffer and then cuts out as many
        // complete frames as the buffer holds.
        try
        {
            int bytesToRead = serialPort.BytesToRead;
            byte[] incomingBytes = new byte[bytesToRead];
            serialPort.Read(incomingBytes, 0, bytesToRead);

            // 수신된 데이터를 버퍼에 추가
            buffer.AddRange(incomingBytes);

            // STX ~ ETX 패턴 확인
            while (buffer.Count > 0 && buffer.Contains(0x02) && buffer.Contains(0x03))
            {
                // The first 0x02 is taken as the frame start, and any bytes before it are removed
                // together with the frame. The loop only runs while some 0x03 byte is in the
                // buffer, so no frame is cut before such a byte arrives.
                int stxIndex = buffer.IndexOf(0x02);
                // LEN (the two bytes after STX, big-endian) counts CMD through ETX, so the ETX sits
                // at stxIndex + 2 + LEN and the LRC right after it. A 0x03 inside LEN or the data is
                // not the frame end.
                int etxIndex = buffer.Count > stxIndex + 2 ? stxIndex + 2 + (buffer[stxIndex + 1] << 8 | buffer[stxIndex + 2]) : -1;

                // Example: with STX at 0 and LEN bytes 0x00 0x03, ETX is at index 5 and LRC at 6,
                // so the buffer needs at least 7 bytes. The event then gets bytes 0..5, six bytes
                // with no LRC, and all 7 are removed.
                if (stxIndex >= 0 && etxIndex > stxIndex && buffer.Count > etxIndex + 1)
                {
                    // STX ~ ETX 패턴 추출
                    byte[] validPacket = buffer.GetRange(stxIndex, etxIndex - stxIndex + 1).ToArray();

                    // 처리된 패턴을 LRC까지 버퍼에서 제거
                    buffer.RemoveRange(0, etxIndex + 2);

                    // 이벤트 호출
                    DataReceived?.Invoke(validPacket);
                }
                else
                {
                    // This is reached while the frame has not fully arrived (up to its LRC). The
                    // loop stops, and the bytes stay in the buffer for the next event.
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            // Errors are written to the console and swallowed, including exceptions thrown by
            // DataReceived handlers. Any frames still in buffer then wait until the next bytes
            // arrive.
            Console.WriteLine("데이터 수신 오류: " + ex.Message);
        }
    }


    // ------------------------------------------------------------------------------------------------------------		
    /// <summary>
    /// Serial Message Send
    /// </summary>
    /// <param name="commandID"></param>
    /// <param name="data"></param>
    /// <returns></returns>
    // ------------------------------------------------------------------------------------------------------------	
    public byte[] SendMakeSerialMessage(byte commandID, byte[] data)
    {
        // 데이터 길이 계산 (LEN = Command + Data + ETX)
        int dataLength = data != null ? data.Length : 0;
        // Example: three data bytes give LEN 5 (0x00 0x05) and a 9-byte message of STX, 00, 05,
        // CMD, the three data bytes, ETX and LRC. Null data is treated as empty, giving LEN 2 and
        // a 6-byte frame.
        int lenField = 1 + dataLength + 1; // Command + Data + ETX

        // LEN 필드 상위, 하위 바이트 계산
        byte lenHigh = (byte)((lenField >> 8) & 0xFF);
        byte lenLow = (byte)(lenField & 0xFF);

        // 메시지 배열 초기화 (STX + LEN + Command + Data + ETX + LRC)
        byte[] message = new byte[1 + 1 + 1 + 1 + dataLength + 1 + 1];
        message[0] = 0x02; // STX
        message[1] = lenHigh; // LEN High
        message[2] = lenLow;  // LEN Low
        message[3] = commandID; // Command ID

        // Data 복사
        if (data != null)
        {
            Array.Copy(data, 0, message, 4, data.Length);
        }

        // ETX 추가
        message[message.Length - 2] = 0x03;

        // LRC 계산 및 추가
        message[message.Length - 1] = helperFunction.CalculateLRC(message);

        return message;
    }


    // ------------------------------------------------------------------------------------------------------------		
    /// <summary>
    /// Serial Message Recv
    /// </summary>
    /// <param name="recvSerialData"></param>
    /// <param name="rep_array"></param>
    // ------------------------------------------------------------------------------------------------------------	
    public void RecvParingSerialMessage(ref RecvSerialMessage recvSerialData, byte[] rep_array)
    {
        // Decodes the bytes with Encoding.Default and walks the public properties in the order
        // GetProperties returns them, giving each the next Length characters. Offsets count
        // characters, so they match byte positions only where each byte decodes to one character.
        // Any failure writes to the console and ends parsing, and fields already set keep their
        // values. Failures include text too short for the next field or a property without
        // HostMessage. The ref argument itself is never reassigned.
        try
        {
            string recvBuff = Encoding.Default.GetString(rep_array);
            int lenResult = 0; // substring start index

            foreach (PropertyInfo propertyInfo in recvSerialData.GetType().GetProperties())
            {
                // Example for RecvB9Message: 18 characters fill DataLength through ProgramInfo
                // (2+1+3+10+2). ProgramVersion then needs 15 more, and its Substring throws, which
                // ends the loop through the catch.
                if (recvBuff.Length < lenResult)
                {
                    break;
                }

                propertyInfo.GetValue(recvSerialData, null);

                // A property without HostMessage leaves userAttr null, so the next line throws and
                // parsing stops in the catch.
                HostMessage userAttr = (HostMessage)Attribute.GetCustomAttribute(recvSerialData.GetType().GetProperty(propertyInfo.Name), typeof(HostMessage));
                propertyInfo.SetValue(recvSerialData, recvBuff.Substring(lenResult, userAttr.Length), null);

                lenResult += userAttr.Length;
            }
        }
        catch (Exception e)
        {
            Console.WriteLine(e.Message);
        }
    }


    /// <summary>
    /// Builds the fixed 11-byte start frame: STX, LEN 00 07, CMD 0xAF, two zero bytes, two VanId
    /// bytes, the speed byte, ETX and LRC. LEN counts CMD through ETX. Example: VanId "K" is padded
    /// to "K " and sent as 0x4B 0x20. Encoding.ASCII turns any non-ASCII character into '?', and a
    /// null msg throws.
    /// </summary>
    public byte[] SendMakeAFStartMessage(SendAFStartMessage msg )
    {
        byte[] vanIdBytes = new byte[2];
        if (string.IsNullOrEmpty(msg.VanId))
        {
            vanIdBytes[0] = 0x20; vanIdBytes[1] = 0x20;
        }
        else
        {
            Array.Copy(Encoding.ASCII.GetBytes(msg.VanId.PadRight(2).Substring(0, 2)),
                       vanIdBytes, 2);
        }
        int lenField = 7;
        byte lenHigh = (byte)((lenField >> 8) & 0xFF);
        byte lenLow = (byte)(lenField & 0xFF);

        // The size is STX and the two LEN bytes, then the LEN-counted bytes, then the LRC.
        byte[] msg_total = new byte[3 + lenField + 1];
        int wp = 0;
        msg_total[wp++] = 0x02;               // STX
        msg_total[wp++] = lenHigh;            // LEN[0]
        msg_total[wp++] = lenLow;            // LEN[1]
        msg_total[wp++] = 0xAF;               // CMD
        msg_total[wp++] = 0x00;               // Sub
        msg_total[wp++] = 0x00;               // app+lib
        msg_total[wp++] = vanIdBytes[0];      // VanId[0]
        msg_total[wp++] = vanIdBytes[1];      // VanId[1]
        msg_total[wp++] = msg.CommSpeed;      // Speed

        msg_total[wp++] = 0x03; 
        // CalculateLRC is handed the whole array while its last slot still holds zero.
        // SendMakeSerialMessage, SendMakeAFUpdateMessage and SendMakeEOTMessage compute their LRC
        // the same way.
        msg_total[wp] = helperFunction.CalculateLRC(msg_total);
        return msg_total;
    }

    /// <summary>
    /// Builds one 0xAF block frame of 24 bytes plus the data. CMD is followed by MType, SType,
    /// eight ASCII characters of Total, eight of Index, the data, ETX and LRC. Example: Total "12"
    /// and Index "3" go out as "00000012" and "00000003". A value longer than eight keeps its first
    /// eight characters, so "123456789" becomes "12345678", and a null Total or Index throws.
    /// </summary>
    public byte[] SendMakeAFUpdateMessage(SendAFUpdateMessage msg)
    {
        // ---------- 고정 길이 준비 ----------
        string totalStr = msg.Total.PadLeft(8, '0').Substring(0, 8);
        string indexStr = msg.Index.PadLeft(8, '0').Substring(0, 8);
        byte[] totalBytes = Encoding.ASCII.GetBytes(totalStr);
        byte[] indexBytes = Encoding.ASCII.GetBytes(indexStr);

        int dataLen = msg.Data?.Length ?? 0;
        // LEN counts CMD through ETX, as in SendMakeSerialMessage: the terms below count the LRC
        // in place of CMD, which gives the same number. For example, 100 data bytes give LEN 120
        // and a 124-byte message.
        int lenField = 1 + 1 + 8 + 8 + dataLen + 1 + 1;  // MT(1)+ST(1)+Total(8)+Index(8)+Data+ETX(1)+LRC(1)

        byte lenHigh = (byte)((lenField >> 8) & 0xFF);
        byte lenLow = (byte)(lenField & 0xFF);

        byte[] msg_total = new byte[3 + lenField + 1];
        int wp = 0;
        msg_total[wp++] = 0x02;                   // STX
        msg_total[wp++] = lenHigh;
        msg_total[wp++] = lenLow;
        msg_total[wp++] = 0xAF;                   // CMD
        msg_total[wp++] = (byte)msg.MType;          // Sub1
        msg_total[wp++] = (byte)msg.SType;          // Sub2

        Array.Copy(totalBytes, 0, msg_total, wp, 8); wp += 8;
        Array.Copy(indexBytes, 0, msg_total, wp, 8); wp += 8;

        // Data starts at offset 22; with no data, ETX lands there directly after Index.
        if (dataLen > 0)
        {
            Array.Copy(msg.Data, 0, msg_total, wp, dataLen);
            wp += dataLen;
        }

        msg_total[wp++] = 0x03;                   // ETX
        msg_total[wp] = helperFunction.CalculateLRC(msg_total);
        return msg_total;
    }


    /// <summary>
    /// Returns the same six bytes on every call: STX, 00 02, EOT 0x04, ETX and LRC. LEN 2 covers
    /// the EOT command byte and ETX.
    /// </summary>
    public byte[] SendMakeEOTMessage()
    {
        const int lenField = 0x02;

        byte lenHigh = (byte)((lenField >> 8) & 0xFF);
        byte lenLow = (byte)(lenField & 0xFF);

        byte[] msg_total = new byte[6];     // STX + LEN(2) + EOT + ETX + LRC
        int wp = 0;

        msg_total[wp++] = 0x02;   // STX
        msg_total[wp++] = lenHigh;
        msg_total[wp++] = lenLow;
        msg_total[wp++] = 0x04;   // EOT
        msg_total[wp++] = 0x03;   // ETX
        msg_total[wp] = helperFunction.CalculateLRC(msg_total); // LRC

        return msg_total;
    }




    /// <summary>
    /// Expects a frame as DataReceived delivers it, with STX first and the LRC already removed. A
    /// six-byte control frame such as the one SendMakeEOTMessage builds therefore arrives as five
    /// bytes, the minimum accepted. Only the CMD byte at index 3 is read, and LEN is ignored. 0xBC
    /// comes back as ENQ, which equals UpdateComplete. Any other command, including a data frame's,
    /// returns null, as do null input and input shorter than five bytes.
    /// </summary>
    public ControlResponseType? GetControlResponseType(byte[] data)
    {
        if (data == null || data.Length < 5) return null;

        byte cmd = data[3];   // ACK / NAK / EOT 등 실제 코드 위치
        switch (cmd)
        {
            case 0x06: return ControlResponseType.ACK;
            case 0x15: return ControlResponseType.NAK;
            case 0x04: return ControlResponseType.EOT;
            case 0xBC: return ControlResponseType.ENQ;
            case 0x1B: return ControlResponseType.ESC;
            default:   return null;
        }
    }
}


}
