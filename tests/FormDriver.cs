/*
 * Gives tests a shown Form1 and ways to work it from the test thread. All forms live on one STA
 * thread, created on first use, that runs a message loop under a
 * WindowsFormsSynchronizationContext. Each driver creates and shows its Form1 there and waits for
 * Shown. Calls reach that thread through Invoke and clicks through BeginInvoke, while the log and
 * open windows are polled with SpinWait. Controls and message box parts are found by their private
 * member names through reflection. The assembly attribute stops tests from running in parallel,
 * since they share this thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using AlraDex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlraDex.Tests
{
    /// <summary>
    /// Shows Form1 on one UI thread that all tests share (Mono's X11 driver wants one), and works
    /// its controls as a user would.
    /// </summary>
    sealed class FormDriver : IDisposable
    {
        /// <summary>
        /// Lazy starts the thread only once; waiting on ready makes sure context is set before it
        /// is returned.
        /// </summary>
        static readonly Lazy<SynchronizationContext> UiThread = new Lazy<SynchronizationContext>(() =>
        {
            SynchronizationContext context = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(context = new WindowsFormsSynchronizationContext());
                ready.Set();
                // Run with no main form keeps the loop alive after each test's Form1 closes.
                Application.Run();
            }) { IsBackground = true };
            // Windows Forms needs an STA thread, and the apartment must be set before Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return context;
        });

        public Form1 Form { get; private set; }

        public FormDriver()
        {
            var shown = new ManualResetEventSlim();
            // Send blocks until the form has been created and Show has been called.
            UiThread.Value.Send(_ =>
            {
                Form = new Form1();
                Form.Shown += (s, e) => shown.Set();
                Form.Show();
            }, null);
            Assert.True(shown.Wait(20000), "Form1 did not show");
        }

        public T Control<T>(string name) where T : Control
        {
            return (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        public T OnUi<T>(Func<T> func)
        {
            // Invoke runs func on the UI thread and waits for its result.
            return (T)Form.Invoke(func);
        }

        public void OnUi(Action action)
        {
            Form.Invoke(action);
        }

        /// <summary>Clicks without waiting, since a click may open a modal box.</summary>
        public void Click(string button)
        {
            Form.BeginInvoke(new Action(() => Control<Button>(button).PerformClick()));
        }

        public List<string> Log()
        {
            // SubItems[2] is the third column, 내용.
            return OnUi(() => Control<ListView>("lv_view").Items.Cast<ListViewItem>().Select(i => i.SubItems[2].Text).ToList());
        }

        public void WaitLog(string text, int timeoutMs = 20000)
        {
            // On timeout the message includes the whole log, to show what did happen.
            Assert.True(SpinWait.SpinUntil(() => Log().Any(l => l.Contains(text)), timeoutMs),
                "log lacks \"" + text + "\":\n" + string.Join("\n", Log()));
        }

        public Form WaitForm(Func<Form, bool> match, int timeoutMs = 20000)
        {
            Form found = null;
            Assert.True(SpinWait.SpinUntil(() => (found = OnUi(() => Application.OpenForms.Cast<Form>().FirstOrDefault(match))) != null, timeoutMs),
                "no such window:\n" + string.Join("\n", Log()));
            return found;
        }

        /// <summary>Waits for a message box, checks its text and clicks its OK, Yes or No button.</summary>
        public void AnswerBox(string text, string button = "Ok")
        {
            // The box is recognised by its type name, MessageBoxForm.
            Form box = WaitForm(f => f.GetType().Name == "MessageBoxForm");
            string shown = OnUi(() => (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
            // The button name picks the private handler, for example "Yes" calls YesClick.
            OnUi(() => box.GetType().GetMethod(button + "Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(box, new object[] { box, EventArgs.Empty }));
            // The text is checked only after the click, so a mismatch still leaves the box closed
            // for the tests that follow.
            Assert.Contains(text, shown);
        }

        /// <summary>업데이트 종료, answered Yes.</summary>
        public void StopWithYes()
        {
            Click("btn_upgrade_end");
            AnswerBox("진행 중인 작업을 중단하시겠습니까?", "Yes");
        }

        public void Connect()
        {
            Click("btn_Connect");
            // Connecting counts as done once the B9 answer shows in the log.
            WaitLog("B9 전문");
        }

        /// <summary>Closes Form1 and whatever box it left open.</summary>
        public void Dispose()
        {
            // Reverse closes the boxes opened later before Form1 itself.
            OnUi(() => Application.OpenForms.Cast<Form>().Reverse().ToList().ForEach(f => f.Close()));
        }
    }
}
