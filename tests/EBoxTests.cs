/*
 * Drives the EBox form end to end. Each test that runs the form starts it on its own STA thread,
 * as Program.Main would, and waits until it is shown. It then reads the clock and status labels
 * through Invoke. Python helper processes are started on ports taken from the app settings: the
 * sales one is given a JSON file, and the SQL one a temp file that the tests read back as one JSON
 * object per line. Every helper is killed in a finally block.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ObnoNo.Tests
{
    public class EBoxTests
    {
        /// <summary>
        /// Resolves four folders up from the test output folder, so the helper scripts and
        /// sales_notes.json are found from the build output rather than the working directory.
        /// </summary>
        static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
        static readonly string SalesPort = new Uri(ConfigurationManager.AppSettings["SalesUrl"]).Port.ToString();
        /// <summary>
        /// The port is the part after the comma in DataSource, so "host,14330" gives "14330".
        /// </summary>
        static readonly string SqlPort = ConfigurationManager.AppSettings["DataSource"].Split(',')[1];

        static Process StartStub(string script, string port, string file)
        {
            // The -u flag unbuffers the script's output so its ready line arrives at once; the
            // port and file are passed as arguments.
            var stub = Process.Start(new ProcessStartInfo("python3", $"-u \"{Path.Combine(Stubs, script)}\" {port} \"{file}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Blocks until the helper reports it is listening, so the form never connects before
            // the port is open; any other first line fails the test.
            Assert.Equal("listening", stub.StandardOutput.ReadLine());
            return stub;
        }

        // Runs the form as Program.Main does and reads the clock and the status line once it has
        // been shown for a while; fails when the window is not shown within 20 seconds. With
        // errorDialog, the load's error dialog must come first, and is closed.
        static string[] RunForm(bool errorDialog = false)
        {
            EBox form = null;
            var shown = new ManualResetEvent(false);
            // Application.Run gets its own thread so this one can wait, and WinForms needs STA;
            // IsBackground keeps a stuck form from holding the test process open.
            var ui = new Thread(() =>
            {
                form = new EBox();
                form.Shown += (s, e) => shown.Set();
                Application.Run(form);
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            if (errorDialog)
            {
                Form dialog = null;
                // Any open form other than EBox counts as the dialog, and it is closed on its own
                // thread through Invoke.
                Assert.True(SpinWait.SpinUntil(() => (dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is EBox))) != null, 20000), "no error dialog");
                dialog.Invoke(new Action(dialog.Close));
            }
            Assert.True(shown.WaitOne(20000), "the window was not shown");
            Thread.Sleep(1500);
            string[] texts = null;
            // Controls are read and the form is closed on the UI thread; closing ends
            // Application.Run, which lets Join succeed.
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
        public void CredentialsAreReadFromTheSettingsNotBuiltIntoTheProgram()
        {
            // This code page turns each byte into one char, so the assembly's raw bytes can be
            // searched as a string.
            Encoding bytes = Encoding.GetEncoding(28591);
            string program = bytes.GetString(File.ReadAllBytes(typeof(EBox).Assembly.Location));
            foreach (string key in new[] { "SalesAuthorization", "SalesCookie", "UserID", "Password" })
            {
                // The program's string literals are stored as UTF-16.
                Assert.DoesNotContain(bytes.GetString(Encoding.Unicode.GetBytes(ConfigurationManager.AppSettings[key])), program);
            }
        }

        [Fact]
        public void ShownFormRunsItsClock()
        {
            // With no helper processes started, the load is expected to show an error dialog
            // first, yet the clock must still show a time other than zero.
            string clock = RunForm(errorDialog: true)[0];
            Assert.NotEqual("00:00:00", clock);
            Assert.Matches(new Regex(@"^\d\d:\d\d:\d\d$"), clock);
        }

        [Fact]
        public void EveryOrderLineIsStoredOnce()
        {
            string result = Path.GetTempFileName();
            Process sales = StartStub("sales_service.py", SalesPort, Path.Combine(Stubs, "sales_notes.json"));
            Process sql = StartStub("sql_server.py", SqlPort, result);
            try
            {
                Assert.Equal("Se enviaron las facturas a la BD", RunForm()[1]);
                var calls = File.ReadAllLines(result).Select(JObject.Parse).ToList();
                Assert.All(calls, call => Assert.Equal("CRM.dbo.RecibeFacturaEbox", (string)call["procedure"]));
                var values = calls.Select(call => call["parameters"]).ToList();
                // Three rows in order: SO001 has two lines and SO002 has one. @total repeats the
                // order's total on each of its lines, while @subtotalL is per line, as in 10 and
                // 10 for SO001's 22.4.
                Assert.Equal(new[] { "Ana Torres", "Ana Torres", "Luis Mora" }, values.Select(v => (string)v["@partner"]));
                Assert.Equal(new[] { "SO001", "SO001", "SO002" }, values.Select(v => (string)v["@order_number"]));
                Assert.Equal(new[] { "Cable USB", "Mouse", "Teclado" }, values.Select(v => (string)v["@product"]));
                Assert.Equal(new[] { 2.0, 1.0, 1.0 }, values.Select(v => (double)v["@quantity"]));
                Assert.Equal(new[] { 22.4, 22.4, 56.0 }, values.Select(v => (double)v["@total"]));
                Assert.Equal(new[] { 10.0, 10.0, 50.0 }, values.Select(v => (double)v["@subtotalL"]));

                // Nothing is left to sync on a second start.
                Assert.Equal("No hay facturas para descargar", RunForm()[1]);
                // The file still holds three lines, so no row from the first run was sent again.
                Assert.Equal(3, File.ReadAllLines(result).Length);
            }
            finally
            {
                // Killing in finally frees the ports even when an assertion fails.
                sales.Kill();
                sql.Kill();
            }
        }

        [Fact]
        public void UnreachableSalesServiceShowsAnErrorAndStoresNothing()
        {
            string result = Path.GetTempFileName();
            Process sql = StartStub("sql_server.py", SqlPort, result);
            try
            {
                // No sales helper is started, so the status label is expected to keep this text,
                // and the SQL helper records nothing.
                Assert.Equal("Descargar facturas EBox", RunForm(errorDialog: true)[1]);
                Assert.Empty(File.ReadAllLines(result));
            }
            finally
            {
                sql.Kill();
            }
        }
    }
}
