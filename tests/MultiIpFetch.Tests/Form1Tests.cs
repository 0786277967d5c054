/*
 * xUnit tests drive the Windows Forms polling window against local HTTP devices. Device serves a
 * free loopback port and answers each request on a pool thread with its current Status and Body
 * after DelayMs, counting accepted requests. Each test puts the device URLs in an environment
 * variable before constructing Form1, clicks the start/stop button, and pumps messages with
 * WaitFor or Pump while checking LED panel Tags, labels and the log box. Parallelization is
 * disabled because tests share that process-wide variable and the UI thread.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MultiIpFetch.Tests
{
    /// <summary>An IO device on 127.0.0.1 for one test: answers each GET with Status and Body after DelayMs.</summary>
    sealed class Device : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Tests change Body and Status while serving tasks read them, so volatile makes each
        /// response see the latest value.
        /// </summary>
        public volatile string Body = "";
        public volatile int Status = 200;
        public int DelayMs;
        /// <summary>
        /// Incremented with Interlocked on the serving thread and read by the test thread; a
        /// request counts once accepted, even if its response is never sent.
        /// </summary>
        public int Requests;
        public string Url { get; }

        public Device(string body)
        {
            Body = body;
            // Binding to port 0 lets the OS choose a free port, which is then released and reused
            // for the HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/s";
            // The prefix is the port's root, so the /s path in Url matches it.
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            // A background thread does not keep the test process alive after the tests end.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContext throws once Dispose closes the listener, which ends this loop.
                try { ctx = _listener.GetContext(); } catch { return; }
                Interlocked.Increment(ref Requests);
                // Each response runs on its own task so a delayed reply does not block accepting
                // the next request.
                Task.Run(() =>
                {
                    // Any failure while replying, such as a client that has already disconnected,
                    // is swallowed so the task ends quietly.
                    try
                    {
                        Thread.Sleep(DelayMs);
                        // Body is read after the delay, so a change made during the sleep is what
                        // gets sent.
                        var bytes = Encoding.ASCII.GetBytes(Body);
                        ctx.Response.StatusCode = Status;
                        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        ctx.Response.Close();
                    }
                    catch { }
                });
            }
        }

        public void Dispose() => _listener.Close();
    }

    public class Form1Tests : IDisposable
    {
        private Form1? _form;

        // Closes the test's window as a user would, so that its polling ends before the next test.
        public void Dispose()
        {
            if (_form != null && !_form.IsDisposed) _form.Close();
            Pump(300);
        }

        private Form1 Open(params Device[] devices)
        {
            // With this context installed, code that posts to the current context runs on the test
            // thread whenever Application.DoEvents pumps.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // Device numbers follow this comma-separated order, starting at 1.
            Environment.SetEnvironmentVariable("MULTIIPFETCH_IPLIST", string.Join(",", devices.Select(d => d.Url)));
            _form = new Form1();
            _form.Show();
            return _form;
        }

        /// <summary>
        /// Single fails the test if the recursive search finds no match or more than one.
        /// </summary>
        private static T Find<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();

        /// <summary>
        /// LED state is read from the panel's Tag as a bool; device and LED numbers are 1-based, as
        /// in led1_17.
        /// </summary>
        private static bool Lit(Form form, int device, int led) => (bool)Find<Panel>(form, $"led{device}_{led}").Tag;

        private static void Click(Form form) => Find<Button>(form, "button1").PerformClick();

        // Pumps the form's messages until the condition holds; fails after 15 s.
        private static void WaitFor(Func<bool> condition, string what)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(sw.Elapsed < TimeSpan.FromSeconds(15), "Beklenen durum gelmedi: " + what);
                Application.DoEvents();
                Thread.Sleep(5);
            }
        }

        // Keeps pumping for a while, so that a loop that should have ended would show itself.
        private static void Pump(int ms)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(5); }
        }

        [Fact]
        public void Start_BuildsOneGroupPerDevice_WithoutPolling()
        {
            using (var a = new Device(""))
            using (var b = new Device(""))
            {
                var form = Open(a, b);
                // Group titles use a two-digit device number.
                Assert.Equal($"Cihaz 02  —  {b.Url}", Find<GroupBox>(form, "deviceGroup2").Text);
                Assert.Empty(form.Controls.Find("deviceGroup3", true));
                Assert.Equal("Bekleniyor...", Find<Label>(form, "statusLabel1").Text);
                Assert.All(Enumerable.Range(1, 32), i => Assert.False(Lit(form, 1, i)));
                Pump(300);
                // Pumping for 300 ms with no requests shows that polling waits for the button.
                Assert.Equal(0, a.Requests + b.Requests);
            }
        }

        [Fact]
        public void Start_PollsDeviceAndLightsItsBits()
        {
            using (var dev = new Device("var PBBIN = 0101; var PDBIN = 1100;"))
            {
                var form = Open(dev);
                var status = Find<Label>(form, "statusLabel1");
                Click(form);
                Assert.Equal("Durum: Çalışıyor", Find<Label>(form, "label1").Text);
                WaitFor(() => status.Text.StartsWith("Son güncelleme:"), "Son güncelleme");
                var lit = Enumerable.Range(1, 32).Where(i => Lit(form, 1, i));
                // Bits count from the right: PBBIN 0101 gives LEDs 1 and 3, and PDBIN 1100, based
                // at LED 9, gives 11 and 12.
                Assert.Equal(new[] { 1, 3, 11, 12 }, lit);
                string log = Find<TextBox>(form, "textBox1").Text;
                Assert.Contains($"[01] {dev.Url}", log);
                Assert.Contains("PBBIN  : 0101", log);
                Assert.Contains("PDBIN  : 1100", log);
                // A variable absent from the body is logged as BULUNAMADI.
                Assert.Contains("PABIN  : BULUNAMADI", log);
            }
        }

        [Fact]
        public void StopAndClose_EndTheRequests()
        {
            using (var dev = new Device("var PBBIN = 1;"))
            {
                var form = Open(dev);
                var button = Find<Button>(form, "button1");
                Click(form);
                // Waiting for more than two requests ensures polling is running before it is
                // stopped.
                WaitFor(() => dev.Requests > 2, "istekler");
                Click(form);
                WaitFor(() => button.Text == "Başlat", "Başlat");
                Assert.Equal("Durum: Durduruldu", Find<Label>(form, "label1").Text);
                int afterStop = dev.Requests;
                Pump(300);
                Assert.Equal(afterStop, dev.Requests);

                Click(form);
                WaitFor(() => dev.Requests > afterStop + 2, "yeniden istekler");
                form.Close();
                // The short pump lets an in-flight request be counted before the snapshot.
                Pump(100);
                int afterClose = dev.Requests;
                Pump(300);
                Assert.Equal(afterClose, dev.Requests);
            }
        }

        [Fact]
        public void Rules_MissingVariable_LongBits_ErrorStatus_Timeout()
        {
            using (var dev = new Device("var PBBIN = 1; var PABIN = 11111111; var PEBIN = 1100000001;"))
            using (var slow = new Device("var PBBIN = 1;") { DelayMs = 600 })
            {
                var form = Open(dev, slow);
                var status = Find<Label>(form, "statusLabel1");
                Click(form);
                // PABIN 11111111 lights LEDs 17 to 24.
                WaitFor(() => Lit(form, 1, 17), "PABIN LED'leri");
                // Only the last 8 characters of PEBIN count: "00000001".
                Assert.Equal(new[] { 25 }, Enumerable.Range(25, 8).Where(i => Lit(form, 1, i)));

                // Dropping PABIN and PEBIN should turn LEDs 17 to 32 off.
                dev.Body = "var PBBIN = 1;";
                WaitFor(() => !Lit(form, 1, 17), "eksik PABIN");
                Assert.All(Enumerable.Range(17, 16), i => Assert.False(Lit(form, 1, i)));

                dev.Status = 500;
                WaitFor(() => status.Text.StartsWith("HATA: ") && status.Text.Contains("500"), "HATA durumu");
                // On an error status the LEDs keep their last state, so LED 1 stays lit.
                Assert.True(Lit(form, 1, 1));

                var slowStatus = Find<Label>(form, "statusLabel2");
                Assert.StartsWith("HATA: zaman aşımı (timeout)", slowStatus.Text);
            }
        }

        [Fact]
        public void Log_KeepsNewest300LinesPast500()
        {
            using (var dev = new Device("var PBBIN = 1;"))
            {
                var form = Open(dev);
                var log = Find<TextBox>(form, "textBox1");
                int max = 0;
                Click(form);
                WaitFor(() =>
                {
                    // Each body carries the next request number as 12 binary digits, so every log
                    // entry identifies its request.
                    dev.Body = $"var PBBIN = {Convert.ToString(dev.Requests + 1, 2).PadLeft(12, '0')};";
                    max = Math.Max(max, log.Lines.Length);
                    return dev.Requests > 120;
                }, "120 istek");
                Click(form);
                WaitFor(() => Find<Button>(form, "button1").Text == "Başlat", "Başlat");
                // The log must grow past 300 lines but stay within 501.
                Assert.InRange(max, 300, 501);
                var logged = Regex.Matches(log.Text, "PBBIN  : ([01]+)").Cast<Match>().Select(m => Convert.ToInt32(m.Groups[1].Value, 2));
                // The oldest logged number above 1 shows the earliest entries were trimmed, while
                // the newest stay.
                Assert.True(logged.First() > 1, "en eski kayıtlar silinmeli");
                Assert.True(logged.Last() > 100, "en yeni kayıtlar kalmalı");
            }
        }
    }
}
