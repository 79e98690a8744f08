using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ObnoNo.Tests
{
    public class EBoxTests
    {
        // Runs the form as Program.Main does and reads the clock and the status line once it has
        // been shown for a while; fails when the window is not shown within 20 seconds.
        static string[] RunForm()
        {
            EBox form = null;
            var shown = new ManualResetEvent(false);
            var ui = new Thread(() =>
            {
                form = new EBox();
                form.Shown += (s, e) => shown.Set();
                Application.Run(form);
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(shown.WaitOne(20000), "the window was not shown");
            Thread.Sleep(1500);
            string[] texts = null;
            form.Invoke(new Action(() =>
            {
                texts = new[] { form.Controls["lblMostrarHoraActual"].Text, form.Controls["lblHoraMonitoreo"].Text };
                form.Close();
            }));
            Assert.True(ui.Join(5000));
            return texts;
        }

        [Fact]
        public void FormLoadsItsIconFromTheResources()
        {
            using (var form = new EBox())
            {
                Assert.Equal("FrmEBox", form.Text);
                Assert.Equal(16, form.Icon.Width);
            }
        }

        [Fact]
        public void ShownFormRunsItsClock()
        {
            string clock = RunForm()[0];
            Assert.NotEqual("00:00:00", clock);
            Assert.Matches(new Regex(@"^\d\d:\d\d:\d\d$"), clock);
        }
    }
}
