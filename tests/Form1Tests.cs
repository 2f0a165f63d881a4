/*
 * Drives Form1 through FormDriver as a user would, then checks log lines, message box texts and
 * control texts. Serial traffic goes to this build's SerialPort class. Its COM1 answers like a
 * sign pad and writes the firmware blocks it receives to signpad_firmware.bin in the working
 * directory. Tests run one at a time because they share the UI thread and that class's static
 * state.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace AlraDex.Tests
{
    public class Form1Tests
    {
        /// <summary>
        /// The Random is seeded with the size, so the same size always gives the same bytes. A
        /// later call with that size rewrites firmware_&lt;size&gt;.bin with identical content.
        /// </summary>
        internal static string MakeFile(int size)
        {
            string path = Path.Combine(Path.GetTempPath(), "firmware_" + size + ".bin");
            var data = new byte[size];
            new Random(size).NextBytes(data);
            File.WriteAllBytes(path, data);
            return path;
        }

        [Fact]
        public void Start_ShowsPortsBaudRatesAndLogColumns()
        {
            using (var ui = new FormDriver())
            {
                // GetPortNames in this build lists only COM1.
                Assert.Equal(new[] { "COM1" }, ui.OnUi(() => ui.Control<ComboBox>("cb_comport").Items.Cast<string>().ToArray()));
                Assert.Equal(new[] { "9600", "38400", "57600", "115200" }, ui.OnUi(() => ui.Control<ComboBox>("cb_baudrate").Items.Cast<string>().ToArray()));
                Assert.Equal("38400", ui.OnUi(() => ui.Control<ComboBox>("cb_baudrate").Text));
                Assert.Equal(new[] { "no", "시간", "내용" }, ui.OnUi(() => ui.Control<ListView>("lv_view").Columns.Cast<ColumnHeader>().Select(c => c.Text).ToArray()));
            }
        }

        [Fact]
        public void Connect_ShowsReaderInfo_ThenDisconnectClosesPort()
        {
            using (var ui = new FormDriver())
            {
                ui.Connect();
                // The test waits for this log line before reading the reader info, which comes
                // from the B9 identity answer: model SIGNPAD-S1, version 1.0.0.
                ui.WaitLog("A0 ACK 수신");
                Assert.Equal("모델명: SIGNPAD-S1 /프로그램 버전: 1.0.0", ui.OnUi(() => ui.Control<TextBox>("tb_readerInfo").Text));

                // The test expects a second click on the same button to disconnect and its text to
                // return to 장비연결.
                ui.Click("btn_Connect");
                ui.WaitLog("포트 연결 해제");
                Assert.Equal("포트닫힘", ui.OnUi(() => ui.Control<TextBox>("tb_readerInfo").Text));
                Assert.Equal("장비연결", ui.OnUi(() => ui.Control<Button>("btn_Connect").Text));
            }
        }

        [Fact]
        public void Connect_PortThatDoesNotExist_FailsToOpen()
        {
            using (var ui = new FormDriver())
            {
                // Any name other than COM1 makes Open throw IOException.
                ui.OnUi(() => ui.Control<ComboBox>("cb_comport").Text = "COM9");
                ui.Click("btn_Connect");
                // The click is queued with BeginInvoke, so the result is polled rather than read
                // at once.
                Assert.True(System.Threading.SpinWait.SpinUntil(() => ui.OnUi(() => ui.Control<TextBox>("tb_readerInfo").Text) == "포트열기 실패", 5000));
                Assert.Equal("장비연결", ui.OnUi(() => ui.Control<Button>("btn_Connect").Text));
            }
        }

        [Fact]
        public void FindFile_FillsPathAndLogsSize()
        {
            string path = MakeFile(5000);
            using (var ui = new FormDriver())
            {
                ui.Click("btn_findFile");
                // The file dialog is found as the open form, other than Form1, that has an
                // AcceptButton.
                Form dialog = ui.WaitForm(f => f != ui.Form && f.AcceptButton != null);
                ui.OnUi(() =>
                {
                    // The dialog's file-name box is its DropDown-style combo box; typing the path
                    // there and pressing accept chooses the file.
                    ComboBox fileName = Descendants(dialog).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown);
                    fileName.Text = path;
                    ((Button)dialog.AcceptButton).PerformClick();
                });
                // 5000 bytes / 1024 = 4.88 KB, to two decimals.
                ui.WaitLog("파일 선택: firmware_5000.bin (4.88 KB)");
                Assert.Equal(path, ui.OnUi(() => ui.Control<TextBox>("tb_firmwareDirectory").Text));
            }
        }

        static System.Collections.Generic.IEnumerable<Control> Descendants(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control grandChild in Descendants(child))
                    yield return grandChild;
            }
        }

        static void StartManualUpdate(FormDriver ui, string path)
        {
            // Picks the local-file source and fills in the path before clicking upgrade.
            ui.OnUi(() => { ui.Control<RadioButton>("rb_tmsLocal").Checked = true; ui.Control<TextBox>("tb_firmwareDirectory").Text = path; });
            ui.Click("btn_upgrade");
        }

        [Fact]
        public void ManualUpdate_SendsTheWholeFileToTheSignPad()
        {
            // 5 × 1024 + 300 = 5420 bytes.
            string path = MakeFile(5 * 1024 + 300);
            // Deleting the output first makes sure the comparison below reads the file written in
            // this run, at EOT.
            File.Delete("signpad_firmware.bin");
            // This sign pad's B9 frame ends in LRC 0x02, the STX byte: the next answer, the
            // start's ACK, must still be read as one frame.
            SignPadModel("SignPad-P8");
            try
            {
                using (var ui = new FormDriver())
                {
                    ui.Connect();
                    StartManualUpdate(ui, path);
                    ui.AnswerBox("펌웨어 업데이트가 완료되었습니다.");
                    // The port is reopened at 115200 bps mid-update; the sign pad's kept blocks
                    // are static, so they outlive the old port object.
                    ui.WaitLog("포트 재설정 완료 (115200bps)");
                    ui.WaitLog("=== 펌웨어 업데이트 완료 ===");
                    Assert.DoesNotContain(ui.Log(), l => l.Contains("업데이트 시작 응답 타임아웃"));
                    // The sign pad joins kept blocks in index order, so equality means every block
                    // arrived and was put in its place.
                    Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes("signpad_firmware.bin"));
                }
            }
            finally
            {
                // Restored in finally so later tests see the default model even if this one fails.
                SignPadModel("SIGNPAD-S1");
            }
        }

        static void SignPadModel(string name)
        {
            // The SerialPort class is compiled into Form1's assembly, so it is reached through
            // that assembly by reflection.
            typeof(Form1).Assembly.GetType("System.IO.Ports.SerialPort").GetProperty("ModelName").SetValue(null, name);
        }

        [Fact]
        public void ManualUpdate_WithoutFileOrReader_WarnsAndSendsNothing()
        {
            using (var ui = new FormDriver())
            {
                // The file check comes first, then the reader check; an empty log shows nothing
                // was sent.
                ui.OnUi(() => ui.Control<RadioButton>("rb_tmsLocal").Checked = true);
                ui.Click("btn_upgrade");
                ui.AnswerBox("펌웨어 파일을 선택해주세요.");

                ui.OnUi(() => ui.Control<TextBox>("tb_firmwareDirectory").Text = MakeFile(2048));
                ui.Click("btn_upgrade");
                ui.AnswerBox("리더기를 먼저 연결해주세요.");
                Assert.Empty(ui.Log());
            }
        }

        [Fact]
        public void Stop_WithNothingRunning_SaysSo()
        {
            using (var ui = new FormDriver())
            {
                ui.Click("btn_upgrade_end");
                ui.AnswerBox("진행 중인 작업이 없습니다.");
            }
        }

        [Fact]
        public void Stop_DuringManualUpdate_EndsItWithEot()
        {
            // 200 KB keeps the transfer running long enough to be stopped part-way.
            string path = MakeFile(200 * 1024);
            File.Delete("signpad_firmware.bin");
            using (var ui = new FormDriver())
            {
                ui.Connect();
                StartManualUpdate(ui, path);
                ui.WaitLog("블록 전송 시작");

                // A second upgrade click while blocks are still going out must be refused.
                ui.Click("btn_upgrade");
                ui.AnswerBox("업데이트가 이미 진행 중입니다.");

                ui.StopWithYes();
                ui.AnswerBox("업데이트가 중단되었습니다.");
                ui.WaitLog("사용자에 의해 업데이트 중단됨");
                ui.WaitLog("업데이트 종료 전문 송신 (EOT)");
                Assert.DoesNotContain(ui.Log(), l => l.Contains("펌웨어 업데이트 완료"));
                // The sign pad wrote its kept blocks at EOT: at least one byte, but less than the
                // whole file.
                Assert.InRange(new FileInfo("signpad_firmware.bin").Length, 1, 200 * 1024 - 1);
            }
        }
    }
}
