/*
 * Connects to a reader over a serial port, checks it with an A0 message, asks it for device
 * information through A9/B9, and then updates its firmware either from a chosen local file or from
 * a package downloaded from a TMS server. Button handlers start the long work on Task.Run workers,
 * and those workers log to the list view through this.Invoke. The serial receive handler wakes a
 * waiting worker by storing the control reply in lastControlResponse and setting responseEvent, so
 * each exchange calls PrepareForResponse before sending and WaitForControlResponse after. The TMS
 * path runs the P0 version check, then the P1 block download into a file, then the same
 * RunFirmwareUpdate used for local files. gRecvB9Message, taken from the last B9 reply, supplies
 * the serial number, model code and version those messages need, and upDateEndFlag, set by the
 * stop button, is polled between steps to cancel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics.Eventing.Reader;

namespace AlraDex
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Next row number shown in the first list-view column; it starts at 0, rises by one per
        /// logged line, and also drives the resize done every tenth row.
        /// </summary>
        int count = 0;
        HelperFunction helperFunction = null;
        /// <summary>
        /// Last parsed B9 reply from the reader. It starts as an empty instance rather than null,
        /// so the P0/P1 builders and the version check can read its fields even before any B9 has
        /// arrived.
        /// </summary>
        RecvB9Message gRecvB9Message = new RecvB9Message();
        /// <summary>
        /// Serial link to the reader. A firmware update replaces it with a new instance at the new
        /// baud rate, so code must read this field each time rather than keep its own copy.
        /// </summary>
        SerialComm serialComm = null;
        /// <summary>
        /// TMS server connection, created on the first automatic update and reused afterwards, so
        /// its DataReceived handler is attached only once.
        /// </summary>
        TMSProc tmsProc = null;
        /// <summary>
        /// Download state for the current P1 transfer: cleared at the start of RunP1DownloadFlow,
        /// created from the first good block, and read by the stop button to decide whether a
        /// download is running.
        /// </summary>
        P1DownloadSession p1Session = null;

        // 펌웨어 업데이트 관련 변수
        bool isFirmwareUpdating = false;
        /// <summary>
        /// File that RunFirmwareUpdate reads; set from the text box for a manual update, or to the
        /// download path when a TMS download finishes.
        /// </summary>
        string selectedFirmwarePath = string.Empty;
        /// <summary>
        /// Guards lastControlResponse together with the reset and set of responseEvent, so a reply
        /// stored by the receive handler and the reset done before a new send cannot interleave.
        /// </summary>
        private readonly object responseLock = new object();
        /// <summary>
        /// Manual-reset event: once a reply sets it, it stays signalled until PrepareForResponse
        /// resets it; it starts unsignalled.
        /// </summary>
        private ManualResetEvent responseEvent = new ManualResetEvent(false);
        /// <summary>
        /// Control reply seen since the last PrepareForResponse; null means no reply yet.
        /// </summary>
        private ControlResponseType? lastControlResponse = null;
        private bool enableDetailedLog = false; // 상세 로그 비활성화 플래그 (펌웨어 업데이트 중)
        /// <summary>
        /// Stop request from the stop button. The download and update loops poll it between steps,
        /// and it is cleared when each of them starts and when the update ends.
        /// </summary>
        private bool upDateEndFlag = false;
        public Form1()
        {
            InitializeComponent();
        }

        

        /// <summary>
        /// Fills the port and speed lists, adds the three log columns and picks defaults once the
        /// form loads, before any button can be used.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            helperFunction = new HelperFunction();

            // 리스트뷰 열 포맷 설정 (가로 스크롤을 위해 핵심)
            lv_view.AutoResizeColumns(ColumnHeaderAutoResizeStyle.None);
            
            // 시리얼포트 목록
            String[] seriaPortNames = System.IO.Ports.SerialPort.GetPortNames();
            // With no serial ports a placeholder entry is added, so SelectedIndex = 0 below still
            // has an item; btn_Connect_Click checks for this exact text and does nothing.
            if (seriaPortNames.Length > 0)
                cb_comport.Items.AddRange(seriaPortNames);
            else
                cb_comport.Items.Add("포트없음");

            // 시리얼 통신속도 목록
            cb_baudrate.Items.Add("9600");
            // The order matters: SelectedIndex 1 below picks this entry, 38400, as the default
            // speed.
            cb_baudrate.Items.Add("38400");
            cb_baudrate.Items.Add("57600");
            cb_baudrate.Items.Add("115200");

            // 리스트뷰 컬럼 추가
            lv_view.Columns.Add("no", 50, HorizontalAlignment.Left);
            lv_view.Columns.Add("시간", 150, HorizontalAlignment.Left);
            // Width -2 sizes this last column to its header and stretches it over the rest of the
            // control, leaving room for long message text.
            lv_view.Columns.Add("내용", -2, HorizontalAlignment.Left);

            // 콤보박스 초기화
            cb_comport.SelectedIndex = 0;
            // Index 1 is "38400" in the speed list built above; the port list always has at least
            // one entry, so index 0 is valid there.
            cb_baudrate.SelectedIndex = 1;
            
            // ListView 스크롤 부드럽게 (더블버퍼링 활성화)
            EnableListViewSmoothing();
        }
        
        /// <summary>
        /// ListView 스크롤 부드럽게 설정
        /// </summary>
        private void EnableListViewSmoothing()
        {
            // 더블 버퍼링 활성화로 깜빡임 방지 및 부드러운 스크롤
            try
            {
                // DoubleBuffered is a protected Control property, so it is reached through
                // reflection with NonPublic | Instance binding and switched on for this one
                // ListView; any reflection failure is swallowed and the list works unbuffered.
                System.Reflection.PropertyInfo doubleBufferedProp = typeof(ListView)
                    .GetProperty("DoubleBuffered", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                
                // The lookup returns null if the property cannot be found; buffering is then
                // simply left off.
                if (doubleBufferedProp != null)
                {
                    doubleBufferedProp.SetValue(lv_view, true, null);
                }
                
                lv_view.Scrollable = true;
            }
            catch
            {
                // 실패해도 계속 진행
            }
        }

        /// <summary>
        /// 리스트뷰에 데이터 추가 (UI 스레드에서 호출)
        /// </summary>
        private void SetDataListView(string data)
        {
            // InvokeRequired 제거 - 호출하는 쪽에서 이미 UI 스레드인지 확인했으므로
            // 비동기 호출은 BeginInvoke로 감싸서 사용
            lv_view.BeginUpdate();
            // Must run on the UI thread; workers reach it only through this.Invoke. BeginUpdate
            // and EndUpdate batch the add and any resize into one repaint, and the finally makes
            // sure EndUpdate runs even if adding throws, so the list is never left frozen.
            try
            {
                // Each row holds the number, the local time in the short general format, and the
                // message. The number is read before count is raised, so the first row shows 0.
                ListViewItem item = new ListViewItem(new string[] {
                    count.ToString(),
                    DateTime.Now.ToString("g"),
                    data
                });
                lv_view.Items.Add(item);
                count++;
                
                // 10개마다 컬럼 너비 재조정 (너무 자주 하면 느림)
                if (count % 10 == 0)
                {
                    // Resizing every column to its content is costly, so it runs only when count
                    // reaches a multiple of 10, for example right after the rows numbered 9, 19
                    // and 29.
                    for (int i = 0; i < lv_view.Columns.Count; i++)
                    {
                        lv_view.AutoResizeColumn(i, ColumnHeaderAutoResizeStyle.ColumnContent);
                    }
                }
            }
            finally
            {
                // EnsureVisible on the newest row runs after EndUpdate so the scroll happens on
                // the painted list; Items is never empty there because a row was just added.
                lv_view.EndUpdate();
            }
            
            // 마지막 항목으로 자동 스크롤
            lv_view.Items[lv_view.Items.Count - 1].EnsureVisible();
        }
        
        /// <summary>
        /// ListView 스크롤 조정
        /// </summary>
        private void AdjustListViewScroll()
        {
            // 전체 컬럼 너비 계산
            int totalWidth = 0;
            // Adds up the widths of all columns into totalWidth and then keeps scrolling turned
            // on.
            foreach (ColumnHeader column in lv_view.Columns)
            {
                totalWidth += column.Width;
            }
            
            lv_view.Scrollable = true;
        }

        #region refreshArea
        /// <summary>
        /// Connect and disconnect share one button, and its caption holds the state: "장비연결" means
        /// closed and anything else means open. On connect, the A0 check runs on a worker so the UI
        /// thread stays free for the Invoke calls that the receive handler and the check itself
        /// make.
        /// </summary>
        private void btn_Connect_Click(object sender, EventArgs e)
        {
            tb_readerInfo.Text = string.Empty;

            // The placeholder from OnLoad stands for "no ports", so there is nothing to open.
            if (cb_comport.Text.Equals("포트없음"))
                return;

            // 시리얼포트 열기
            if (btn_Connect.Text.Equals("장비연결"))
            {
                // The speed box is an editable combo box, so typed text that is not a number makes
                // Convert.ToInt32 throw FormatException here.
                serialComm = new SerialComm(cb_comport.Text, Convert.ToInt32(cb_baudrate.Text));
                serialComm.DataReceived += SerialComm_DataReceived;    // 시리얼포트에서 데이터 수신 이벤트 핸들러 등록 (시리얼포트 열기 전에 해야함)
                
                // On failure the port lists stay enabled and the caption stays "장비연결", so the user
                // can pick again.
                if (serialComm.Open())
                {
                    btn_Connect.Text = "장비연결해제";
                    cb_comport.Enabled = false;
                    cb_baudrate.Enabled = false;
                    SetDataListView("포트 연결 성공: " + cb_comport.Text + " (" + cb_baudrate.Text + "bps)");
                    
                    // 포트 연결 성공 후 A0 전문 송신 및 ACK/ESC 대기
                    Task.Run(() =>
                    {
                        // The A0 check blocks for up to 3 seconds waiting for a reply, so it must
                        // not run on the UI thread.
                        SendA0AndWaitResponse();
                    });
                }
                else
                {
                    tb_readerInfo.Text = "포트열기 실패";
                    btn_Connect.Text = "장비연결";
                    return;
                }
            }
            else // 시리얼포트 닫기
            {
                // Closes the current instance but keeps the reference, so later checks such as
                // serialComm.IsOpen read the closed port.
                serialComm.Close();
                tb_readerInfo.Text = "포트닫힘";
                btn_Connect.Text = "장비연결";
                cb_comport.Enabled = true;
                cb_baudrate.Enabled = true;
                SetDataListView("포트 연결 해제");
            }
        }
        
        /// <summary>
        /// A0 전문 송신 후 응답(ACK/ESC) 대기 및 처리
        /// </summary>
        private void SendA0AndWaitResponse()
        {
            // Runs on a worker. It resets the reply slot, sends A0 and then waits; because the
            // reset comes first, a reply that arrives before the wait starts is still seen. ACK
            // leads to an A9 request, while ESC, a timeout or an exception closes the port on the
            // UI thread.
            try
            {
                // 1. 응답 대기 준비
                PrepareForResponse();
                
                // 2. A0 전문 송신
                SendA0SerialMessage();
                this.Invoke(new Action(() =>
                {
                    SetDataListView("A0 전문 송신 - 응답 대기 중...");
                }));
                
                // 3. ACK 또는 ESC 대기 (최대 3초)
                var response = WaitForControlResponse(3000);
                
                // response is null on timeout, and only ACK and ESC have their own branches, so
                // NAK and any other reply type take the timeout branch as well.
                if (response == ControlResponseType.ACK)
                {
                    // ACK 수신 - 정상 사인패드
                    this.Invoke(new Action(() =>
                    {
                        SetDataListView("A0 ACK 수신 - 정상 사인패드");
                    }));
                    
                    // A9 전문 자동 송신 (B9 요청)
                    System.Threading.Thread.Sleep(100);
                    // A9 is sent without waiting for its reply here; the B9 answer is picked up
                    // later by SerialComm_DataReceived, which fills gRecvB9Message and the reader
                    // info box.
                    SendA9SerialMessage();
                }
                else if (response == ControlResponseType.ESC)
                {
                    // ESC 수신 - 비정상 사인패드 또는 연결 실패
                    this.Invoke(new Action(() =>
                    {
                        SetDataListView("A0 ESC 수신 - 비정상 사인패드");
                        MessageBox.Show("정상적인 사인패드가 아닙니다.\n연결을 해제합니다.", "오류", 
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                        // Runs inside the Invoke, so DisconnectPort changes the controls on the UI
                        // thread.
                        DisconnectPort();
                    }));
                }
                else
                {
                    // 타임아웃 - 응답 없음
                    this.Invoke(new Action(() =>
                    {
                        SetDataListView("A0 응답 타임아웃 - 사인패드 응답 없음");
                        MessageBox.Show("사인패드로부터 응답이 없습니다.\n연결을 해제합니다.", "오류", 
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                        DisconnectPort();
                    }));
                }
            }
            catch (Exception ex)
            {
                // 예외 발생
                this.Invoke(new Action(() =>
                {
                    SetDataListView("A0 전문 처리 오류: " + ex.Message);
                    MessageBox.Show("사인패드 연결 확인 중 오류가 발생했습니다.\n" + ex.Message, "오류", 
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    DisconnectPort();
                }));
            }
        }
        
        /// <summary>
        /// 포트 강제 연결 해제
        /// </summary>
        private void DisconnectPort()
        {
            // Closes only a port that is open, so it also works after the port has already closed;
            // the controls are reset either way. It sets control text and logs, so it must run on
            // the UI thread.
            if (serialComm != null && serialComm.IsOpen)
            {
                serialComm.Close();
            }
            tb_readerInfo.Text = "포트닫힘";
            btn_Connect.Text = "장비연결";
            cb_comport.Enabled = true;
            cb_baudrate.Enabled = true;
            SetDataListView("포트 연결 해제");
        }

        // 파일 찾기
        private void btn_findFile_Click(object sender, EventArgs e)
        {
            // The dialog is disposed when the block ends. Only FileInfo is read here; the file
            // contents are loaded when the update starts.
            using (OpenFileDialog openFileDialog = new OpenFileDialog())
            {
                openFileDialog.Title = "펌웨어 파일 선택";
                openFileDialog.Filter = "펌웨어 파일 (*.bin;*.tgz)|*.bin;*.tgz|bin 파일 (*.bin)|*.bin|tgz 파일 (*.tgz)|*.tgz|모든 파일 (*.*)|*.*";
                openFileDialog.FilterIndex = 1; // 기본값: 펌웨어 파일
                openFileDialog.RestoreDirectory = true; // 이전 디렉토리 기억
                openFileDialog.Multiselect = false; // 단일 파일만 선택

                if (openFileDialog.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        string selectedFile = openFileDialog.FileName;
                        tb_firmwareDirectory.Text = selectedFile;

                        // 파일 정보 표시
                        FileInfo fileInfo = new FileInfo(selectedFile);
                        // The size is shown in kilobytes with two decimals, so 1536 bytes gives
                        // "1.50 KB". If the file is gone, FileInfo.Length throws and the catch
                        // below reports it.
                        SetDataListView($"파일 선택: {fileInfo.Name} ({fileInfo.Length / 1024.0:F2} KB)");
                    }
                    catch (Exception ex)
                    {
                        SetDataListView($"파일 선택 오류: {ex.Message}");
                        MessageBox.Show($"파일을 선택하는 중 오류가 발생했습니다.\n{ex.Message}",
                            "오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        // 업데이트 시작
        private void btn_upgrade_Click(object sender, EventArgs e)
        {
            // TMS 자동 업데이트
            if (rb_tmsAuto.Checked.Equals(true))
            {
                // Automatic path: connect to the TMS server on the UI thread, then hand the
                // version check, download and update to a worker.
                int result = 0;

                if (tmsProc == null)
                {
                    tmsProc = new TMSProc();
                    // TMS 특화 이벤트 핸들러 등록 (EOT 대기 등 유틸리티 메서드 사용)
                    tmsProc.DataReceived += TmsProc_DataReceived;
                }

                result = tmsProc.TMSServerConnect();

                // A result of 0 from TMSServerConnect is treated as a failed connection, and any
                // other value counts as connected.
                if (result.Equals(0))
                {
                    SetDataListView("TMS서버 연결 실패");
                    return;
                }

                // TMS 연결 성공 후 버전 확인 시작
                Task.Run(() =>
                {
                    // The version check and the P1 download run one after the other on this
                    // worker; a firmware update that follows gets its own task.
                    CheckVersionAndStartDownload();
                });
            }
            // 펌웨어 수동 업데이트
            else
            {
                // The manual path checks, in order, that a file was chosen, that the reader port
                // is open, and that no update is already running.
                if (tb_firmwareDirectory.Text.Equals(string.Empty))
                {
                    MessageBox.Show("펌웨어 파일을 선택해주세요.", "알림", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // 시리얼포트 연결 확인
                if (serialComm == null || !serialComm.IsOpen)
                {
                    MessageBox.Show("리더기를 먼저 연결해주세요.", "알림", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // 업데이트 중 확인
                if (isFirmwareUpdating)
                {
                    MessageBox.Show("업데이트가 이미 진행 중입니다.", "알림", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                selectedFirmwarePath = tb_firmwareDirectory.Text;
                isFirmwareUpdating = true;     // 작업 시작 전에 설정 (빠른 두 번 클릭에도 업데이트는 하나)

                // 별도 스레드에서 업데이트 실행 (UI 블로킹 방지)
                Task.Run(() =>
                {
                    RunFirmwareUpdate();
                });
            }
        }

        /// <summary>
        /// 버전 확인 및 펌웨어 다운로드 전체 프로세스
        /// </summary>
        private void CheckVersionAndStartDownload()
        {
            // Runs on a worker after TMSServerConnect succeeds. It sends P0, waits up to 10
            // seconds for the reply, and goes on to the P1 download only when the reply code is
            // "00" and the server version is newer than the reader's. Each early exit closes
            // tmsProc, and the close is wrapped so that a failing close does not replace the
            // message already shown.
            try
            {
                this.Invoke(new Action(() =>
                {
                    SetDataListView("=== TMS 버전 확인 시작 ===");
                }));

                // 1. P0 전문 송신
                SendP0SocketMessage();

                // 2. P0 응답 대기 (10초)
                if (!tmsProc.WaitForMessage(out byte[] p0Response, 10000, systemTimerReset: true))
                {
                    this.Invoke(new Action(() =>
                    {
                        SetDataListView("P0 응답 타임아웃");
                        MessageBox.Show("버전 정보를 받을 수 없습니다.", "오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }));
                    try { tmsProc.Close(); } catch { }
                    return;
                }

                // 안정화
                System.Threading.Thread.Sleep(50);

                // 3. P0 응답 파싱
                RecvSocketMessage recvP0 = new RecvP0Message();
                // Parsing fills the RecvP0Message passed by ref, and the cast below expects the
                // argument still to hold a RecvP0Message.
                tmsProc.RecvParsingSocketMessage(ref recvP0, p0Response);
                RecvP0Message p0Msg = (RecvP0Message)recvP0;

                // Any code other than "00" ends the flow and shows the server's message text.
                if (p0Msg.RecvCode != "00")
                {
                    this.Invoke(new Action(() =>
                    {
                        SetDataListView($"P0 오류 코드: {p0Msg.RecvCode} - {p0Msg.ViewMessage}");
                        MessageBox.Show($"버전 조회 실패:\n{p0Msg.ViewMessage}", "오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }));
                    try { tmsProc.Close(); } catch { }
                    return;
                }

                // 4. 버전 비교
                string currentVersion = gRecvB9Message.ProgramVersion?.Trim() ?? string.Empty;
                string serverVersion = p0Msg.ProgramTypeVersion.Trim() ?? string.Empty;

                // The reader version comes from the last B9 reply. If none has arrived it is
                // empty, CompareVersions then returns -1, and an update is treated as needed.
                this.Invoke(new Action(() =>
                {
                    SetDataListView($"현재 리더기 버전: {currentVersion}");
                    SetDataListView($"TMS 서버 최신 버전: {serverVersion}");
                }));

                // 버전 비교 수행
                int versionCompareResult = CompareVersions(currentVersion, serverVersion);

                // 업데이트 불필요 (같거나 현재 버전이 높음)
                if (versionCompareResult >= 0)
                {
                    // versionCompareResult >= 0 covers both an equal version and a newer reader
                    // version; only the message text tells the two apart.
                    string message = versionCompareResult == 0 
                        ? "현재 리더기 버전이 최신 버전과 동일합니다.\n업데이트가 필요하지 않습니다."
                        : "현재 리더기 버전이 TMS 서버 버전보다 높습니다.\n업데이트가 필요하지 않습니다.";
                        
                    this.Invoke(new Action(() =>
                    {
                        SetDataListView($"버전 비교 결과: 업데이트 불필요 (현재: {currentVersion}, 서버: {serverVersion})");
                        MessageBox.Show(message, "알림", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }));
                    try { tmsProc.Close(); } catch { }
                    return;
                }

                // 5. 업데이트 필요
                this.Invoke(new Action(() =>
                {
                    SetDataListView($"버전 비교 결과: 업데이트 필요 (현재: {currentVersion} → 서버: {serverVersion})");
                }));

                // 6. P1 다운로드 시작
                RunP1DownloadFlow();
            }
            catch (Exception ex)
            {
                this.Invoke(new Action(() =>
                {
                    SetDataListView($"버전 확인 오류: {ex.Message}");
                    MessageBox.Show($"버전 확인 중 오류가 발생했습니다.\n{ex.Message}", "오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }));
                try { tmsProc?.Close(); } catch { }
            }
        }

        /// <summary>
        /// 버전을 비교하여 정확한 숫자 순서 확인
        /// 예: "2.0.0.0" vs "2.0.0.6" (포맷이 다를 수 있음)
        /// 예: "v1.0.0" vs "v1.2.0" (버전 접두사 포함)
        /// </summary>
        /// <param name="version1">현재 버전</param>
        /// <param name="version2">서버 버전</param>
        /// <returns>-1: version1 < version2, 0: 같음, 1: version1 > version2</returns>
        private int CompareVersions(string version1, string version2)
        {
            // Empty versions sort lowest: both empty gives 0, and only version1 empty gives -1.
            // The numeric path returns exactly -1, 0 or 1, but the string fallback returns only a
            // sign, which is enough because the caller tests >= 0.
            try
            {
                if (string.IsNullOrEmpty(version1) && string.IsNullOrEmpty(version2))
                    return 0;
                if (string.IsNullOrEmpty(version1))
                    return -1;
                if (string.IsNullOrEmpty(version2))
                    return 1;

                // 앞뒤 공백 제거
                version1 = version1.Trim();
                version2 = version2.Trim();

                // 두 버전이 동일하면 0 반환
                if (version1.Equals(version2))
                    return 0;

                // 정규식으로 숫자와 점(.)만 추출
                string cleaned1 = System.Text.RegularExpressions.Regex.Replace(version1, @"[^\d.]", "");
                string cleaned2 = System.Text.RegularExpressions.Regex.Replace(version2, @"[^\d.]", "");

                // 숫자로 추출된 버전이 유효하면 숫자 비교
                if (!string.IsNullOrEmpty(cleaned1) && !string.IsNullOrEmpty(cleaned2))
                {
                    // Both cleaned strings are non-empty here; when either cleans to empty, as
                    // "beta" does, the ordinal case-insensitive string compare after this block
                    // decides instead.
                    string[] parts1 = cleaned1.Split('.');
                    string[] parts2 = cleaned2.Split('.');

                    int maxLength = Math.Max(parts1.Length, parts2.Length);

                    for (int i = 0; i < maxLength; i++)
                    {
                        int num1 = 0;
                        int num2 = 0;

                        if (i < parts1.Length)
                        {
                            // A part that fails to parse counts as 0; this covers the empty part
                            // in "1..2" and a number too large for int.
                            int.TryParse(parts1[i], out num1);
                        }

                        if (i < parts2.Length)
                        {
                            int.TryParse(parts2[i], out num2);
                        }

                        if (num1 != num2)
                        {
                            return num1.CompareTo(num2);
                        }
                    }

                    // Strings that differ can still compare equal here: "v2.0" and "2.0.0" both
                    // clean to numbers that match part by part.
                    return 0;
                }

                // 숫자 추출 실패 시 문자열 비교
                return string.Compare(version1, version2, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // 예외 발생 시 문자열 비교
                return string.Compare(version1, version2, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// 펌웨어 업데이트 메인 로직 (스레드에서 실행)
        /// </summary>
        /// <param name="deleteFileAfterUpdate">업데이트 완료 후 다운로드 파일 삭제 여부 (TMS 다운로드 시 true)</param>
        private void RunFirmwareUpdate(bool deleteFileAfterUpdate = false)
        {
            // Runs on a worker for both manual and TMS updates. The steps are: read the file, send
            // the AF start with up to 3 tries, switch both ends to the new speed, send 1 KB blocks
            // with up to 3 tries each, then send EOT. Setting isFirmwareUpdating here also covers
            // the TMS path, which starts this task without setting it; while the flag is set,
            // SerialComm_DataReceived only records control replies.
            isFirmwareUpdating = true;
            enableDetailedLog = false; // 상세 로그 비활성화
            upDateEndFlag = false;     // 중단 플래그 초기화
            try
            {
                this.Invoke(new Action(() => {
                    SetDataListView("=== 펌웨어 업데이트 시작 ===");
                }));

                // 1. 펌웨어 파일 읽기
                if (!File.Exists(selectedFirmwarePath))
                {
                    this.Invoke(new Action(() => {
                        SetDataListView("파일이 존재하지 않습니다.");
                    }));
                    // This return skips EOT; the finally still clears the flags.
                    return;
                }

                // The whole file is loaded into memory at once.
                byte[] firmwareData = File.ReadAllBytes(selectedFirmwarePath);
                this.Invoke(new Action(() => {
                    SetDataListView($"파일 로드 완료: {firmwareData.Length} bytes");
                }));

                // 2. 업데이트 시작 전문 송신 (0xAF Start) - 재시도 로직
                SendAFStartMessage startMessage = new SendAFStartMessage
                {
                    VanId = "10",
                    CommSpeed = 0x31 // 1=115200, 0=38400
                };

                bool startAckReceived = false;
                const int maxRetryStart = 3; // 업데이트 시작 전문 최대 재시도 횟수

                // Each try checks for a stop, clears the reply slot, sends the start message and
                // waits 3 seconds. NAK and timeout both move on to the next try, while 0xBC ends
                // the update with EOT straight away.
                for (int retry = 0; retry < maxRetryStart; retry++)
                {
                    if (upDateEndFlag)
                    {
                        this.Invoke(new Action(() =>
                        {
                            SetDataListView("사용자에 의해 업데이트 중단됨");
                        }));
                        SendEOTAndFinish();
                        return;
                    }

                    if (retry > 0)
                    {
                        this.Invoke(new Action(() =>
                        {
                            SetDataListView($"업데이트 시작 재시도 ({retry}/{maxRetryStart})");
                        }));
                    }

                    // 응답 대기 준비
                    PrepareForResponse();

                    byte[] startPacket = serialComm.SendMakeAFStartMessage(startMessage);
                    serialComm.SendData(startPacket);
                    this.Invoke(new Action(() => {
                        SetDataListView("업데이트 시작 전문 송신");
                    }));

                    // ACK 대기 (3초)
                    var response = WaitForControlResponse(3000);

                    if (response == ControlResponseType.ACK)
                    {
                        this.Invoke(new Action(() => {
                            SetDataListView("업데이트 시작 ACK 수신");
                        }));
                        startAckReceived = true;
                        break; // 성공
                    }
                    else if (response == ControlResponseType.NAK)
                    {
                        this.Invoke(new Action(() =>
                        {
                            SetDataListView("업데이트 시작 NAK 수신");
                        }));
                    }
                    // 0xBC (UpdateComplete) - SP에서 업데이트 취소
                    else if (response == ControlResponseType.UpdateComplete)
                    {
                        this.Invoke(new Action(() =>
                        {
                            SetDataListView("SP에서 업데이트 취소 (0xBC 수신)");
                        }));
                        SendEOTAndFinish();
                        return;
                    }
                    else
                    {
                        // 타임아웃
                        this.Invoke(new Action(() =>
                        {
                            SetDataListView("업데이트 시작 응답 타임아웃");
                        }));
                    }
                }

                // If none of the three tries brought an ACK, the update ends with EOT.
                if (!startAckReceived)
                {
                    this.Invoke(new Action(() =>
                    {
                        SetDataListView("업데이트 시작 실패 - 종료");
                    }));
                    SendEOTAndFinish();
                    return;
                }

                // 3. 포트 재설정 (양쪽 모두 통신속도 변경)
                this.Invoke(new Action(() =>
                {
                    SetDataListView("포트 재설정 중 (통신속도 변경)...");
                }));

                // The start message asked for a speed, so both sides switch after its ACK:
                // CommSpeed 0x31 maps to 115200 and any other value to 38400. The port name is
                // read before Close so that the same port can be reopened.
                string portName = serialComm.GetPortName();
                int newBaudRate = (startMessage.CommSpeed == 0x31) ? 115200 : 38400;

                // 기존 포트 완전히 닫기
                serialComm.Close();
                System.Threading.Thread.Sleep(100); // 포트 닫기 대기

                // 새 통신속도로 다시 열기
                serialComm = new SerialComm(portName, newBaudRate);
                // The new instance needs its own handler; without it no ACK would reach
                // responseEvent and every block would time out.
                serialComm.DataReceived += SerialComm_DataReceived;

                // If reopening fails the method returns without EOT, and the finally clears the
                // flags.
                if (!serialComm.Open())
                {
                    this.Invoke(new Action(() =>
                    {
                        SetDataListView("포트 재설정 실패");
                        MessageBox.Show("포트를 다시 열 수 없습니다.", "오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }));
                    return;
                }

                this.Invoke(new Action(() =>
                {
                    SetDataListView($"포트 재설정 완료 ({newBaudRate}bps)");
                }));

                System.Threading.Thread.Sleep(200); // SP 안정화 대기

                // 4. 업데이트 블록 전송 (1KB씩)
                int totalBlocks = (int)Math.Ceiling(firmwareData.Length / 1024.0);
                this.Invoke(new Action(() =>
                {
                    SetDataListView($"총 {totalBlocks}개 블록 전송 시작 (상세 로그 비활성화)");
                }));

                // Blocks are 1024 bytes and Index is numbered from 1. Example: a 2500-byte file
                // gives Ceiling(2500 / 1024.0) = 3 blocks of 1024, 1024 and 452 bytes, sent with
                // Total "3" and Index "1" to "3".
                for (int blockNum = 0; blockNum < totalBlocks; blockNum++)
                {
                    // 중단 확인
                    if (upDateEndFlag)
                    {
                        this.Invoke(new Action(() =>
                        {
                            SetDataListView("사용자에 의해 업데이트 중단됨");
                        }));
                        SendEOTAndFinish();
                        this.Invoke(new Action(() =>
                        {
                            MessageBox.Show("업데이트가 중단되었습니다.", "중단됨", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }));
                        return;
                    }

                    // Math.Min shortens only the last block; every earlier block is a full 1024
                    // bytes.
                    int offset = blockNum * 1024;
                    int blockSize = Math.Min(1024, firmwareData.Length - offset);
                    byte[] blockData = new byte[blockSize];
                    Array.Copy(firmwareData, offset, blockData, 0, blockSize);

                    SendAFUpdateMessage updateMessage = new SendAFUpdateMessage
                    {
                        MType = FirmwareUpdateType.Firmware,
                        SType = FirmwareUpdateSubType.None,
                        Total = totalBlocks.ToString(),
                        Index = (blockNum + 1).ToString(),
                        Data = blockData
                    };

                    // 각 블록마다 ACK 대기 (최대 3번 재시도)
                    bool blockAckReceived = false;
                    const int maxRetryBlock = 3; // 블록 전송 최대 재시도 횟수

                    // The same retry rule as the start message applies: NAK and timeout retry,
                    // 0xBC stops at once, and three misses end the whole update.
                    for (int retry = 0; retry < maxRetryBlock; retry++)
                    {
                        if (upDateEndFlag)
                        {
                            this.Invoke(new Action(() =>
                            {
                                SetDataListView("사용자에 의해 업데이트 중단됨");
                            }));
                            SendEOTAndFinish();
                            this.Invoke(new Action(() =>
                            {
                                MessageBox.Show("업데이트가 중단되었습니다.", "중단됨", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            }));
                            return;
                        }

                        if (retry > 0)
                        {
                            this.Invoke(new Action(() =>
                            {
                                SetDataListView($"블록 {blockNum + 1} 재시도 ({retry}/{maxRetryBlock})");
                            }));
                        }

                        // 응답 대기 준비
                        PrepareForResponse();
                        
                        byte[] updatePacket = serialComm.SendMakeAFUpdateMessage(updateMessage);
                        serialComm.SendData(updatePacket);

                        // 상세 로그 없이 10개마다 진행상황만 표시
                        if ((blockNum + 1) % 10 == 0 || blockNum + 1 == totalBlocks)
                        {
                            // Progress is logged on every tenth block and on the last one, so
                            // block 10 of 25 shows 40%. The check sits inside the retry loop, so a
                            // retried tenth block is logged again.
                            int progress = (int)((double)(blockNum + 1) / totalBlocks * 100d);
                            this.Invoke(new Action(() =>
                            {
                                SetDataListView($"블록 전송 진행: {blockNum + 1}/{totalBlocks} ({progress}%)");
                            }));
                        }

                        // ACK 대기 (3초)
                        var response = WaitForControlResponse(3000);

                        if (response == ControlResponseType.ACK)
                        {
                            blockAckReceived = true;
                            break; // 성공
                        }
                        else if (response == ControlResponseType.NAK)
                        {
                            this.Invoke(new Action(() =>
                            {
                                SetDataListView($"블록 {blockNum + 1} NAK 수신");
                            }));
                        }
                        // 0xBC (UpdateComplete) - SP에서 업데이트 취소
                        else if (response == ControlResponseType.UpdateComplete)
                        {
                            this.Invoke(new Action(() =>
                            {
                                SetDataListView("SP에서 업데이트 취소 (0xBC 수신)");
                            }));
                            SendEOTAndFinish();
                            return;
                        }
                        else
                        {
                            // 타임아웃
                            this.Invoke(new Action(() =>
                            {
                                SetDataListView($"블록 {blockNum + 1} 응답 타임아웃");
                            }));
                        }
                    }

                    if (!blockAckReceived)
                    {
                        this.Invoke(new Action(() =>
                        {
                            SetDataListView($"블록 {blockNum + 1} 전송 실패 - 업데이트 종료");
                        }));
                        SendEOTAndFinish();
                        return;
                    }
                }

                // 5. 업데이트 종료 전문 송신 (EOT)
                SendEOTAndFinish();

                this.Invoke(new Action(() =>
                {
                    SetDataListView("=== 펌웨어 업데이트 완료 ===");
                    MessageBox.Show("펌웨어 업데이트가 완료되었습니다.", "완료", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }));

                // 6. 업데이트 완료 후 파일 삭제 (TMS 다운로드 시)
                if (deleteFileAfterUpdate && File.Exists(selectedFirmwarePath))
                {
                    // Only the TMS path passes deleteFileAfterUpdate; btn_upgrade_Click uses the
                    // default false, so a file the user picked is kept.
                    try
                    {
                        File.Delete(selectedFirmwarePath);
                        this.Invoke(new Action(() =>
                        {
                            SetDataListView($"다운로드 파일 삭제: {selectedFirmwarePath}");
                        }));
                    }
                    catch (Exception deleteEx)
                    {
                        this.Invoke(new Action(() =>
                        {
                            SetDataListView($"파일 삭제 실패: {deleteEx.Message}");
                        }));
                    }
                }
            }
            catch (Exception ex)
            {
                this.Invoke(new Action(() => {
                    SetDataListView($"펌웨어 업데이트 오류: {ex.Message}");
                    MessageBox.Show($"펌웨어 업데이트 중 오류가 발생했습니다.\n{ex.Message}", "오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }));

                // EOT is still attempted after an exception; SendEOTAndFinish logs its own errors
                // instead of throwing.
                SendEOTAndFinish();
            }
            finally
            {
                // The flags are reset on every exit, including the early returns above, so the
                // next update and the receive handler see an idle state.
                isFirmwareUpdating = false;
                upDateEndFlag = false;     // 중단 플래그 초기화
                enableDetailedLog = true; // 상세 로그 다시 활성화
            }
        }

        /// <summary>
        /// 업데이트 종료 전문 송신 (EOT)
        /// </summary>
        private void SendEOTAndFinish()
        {
            // Builds and sends EOT, then waits 500 ms before returning. Any error is logged rather
            // than thrown, so callers can use it inside their own catch blocks.
            try
            {
                byte[] eotPacket = serialComm.SendMakeEOTMessage();
                serialComm.SendData(eotPacket);
                this.Invoke(new Action(() => {
                    SetDataListView("업데이트 종료 전문 송신 (EOT)");
                }));
                System.Threading.Thread.Sleep(500); // 종료 완료 대기
            }
            catch (Exception ex)
            {
                this.Invoke(new Action(() => {
                    SetDataListView($"EOT 전송 오류: {ex.Message}");
                }));
            }
        }

        /// <summary>
        /// 응답 대기 준비 (ACK/NAK/0xBC)
        /// </summary>
        private void PrepareForResponse()
        {
            // Call before each send: clearing under the lock drops any reply left over from an
            // earlier exchange, so the next wait returns only for a reply that comes after this
            // point.
            lock (responseLock)
            {
                lastControlResponse = null;
                responseEvent.Reset();
            }
        }

        /// <summary>
        /// 제어 응답 대기 (ACK/NAK/0xBC)
        /// </summary>
        /// <param name="timeoutMs">타임아웃 (밀리초)</param>
        /// <returns>응답 유형 (null이면 타임아웃)</returns>
        private ControlResponseType? WaitForControlResponse(int timeoutMs)
        {
            // Returns as soon as the event is set, or after timeoutMs. WaitOne returning false
            // means a timeout, and the null result is how callers tell that no reply came.
            if (responseEvent.WaitOne(timeoutMs))
            {
                lock (responseLock)
                {
                    return lastControlResponse;
                }
            }

            return null; // 타임아웃
        }

        // TMS 서버로부터 수신된 데이터 처리 이벤트 핸들러
        private void TmsProc_DataReceived(byte[] data)
        {
            // UI 스레드에서 실행
            this.Invoke(new Action(() =>
            {
                // Runs on the UI thread through Invoke; empty or null data is only logged.
                if (data == null || data.Length == 0)
                {
                    SetDataListView("수신: (빈 데이터)");
                    return;
                }

                // CTRL 문자 처리 (같은 제어 문자 3바이트)
                if (data.Length == 3 && data[0] == data[1] && data[1] == data[2])
                {
                    // A three-byte frame made of one repeated byte is a control signal, named by
                    // its ASCII control code; any other code is shown in hex, so 0x1B gives
                    // "CTRL(0x1B)".
                    byte firstByte = data[0];
                    string ctrlName = firstByte == 0x05 ? "ENQ" :
                                      firstByte == 0x06 ? "ACK" :
                                      firstByte == 0x15 ? "NAK" :
                                      firstByte == 0x04 ? "EOT" :
                                      firstByte == 0x16 ? "SYN" :
                                      firstByte == 0x18 ? "CAN" :
                                      firstByte == 0x10 ? "DLE" : $"CTRL(0x{firstByte:X2})";
                    SetDataListView("CTRL 수신: " + ctrlName);
                    return;
                }

                // 일반 소켓 메시지 처리
                RecvSocketMessage recvSocketMessage = null;
                // The command id is read as two characters at offsets 5 and 6; data shorter than 7
                // bytes makes GetString throw inside this Invoke.
                string recvCommandId = Encoding.Default.GetString(data, 5, 2);

                // Only P0 and P1 frames are parsed here; other ids pass without any action.
                if (recvCommandId == "P0") // 버전 확인 응답
                {
                    recvSocketMessage = new RecvP0Message();
                    tmsProc.RecvParsingSocketMessage(ref recvSocketMessage, data);
                }
                else if (recvCommandId == "P1") // 데이터 전송
                {
                    recvSocketMessage = new RecvP1Message();
                    tmsProc.RecvParsingSocketMessage(ref recvSocketMessage, data);
                }
            }));
        }

        // 시리얼 포트에서 수신된 데이터 처리 이벤트 핸들러
        private void SerialComm_DataReceived(byte[] data)
        {
            // 펌웨어 업데이트 모드일 때는 간단한 응답 처리만
            if (isFirmwareUpdating)
            {
                // 펌웨어 업데이트 중 제어 응답 확인
                var controlType = serialComm.GetControlResponseType(data);
                // In update mode the data is not length-checked and nothing is sent to the UI
                // thread unless detailed logging is on. Storing the reply and setting the event
                // under the lock is what wakes WaitForControlResponse.
                if (controlType != null)
                {
                    lock (responseLock)
                    {
                        lastControlResponse = controlType;
                        responseEvent.Set();
                    }
                    
                    // RunFirmwareUpdate clears enableDetailedLog when it starts, so this log stays
                    // off while an update runs.
                    if (enableDetailedLog)
                    {
                        this.Invoke(new Action(() =>
                        {
                            string typeName = controlType == ControlResponseType.ACK ? "ACK" :
                                              controlType == ControlResponseType.NAK ? "NAK" :
                                              controlType == ControlResponseType.EOT ? "EOT" :
                                              controlType == ControlResponseType.ESC ? "ESC" :
                                              controlType == ControlResponseType.UpdateComplete ? "업데이트완료(0xBC)" : "Unknown";
                            SetDataListView($"제어 응답 수신: {typeName}");
                        }));
                    }
                }
                return; // 펌웨어 업데이트 중에는 추가 처리 없음
            }

            // 일반 모드일 때는 기존 처리
            this.Invoke(new Action(() =>
            {
                // 데이터가 4바이트 이상일 때 (노이즈 필터링)
                if (data.Length >= 4)
                {
                    // 제어 응답 타입 확인 (null이면 제어 응답 아님)
                    ControlResponseType? controlType = serialComm.GetControlResponseType(data);
                    // In normal mode the frame must be at least 4 bytes long. A control reply is
                    // stored and signalled the same way as in update mode, which is how
                    // SendA0AndWaitResponse sees ACK or ESC.
                    if (controlType != null)
                    {
                        // ACK/NAK/0xBC 응답인 경우 이벤트 기반으로 알림
                        lock (responseLock)
                        {
                            lastControlResponse = controlType;
                            responseEvent.Set();
                        }
                        
                        string typeName = controlType == ControlResponseType.ACK ? "ACK" :
                                          controlType == ControlResponseType.NAK ? "NAK" :
                                          controlType == ControlResponseType.EOT ? "EOT" :
                                          controlType == ControlResponseType.ESC ? "ESC" :
                                          controlType == ControlResponseType.UpdateComplete ? "업데이트완료(0xBC)" : "Unknown";
                        SetDataListView($"제어 응답 수신: {typeName}");
                    }
                    // B9 전문 수신
                    else if (data[3] == 0xB9)
                    {
                        // Byte 3 holds the message type. A B9 frame is parsed and kept in
                        // gRecvB9Message for the version check and the P0/P1 headers.
                        RecvSerialMessage recvSerialMessage = new RecvB9Message();
                        serialComm.RecvParingSerialMessage(ref recvSerialMessage, data);
                        RecvB9Message recvB9Msg = (RecvB9Message)recvSerialMessage;
                        gRecvB9Message = recvB9Msg;
                        tb_readerInfo.Text = $"모델명: {recvB9Msg.ModelName.Trim()} /프로그램 버전: {recvB9Msg.ProgramVersion.Trim()}";

                        // 로그: B9 전문 헥사 → 문자열 표시
                        string b9HexAscii = Encoding.UTF8.GetString(data);
                        // For the log, the frame is decoded as UTF-8 and its STX, ETX and NUL
                        // characters are removed.
                        b9HexAscii = b9HexAscii.Replace("\x02", "").Replace("\x03", "").Replace("\x00", "").Trim();
                        SetDataListView($"B9 전문: {b9HexAscii}");
                    }
                }
            }));
        }

        // P0 : 전문 응답 확인 전문
        void SendP0SocketMessage()
        {
            // The P0 header is sent with the fixed values below. The terminal serial number and
            // model code come from the last B9 reply, so the A0/A9 exchange has to finish first
            // for these to carry real values.
            SendP0Message sendP0Message = new SendP0Message();

            sendP0Message.Smh.CommandId = "P0";
            sendP0Message.Smh.IsSendRecv = "0";
            sendP0Message.Smh.IsManualAuto = "1";
            sendP0Message.Smh.TermSerialNo = gRecvB9Message.SerailNo;
            sendP0Message.Smh.PacketSize = "4";
            sendP0Message.Smh.TotalBlockNo = "0";
            sendP0Message.Smh.BlockNo = "0";

            // TermCode = 모델코드 정보: 전문으로 받은 B9 메시지의 모델 코드 정보 사용 (프리픽스 이미 제거됨)
            sendP0Message.TermCode = gRecvB9Message.ModelCode;

            tmsProc.SendData(tmsProc.SendMakeSocketMessage(sendP0Message));
        }

        // P1 : 패키지 파일 전송 전문
        // P1 전송용 메시지 생성 헬퍼
        private SendP1Message MakeP1SocketMessage(int totalBlocks, int blockNo)
        {
            // Builds one P1 request. TotalBlockNo stays "0" until the first block has given a
            // total, and is then zero-padded to 7 digits like BlockNo: totalBlocks 150 and blockNo
            // 3 give "0000150" and "0000003".
            SendP1Message sendP1Message = new SendP1Message();

            sendP1Message.Smh.CommandId = "P1";
            sendP1Message.Smh.IsSendRecv = "0";
            sendP1Message.Smh.IsManualAuto = "1";
            sendP1Message.Smh.TermSerialNo = gRecvB9Message.SerailNo;
            sendP1Message.Smh.PacketSize = "4";
            sendP1Message.Smh.TotalBlockNo = totalBlocks > 0 ? totalBlocks.ToString().PadLeft(7, '0') : "0";
            sendP1Message.Smh.BlockNo = blockNo.ToString().PadLeft(7, '0');

            // TermCode = 모델코드 정보: 전문으로 받은 B9 메시지의 모델 코드 정보 사용 (프리픽스 이미 제거됨)
            sendP1Message.TermCode = gRecvB9Message.ModelCode;

            // The program type and current version come from the B9 reply, as the terminal fields
            // in P0 do.
            sendP1Message.ProgramType = gRecvB9Message.ProgramInfo;
            sendP1Message.NowProgramVer = gRecvB9Message.ProgramVersion;

            return sendP1Message;
        }

        /// <summary>
        /// Starts the same download flow on a new task.
        /// </summary>
        void SendP1SocketMessage()
        {
            Task.Run(() => RunP1DownloadFlow());
        }

        void RunP1DownloadFlow()
        {
            // Runs on a worker. It requests blocks 1, 2, 3 and so on one at a time, each with up
            // to 3 tries, and the first good block starts p1Session and fixes totalBlocks. After
            // the last block, or as soon as the server marks no more data, it sends ACK, waits for
            // EOT, saves the file and starts RunFirmwareUpdate if the reader is connected. Block
            // failures, a failed session start, exceptions and stops send CAN, wait up to 3
            // seconds for EOT and delete the partial file.
            string savePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tms_download");
            string downloadedProgramVer = string.Empty; // 다운로드 후 펌웨어 업데이트에 사용

            try
            {
                // 1. 기존 파일 삭제 (덮어쓰기 방지)
                if (File.Exists(savePath))
                {
                    try
                    {
                        // Any file left at the download path is deleted first, so the saved file
                        // holds only this download; if it cannot be deleted, the download does not
                        // start.
                        File.Delete(savePath);
                        this.Invoke(new Action(() => SetDataListView($"기존 다운로드 파일 삭제: {savePath}")));
                    }
                    catch (Exception deleteEx)
                    {
                        this.Invoke(new Action(() => SetDataListView($"기존 파일 삭제 실패: {deleteEx.Message}")));
                        return;
                    }
                }

                this.Invoke(new Action(() => SetDataListView("P1 다운로드 시작(순차 블록 요청)")));
                p1Session = null;
                // Clearing the flag here means a stop pressed before the download began is
                // ignored.
                upDateEndFlag = false;     // 중단 플래그 초기화
                // Stays 0 until the first block is accepted, and MakeP1SocketMessage sends "0" as
                // TotalBlockNo while it does.
                int totalBlocks = 0;

                // 2. 블록 순차 요청/수신 (ACK/재송신, EOT 처리)
                for (int blockNo = 1; ; blockNo++)
                {
                    // 사용자 중단 확인
                    if (upDateEndFlag)
                    {
                        this.Invoke(new Action(() => SetDataListView("사용자에 의해 TMS 다운로드 중단됨")));
                        try
                        {
                            tmsProc.SendCan();
                            tmsProc.WaitForEot(3000);
                        }
                        catch { }
                        CleanupDownloadFile(savePath);
                        this.Invoke(new Action(() =>
                            MessageBox.Show("TMS 다운로드가 중단되었습니다.", "중단됨", MessageBoxButtons.OK, MessageBoxIcon.Information)));
                        return;
                    }

                    SendP1Message sendP1;
                    RecvP1Message recvP1 = null;

                    // 재시도 로직 (타임아웃 시)
                    bool blockSuccess = false;
                    // A try is repeated after a timeout, a parse that yields no header, a bad
                    // total on block 1, or a code other than "00"; an empty code counts as
                    // success.
                    for (int retry = 0; retry < 3; retry++)
                    {
                        if (retry > 0)
                            this.Invoke(new Action(() => SetDataListView($"블록 #{blockNo} 재요청 ({retry}/3)")));

                        // P1 전문 송신
                        sendP1 = MakeP1SocketMessage(totalBlocks, blockNo);
                        tmsProc.SendTransportUserData(sendP1);

                        // P1 응답 대기 (10초)
                        if (!tmsProc.WaitForMessage(out byte[] p1Response, 10000, systemTimerReset: true))
                        {
                            this.Invoke(new Action(() => SetDataListView($"블록 #{blockNo} 응답 타임아웃")));
                            continue; // 재시도
                        }

                        // 짧은 대기 후 파싱 (중첩된 메시지 스트림 안정화)
                        System.Threading.Thread.Sleep(50);

                        RecvSocketMessage recv = new RecvP1Message();
                        tmsProc.RecvParsingSocketMessage(ref recv, p1Response);
                        recvP1 = (RecvP1Message)recv;

                        if (recvP1 == null || recvP1.Smh == null)
                        {
                            this.Invoke(new Action(() => SetDataListView($"블록 #{blockNo} 파싱 실패 (null)")));
                            continue; // 재시도
                        }

                        // 블록 #1에서 TotalBlockNo 검증
                        if (blockNo == 1)
                        {
                            // Block 1 must carry a positive total, so "0000150" parses to 150; an
                            // empty or zero total is retried after 100 ms.
                            string totalBlockStr = recvP1.Smh.TotalBlockNo?.Trim();
                            if (string.IsNullOrEmpty(totalBlockStr))
                            {
                                this.Invoke(new Action(() => SetDataListView($"블록 #1 TotalBlockNo 파싱 실패 (비어있음) - 재시도")));
                                System.Threading.Thread.Sleep(100);
                                continue;
                            }
                            if (!int.TryParse(totalBlockStr, out int parsedTotal) || parsedTotal <= 0)
                            {
                                this.Invoke(new Action(() => SetDataListView($"블록 #1 TotalBlockNo 파싱 실패: '{totalBlockStr}' - 재시도")));
                                System.Threading.Thread.Sleep(100);
                                continue;
                            }
                            this.Invoke(new Action(() => SetDataListView($"블록 #1 TotalBlockNo 검증 완료: {parsedTotal}")));
                        }

                        // 응답코드 체크
                        if (!string.IsNullOrEmpty(recvP1.RecvCode) && recvP1.RecvCode != "00")
                        {
                            this.Invoke(new Action(() => SetDataListView($"블록 #{blockNo} 오류 코드: {recvP1.RecvCode} - {recvP1.ViewMessage}")));
                            continue; // 재시도
                        }

                        blockSuccess = true;
                        break;
                    }

                    if (!blockSuccess)
                    {
                        this.Invoke(new Action(() => SetDataListView($"블록 #{blockNo} 수신 실패 - 다운로드 중단")));
                        // 다운로드 실패 시 CAN 송신하여 TMS에 중단 알림
                        try
                        {
                            tmsProc.SendCan();
                            tmsProc.WaitForEot(3000);
                        }
                        catch { }

                        // 불완전한 다운로드 파일 삭제
                        CleanupDownloadFile(savePath);
                        this.Invoke(new Action(() =>
                            MessageBox.Show("TMS 다운로드 중 오류가 발생했습니다.", "오류", MessageBoxButtons.OK, MessageBoxIcon.Error)));
                        return;
                    }

                    // 세션 시작(첫 블록에서)
                    if (p1Session == null)
                    {
                        try
                        {
                            // The session is built from the first block, and its TotalBlocks
                            // becomes the block count that ends the loop.
                            p1Session = P1DownloadSession.Start(recvP1);
                            totalBlocks = p1Session.TotalBlocks;
                            downloadedProgramVer = recvP1.ReqProgramVer ?? string.Empty; // 다운로드 버전 저장
                            this.Invoke(new Action(() => SetDataListView($"P1 세션 시작: 총블록={totalBlocks}, 버전={downloadedProgramVer}")));
                        }
                        catch (Exception sessEx)
                        {
                            this.Invoke(new Action(() => SetDataListView($"P1 세션 시작 실패: {sessEx.Message}")));
                            this.Invoke(new Action(() => SetDataListView($"디버그 정보 - TotalBlockNo: '{recvP1.Smh?.TotalBlockNo}', BlockNo: '{recvP1.Smh?.BlockNo}'")));
                            // 다운로드 실패 시 CAN 송신하여 TMS에 중단 알림
                            try
                            {
                                tmsProc.SendCan();
                                tmsProc.WaitForEot(3000);
                            }
                            catch { }
                            // 불완전한 다운로드 파일 삭제
                            CleanupDownloadFile(savePath);
                            this.Invoke(new Action(() => MessageBox.Show("세션 초기화 실패:\n" + sessEx.Message, "오류", MessageBoxButtons.OK, MessageBoxIcon.Error)));
                            // This is a break, not a return: the loop ends and the method finishes
                            // without saving anything.
                            break;
                        }
                    }
                    else
                    {
                        // 중복 확인 후 블록 추가
                        if (!p1Session.AddBlock(recvP1, out int addedBlockNo, out bool duplicate))
                        {
                            // When AddBlock returns false the block is logged as a duplicate, and
                            // the loop still moves on to the next block number.
                            this.Invoke(new Action(() => SetDataListView($"중복 블록 수신: #{addedBlockNo} (무시)")));
                            // 중복이어도 계속 진행
                        }
                    }

                    // 진행 로그 - 실제 받은 블록 개수 기반
                    if ((blockNo % 10 == 0) || blockNo == 1)
                    {
                        // The percentage uses the blocks the session actually holds, so 30 of 150
                        // shows 20%.
                        this.Invoke(new Action(() => SetDataListView($"블록 수신: #{recvP1.Smh?.BlockNo} (누적 {p1Session.ReceivedBlocksCount}/{p1Session.TotalBlocks}, {(totalBlocks > 0 ? (int)((double)p1Session.ReceivedBlocksCount / totalBlocks * 100d) : 0)}%)")));
                    }

                    // 종료 조건 판단: 데이터 없음(단일블록) 또는 마지막 블록 도달
                    bool isSingleOrEmpty = string.Equals(recvP1.IsInrowData, "N", StringComparison.OrdinalIgnoreCase);
                    // The loop ends when the server sends IsInrowData "N", or when blockNo reaches
                    // totalBlocks, which with 150 blocks is after block 150; while totalBlocks is
                    // 0 the count never ends it.
                    bool isLastBlock = (totalBlocks > 0 && blockNo >= totalBlocks);

                    if (isSingleOrEmpty || isLastBlock)
                    {
                        // 사용자 중단 확인
                        if (upDateEndFlag)
                        {
                            this.Invoke(new Action(() => SetDataListView("사용자에 의해 TMS 다운로드 중단됨")));
                            try
                            {
                                tmsProc.SendCan();
                                tmsProc.WaitForEot(3000);
                            }
                            catch { }
                            CleanupDownloadFile(savePath);
                            this.Invoke(new Action(() =>
                                MessageBox.Show("TMS 다운로드가 중단되었습니다.", "중단됨", MessageBoxButtons.OK, MessageBoxIcon.Information)));
                            return;
                        }

                        // ACK 송신 후 EOT 대기
                        tmsProc.SendAck();
                        // An EOT timeout is only logged; the file is still saved.
                        if (!tmsProc.WaitForEot(3000))
                        {
                            this.Invoke(new Action(() => SetDataListView("EOT 대기 타임아웃")));
                        }
                        else
                        {
                            this.Invoke(new Action(() => SetDataListView("EOT 수신 완료")));
                        }

                        // 다운로드 완료 후 파일 저장
                        p1Session.SaveToFile(savePath);
                        this.Invoke(new Action(() => SetDataListView($"파일 저장 완료: {savePath} ({p1Session.ReceivedBytes} bytes)")));

                        // 펌웨어 자동 업데이트 시작 (리더기가 연결되어 있으면)
                        if (serialComm != null && serialComm.IsOpen)
                        {
                            // 다운로드한 파일을 펌웨어 업데이트 파일로 설정
                            selectedFirmwarePath = savePath;
                            // The update runs on its own task with deleteFileAfterUpdate set, so
                            // the download file is removed once the update finishes; this worker
                            // then leaves the loop.
                            this.Invoke(new Action(() => SetDataListView("TMS 다운로드 완료 - 펌웨어 업데이트 시작")));
                            // 펌웨어 업데이트 완료 후 파일 삭제하도록 플래그 전달
                            Task.Run(() => RunFirmwareUpdate(deleteFileAfterUpdate: true));
                        }
                        else
                        {
                            // Without an open reader the downloaded file is deleted and not kept.
                            this.Invoke(new Action(() => SetDataListView("리더기가 연결되지 않아 업데이트를 시작할 수 없습니다.")));
                            // 리더기 미연결 시 다운로드 파일 삭제
                            CleanupDownloadFile(savePath);
                            this.Invoke(new Action(() => MessageBox.Show("리더기 연결을 확인해주세요.", "알림", MessageBoxButtons.OK, MessageBoxIcon.Warning)));
                        }

                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // The stack trace is logged too, and CAN plus cleanup follow, as on the other
                // failure paths.
                this.Invoke(new Action(() => SetDataListView($"P1 처리 오류: {ex.Message}")));
                this.Invoke(new Action(() => SetDataListView($"스택 추적: {ex.StackTrace}")));
                // 예외 발생 시 CAN 송신하여 TMS에 중단 알림
                try
                {
                    tmsProc.SendCan();
                    tmsProc.WaitForEot(3000);
                }
                catch { }
                // 예외 발생 시 불완전한 다운로드 파일 삭제
                CleanupDownloadFile(savePath);
            }
        }

        /// <summary>
        /// 다운로드 파일 삭제 (공통 메서드)
        /// </summary>
        private void CleanupDownloadFile(string filePath)
        {
            // Deletes the file only if it exists. A failed delete is logged and not thrown, so the
            // cleanup on failure paths cannot raise a new error.
            if (File.Exists(filePath))
            {
                try
                {
                    File.Delete(filePath);
                    this.Invoke(new Action(() => SetDataListView($"다운로드 파일 삭제: {filePath}")));
                }
                catch (Exception deleteEx)
                {
                    this.Invoke(new Action(() => SetDataListView($"파일 삭제 실패: {deleteEx.Message}")));
                }
            }
        }

        // A9 전문 송신 (B9 전문 요청)
        private void SendA9SerialMessage()
        {
            // A9 carries an empty payload.
            serialComm.SendData(serialComm.SendMakeSerialMessage(0xA9, Encoding.UTF8.GetBytes("")));
        }

        // A0 전문 송신 (접속 확인, 펌웨어 업데이트 준비) 
        private void SendA0SerialMessage()
        {
            // A0 carries the ASCII bytes of "27" as its payload.
            serialComm.SendData(serialComm.SendMakeSerialMessage(0xA0, Encoding.UTF8.GetBytes("27")));
        }

        /// <summary>
        /// 업데이트 종료 버튼 클릭 이벤트
        /// </summary>
        private void btn_upgrade_end_Click(object sender, EventArgs e)
        {
            // 진행 중인 작업 확인
            if (!isFirmwareUpdating && (tmsProc == null || p1Session == null))
            {
                // A job counts as running while an update is active, or while both a TMS
                // connection and a download session exist.
                MessageBox.Show("진행 중인 작업이 없습니다.", "알림", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // 중단 확인
            var result = MessageBox.Show(
                "진행 중인 작업을 중단하시겠습니까?\n(TMS 다운로드 또는 펌웨어 업데이트가 취소됩니다)",
                "작업 중단",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning
            );

            // Only a flag is set here. The running loop sees it at its next check, so a block or
            // wait already in progress runs on first, up to its timeout.
            if (result == DialogResult.Yes)
            {
                upDateEndFlag = true;
                SetDataListView("사용자가 작업 중단 요청");
            }
        }

        #endregion
    }
}
