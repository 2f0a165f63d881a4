/*
 * Tests the automatic TMS firmware update from the form end to end. Each test starts a separate
 * server process on the configured port with a version and a file, drives the form through
 * FormDriver, then waits for dialogs and log lines. The cases are a newer version, an equal
 * version, no server, no reader, and a stop during the download.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace AlraDex.Tests
{
    public class TmsUpdateTests
    {
        /// <summary>
        /// Tests assert this path is gone after an update completes, lacks a reader, or is stopped.
        /// </summary>
        static readonly string Download = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tms_download");

        /// <summary>The stand-in TMS server on the port of the program's settings.</summary>
        sealed class Server : IDisposable
        {
            readonly Process process;

            public Server(string version, string file)
            {
                process = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TmsServer.exe"),
                    ConfigurationManager.AppSettings["TmsServerPort"] + " " + version + " " + file)
                { UseShellExecute = false, RedirectStandardOutput = true });
                // Reading the first output line blocks until the process prints its banner, so the
                // test goes on only once the server has started.
                Assert.StartsWith("TMS stand-in", process.StandardOutput.ReadLine());
            }

            public void Dispose()
            {
                process.Kill();
                // Waiting after Kill lets the process exit before the next test starts a server on
                // the same port.
                process.WaitForExit();
            }
        }

        static void StartTmsUpdate(FormDriver ui)
        {
            // The radio button is set through OnUi, apparently to run the change on the form's UI
            // thread.
            ui.OnUi(() => ui.Control<RadioButton>("rb_tmsAuto").Checked = true);
            ui.Click("btn_upgrade");
        }

        [Fact]
        public void NewerVersion_IsDownloadedAndWrittenToTheReader()
        {
            // Three full 4000-byte blocks plus 123 bytes make the four blocks in the session line
            // awaited below.
            string file = Form1Tests.MakeFile(3 * 4000 + 123);
            // Deleting the target first means the byte comparison can only pass on a file written
            // by this run.
            File.Delete("signpad_firmware.bin");
            using (new Server("1.0.1", file))
            using (var ui = new FormDriver())
            {
                ui.Connect();
                StartTmsUpdate(ui);
                ui.AnswerBox("펌웨어 업데이트가 완료되었습니다.");
                ui.WaitLog("현재 리더기 버전: 1.0.0");
                ui.WaitLog("TMS 서버 최신 버전: 1.0.1");
                ui.WaitLog("P1 세션 시작: 총블록=4");
                ui.WaitLog("EOT 수신 완료");
                ui.WaitLog("파일 저장 완료");
                ui.WaitLog("다운로드 파일 삭제");
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes("signpad_firmware.bin"));
                Assert.False(File.Exists(Download));
            }
        }

        [Fact]
        public void SameVersion_NeedsNoUpdate()
        {
            using (new Server("1.0.0", Form1Tests.MakeFile(4000)))
            using (var ui = new FormDriver())
            {
                ui.Connect();
                StartTmsUpdate(ui);
                ui.AnswerBox("업데이트가 필요하지 않습니다");
                // With equal versions no P1 download may start.
                Assert.DoesNotContain(ui.Log(), l => l.Contains("P1 다운로드"));
            }
        }

        [Fact]
        public void ServerNotRunning_FailsToConnect()
        {
            using (var ui = new FormDriver())
            {
                // No server is running here, so the update fails at the connection step.
                StartTmsUpdate(ui);
                ui.WaitLog("TMS서버 연결 실패");
            }
        }

        [Fact]
        public void NoReader_DeletesTheDownload()
        {
            using (new Server("1.0.1", Form1Tests.MakeFile(2 * 4000)))
            using (var ui = new FormDriver())
            {
                StartTmsUpdate(ui);
                ui.AnswerBox("리더기 연결을 확인해주세요.");
                ui.WaitLog("리더기가 연결되지 않아");
                ui.WaitLog("다운로드 파일 삭제");
                Assert.False(File.Exists(Download));
            }
        }

        [Fact]
        public void Stop_DuringDownload_SendsCanAndLeavesNoFile()
        {
            // Three hundred blocks keep the download running long enough for the stop to arrive
            // after the first block.
            using (new Server("1.0.1", Form1Tests.MakeFile(300 * 4000)))
            using (var ui = new FormDriver())
            {
                StartTmsUpdate(ui);
                ui.WaitLog("블록 수신: #0000001");
                ui.StopWithYes();
                ui.AnswerBox("TMS 다운로드가 중단되었습니다.");
                ui.WaitLog("사용자에 의해 TMS 다운로드 중단됨");
                ui.WaitLog("CTRL 수신: EOT");
                Assert.DoesNotContain(ui.Log(), l => l.Contains("파일 저장 완료"));
                Assert.False(File.Exists(Download));

                // The stop ends that download only: the next one runs.
                StartTmsUpdate(ui);
                // Two session starts show a second download began after the stop; SpinUntil polls
                // for up to 20 seconds and shows the log on failure.
                Assert.True(SpinWait.SpinUntil(() => ui.Log().Count(l => l.Contains("P1 세션 시작")) == 2, 20000), string.Join("\n", ui.Log()));
            }
        }
    }
}
