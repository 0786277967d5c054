/*
 * Polls a list of HTTP endpoints one after another and shows each endpoint's reply as a block of
 * 32 round indicator lights. Each reply is scanned for assignments of the form "var NAME = bits;".
 * The four names in VarNames each fill one row of eight lights. A single button starts the loop,
 * which runs as awaited code on the UI thread, and a second click or closing the form cancels it
 * through the shared _cts. The devices list is built once from IpList and must stay index-aligned
 * with it, because the loop uses the same index d for both the request and the UI block it
 * updates.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MultiIpFetch
{
    /// <summary>
    /// IO cihazlarını 250 ms zaman aşımıyla sırayla sorgular, dönen var X = 0101 bit'lerini
    /// (LSB sağda) okur ve her cihazın 32 girişinin "açık / kapalı" durumunu LED olarak gösterir.
    /// Beklenen yanıt örneği:  var PBBIN = 0101;  var PDBIN = 0000;  var PABIN = 0000; var PEBIN = 0000;
    /// </summary>
    public class Form1 : Form
    {
        // ---- Tunable parameters ---------------------------------------------
        private static readonly TimeSpan Timeout    = TimeSpan.FromMilliseconds(250);
        /// <summary>
        /// Wait between two consecutive requests in one pass. No wait follows the last device, so
        /// the next pass starts at once.
        /// </summary>
        private static readonly TimeSpan RequestGap = TimeSpan.FromMilliseconds(1);

        // Parses lines like:  var PBBIN = 0101;  or  var PDBIN = 1100;  etc.
        private static readonly Regex Pattern = new Regex(
            @"var\s+([A-Za-z0-9_]+)\s*=\s*([01]+)\s*;",
            RegexOptions.Compiled);

        // Ordered variable names used as the device "row" labels.
        private static readonly string[] VarNames =
        {
            "PBBIN", "PDBIN", "PABIN", "PEBIN"
        };

        // Sorgulanan cihaz adresleri.
        private static readonly List<string> IpList = new List<string>
        {
            "http://203.0.113.10:250/s",
            "http://10.220.125.145:248/s",
            "http://10.220.125.155:250/s",
            "http://10.220.125.145:248/s",
            "http://203.0.113.10:250/s",
            "http://10.220.125.145:248/s",
            "http://10.220.125.155:250/s",
            "http://10.220.125.145:248/s",
            "http://10.220.125.155:250/s",
            "http://10.220.125.145:248/s",
            "http://10.220.125.155:250/s",
            "http://10.220.125.145:248/s",
            "http://203.0.113.10:250/s",
            "http://10.220.125.145:248/s",
            "http://10.220.125.155:250/s",
            "http://10.220.125.145:248/s",
            "http://203.0.113.10:250/s",
        };

        /// <summary>
        /// One static client is shared by every request. The 250 ms limit comes from a per-request
        /// token, not from the client's own Timeout.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();
        /// <summary>
        /// Exists only while a loop is running. It is created on start, cancelled by a second click
        /// or by closing the form, and disposed and nulled in the finally block.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Decides whether a button click starts the loop or asks it to stop.
        /// </summary>
        private bool _running = false;

        // ---- UI state --------------------------------------------------------
        // Her cihaz için: cihaz grubu kutusu içindeki durum etiketi + 32 LED paneli
        /// <summary>
        /// Indicator panels and status label for one device's display.
        /// </summary>
        private class DeviceUi
        {
            public Label StatusLabel = null!;
            /// <summary>
            /// 4 names times 8 bits gives 32 lights, stored at index v * 8 + bit.
            /// </summary>
            public Panel[] Leds = new Panel[32];
        }

        /// <summary>
        /// Entry d belongs to IpList[d]. Both lists must have the same order and count.
        /// </summary>
        private readonly List<DeviceUi> devices = new List<DeviceUi>();

        // 5 cihaz / satır.
        // Her LED panel'i kendi etiketiyle birlikte kendi cihazına ait GroupBox'ın içinde.
        private const int DeviceLedSize     = 12;     // yuvarlak LED çapı (px)
        /// <summary>
        /// Worked layout: bit 7 sits at x = 46 + 7 * 38 = 312, and its light at 312 + 11 = 323. It
        /// ends at 335, inside the 360-wide block.
        /// </summary>
        private const int DeviceLedSpacingX = 38;     // LED'ler arası x mesafesi (devre)
        private const int DeviceGroupSpacingY = 48;   // değişken grupları arası y mesafesi
        private const int DeviceStartX      = 46;     // ilk LED sütununun x'i
        private const int DeviceStartY      = 34;     // ilk değişken satırının üst y'i (IP GroupBox başlığı üstte)
        private const int Columns           = 5;
        /// <summary>
        /// With 5 columns, the content width is 10 * 2 + 5 * 360 + 4 * 20 = 1900 px, wider than the
        /// panel, so it scrolls horizontally.
        /// </summary>
        private const int BlockWidth         = 360;
        private const int BlockHeight       = 250;
        private const int GapX              = 20;
        private const int GapY              = 15;
        private const int MarginX           = 10;
        private const int MarginY           = 10;

        private Label label1 = null!;
        private Button button1 = null!;
        private Panel panel1 = null!;
        private TextBox textBox1 = null!;
        private System.ComponentModel.IContainer? components = null;

        public Form1()
        {
            InitializeComponent();
            // MULTIIPFETCH_IPLIST ayarlıysa (virgülle ayrılmış adresler) listedeki adreslerin yerine geçer.
            string? ipListSetting = Environment.GetEnvironmentVariable("MULTIIPFETCH_IPLIST");
            // A non-blank setting replaces the whole built-in list. Entries are trimmed but not
            // filtered, so each comma-separated part becomes one entry.
            if (!string.IsNullOrWhiteSpace(ipListSetting))
            {
                IpList.Clear();
                foreach (var url in ipListSetting!.Split(','))
                    IpList.Add(url.Trim());
            }
            // Must run after IpList is final, because the number of blocks and the devices list
            // are sized from IpList.Count.
            BuildDeviceGrid();
        }

        // Cihazlar satır başına 5 blok olarak dizilir.
        private void BuildDeviceGrid()
        {
            // Both are cleared together so that device indexes restart at 0 along with the new
            // controls.
            panel1.Controls.Clear();
            devices.Clear();

            for (int d = 0; d < IpList.Count; d++)
            {
                // Example: d = 7 gives col 2 and row 1, so bx = 10 + 2 * 380 = 770 and by = 10 +
                // 265 = 275.
                int col = d % Columns;
                int row = d / Columns;
                int bx = MarginX + col * (BlockWidth + GapX);
                int by = MarginY + row * (BlockHeight + GapY);

                var devGroup = new GroupBox
                {
                    Name = $"deviceGroup{d + 1}",
                    Text = $"Cihaz {d + 1:D2}  —  {IpList[d]}",
                    Location = new Point(bx, by),
                    Size = new Size(BlockWidth, BlockHeight),
                    Font = new Font(Font, FontStyle.Bold),
                };
                panel1.Controls.Add(devGroup);

                // Cihaz durum etiketi — grubun sol üstünde
                var statusLabel = new Label
                {
                    Name = $"statusLabel{d + 1}",
                    Text = "Bekleniyor...",
                    AutoSize = false,
                    Location = new Point(8, 20),
                    Size = new Size(344, 16),
                    Font = new Font(Font.FontFamily, 8F, FontStyle.Regular),
                    ForeColor = Color.DimGray,
                };
                devGroup.Controls.Add(statusLabel);

                // Holds references to this block's status label and lights so later updates skip
                // control lookups by name.
                var ui = new DeviceUi { StatusLabel = statusLabel };
                int ledIndex = 0;

                // 4 değişken x 8 bit = 32 LED
                for (int v = 0; v < VarNames.Length; v++)
                {
                    // Değişken etiketi GroupBox un en solunda (grubun kenarına yapışık):
                    //   "PBBIN", "PDBIN", "PABIN", "PEBIN"
                    var varLabel = new Label
                    {
                        Name = $"varLabel{d + 1}_{v + 1}",
                        Text = VarNames[v],
                        AutoSize = false,
                        Width = 50,
                        Height = DeviceLedSize,
                        TextAlign = ContentAlignment.MiddleRight,
                        Font = new Font(Font.FontFamily, 8F, FontStyle.Bold),
                        Location = new Point(4, DeviceStartY + v * DeviceGroupSpacingY + 14),
                    };
                    devGroup.Controls.Add(varLabel);


                    for (int bit = 0; bit < 8; bit++)
                    {
                        // The caption sits at (lx, ly). The 12 px light is placed 11 px right and
                        // 15 px down, so its centre (11 + 6 = 17) lines up with the centre of the
                        // 34 px caption.
                        int lx = DeviceStartX + bit * DeviceLedSpacingX;
                        int ly = DeviceStartY + v * DeviceGroupSpacingY;

                        var lbl = new Label
                        {
                            Name = $"girisLabel{d + 1}_{ledIndex + 1}",
                            Text = $"G-{ledIndex + 1}",
                            AutoSize = false,
                            Width = 34,
                            Height = 14,
                            TextAlign = ContentAlignment.MiddleCenter,
                            Font = new Font(Font.FontFamily, 6.5F, FontStyle.Regular),
                            Location = new Point(lx, ly),
                        };
                        devGroup.Controls.Add(lbl);

                        var led = new Panel
                        {
                            Name = $"led{d + 1}_{ledIndex + 1}",
                            Width = DeviceLedSize,
                            Height = DeviceLedSize,
                            BackColor = devGroup.BackColor,
                            Tag = false,    // Tag her zaman bool olsun: SetLedState her zaman bool ile karşılaştıracak.
                            Location = new Point(lx + 13 - 2, ly + 15),
                        };
                        // The light is drawn only by this handler, which reads the on/off state
                        // from Tag.
                        led.Paint += Led_Paint;
                        devGroup.Controls.Add(led);
                        ui.Leds[ledIndex] = led;
                        ledIndex++;
                    }
                }
                devices.Add(ui);
            }

            // Panel içeriği scroll için biraz ek pay 
            int blocksRows = (int)Math.Ceiling(IpList.Count / (double)Columns);
            // Example with 17 devices: blocksRows = ceil(3.4) = 4, so contentH = 20 + 4 * 250 + 3
            // * 15 = 1065.
            int contentW = MarginX * 2 + Columns * BlockWidth + (Columns - 1) * GapX;
            int contentH = MarginY * 2 + blocksRows * BlockHeight + (blocksRows - 1) * GapY;
            panel1.AutoScrollMinSize = new Size(contentW, contentH);
        }

        // LED açıksa kırmızı (on), değilse beyaz (off)
        private void Led_Paint(object? sender, PaintEventArgs e)
        {
            var led = (Panel)sender!;
            // A Tag that is not a bool counts as off.
            bool on = led.Tag is bool b && b;
            Color fill = on ? Color.Red : Color.White;

            using (var brush = new SolidBrush(fill))
            using (var border = new Pen(Color.Black, 1.5f))
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // The 1 px inset and the size minus 3 keep the 1.5 px outline inside the 12 px
                // panel.
                e.Graphics.FillEllipse(brush, 1, 1, led.Width - 3, led.Height - 3);
                e.Graphics.DrawEllipse(border, 1, 1, led.Width - 3, led.Height - 3);
            }
        }

        // Bir LED'in durumunu günceller.
        private void SetLedState(Panel led, bool on)
        {
            if (led == null) return;
            // An unchanged state returns early, so a poll that repeats the same bits causes no
            // repaint.
            if (led.Tag is bool b && b == on) return;
            led.Tag = on;
            led.Invalidate();
        }

        // Her değişkenin ikili dizisini (LSB sağda) ilgili 8 LED'e yayar.
        private void ApplyVariablesToDevice(int deviceIndex, Dictionary<string, string> variables)
        {
            var leds = devices[deviceIndex].Leds;
            for (int v = 0; v < VarNames.Length; v++)
            {
                // A missing name or a null dictionary leaves bits null, which turns all 8 lights
                // of that row off.
                string? bits = variables != null && variables.TryGetValue(VarNames[v], out var b) ? b : null;
                for (int bit = 0; bit < 8; bit++)
                {
                    // This must match the ledIndex order in BuildDeviceGrid, which is v * 8 + bit.
                    int ledIdx = v * 8 + bit;
                    // Bits are read right to left, so bit 0 is the last character. With "0101",
                    // LEDs 0 and 2 light and 1 and 3 stay off. LEDs 4-7 are off because the string
                    // is shorter than 8. Only the last 8 characters of a longer string are used.
                    bool on = bits != null && bit < bits.Length && bits[bits.Length - 1 - bit] == '1';
                    SetLedState(leds[ledIdx], on);
                }
            }
        }

        /// <summary>Bir cihazın durum label + LED'lerini UI thread'de günceller.</summary>
        private void UpdateDeviceUi(int deviceIndex, FetchResult result)
        {
            // deviceIndex is zero-based here, while result.Index is one-based.
            var ui = devices[deviceIndex];

            // Durum etiketi
            if (result.Error != null)
            {
                // On error the lights are left as they were, so they keep showing the last
                // successful reply.
                ui.StatusLabel.ForeColor = Color.Firebrick;
                ui.StatusLabel.Text = $"HATA: {result.Error}  ({DateTime.Now:HH:mm:ss})";
            }
            else
            {
                ui.StatusLabel.ForeColor = Color.DimGray;
                ui.StatusLabel.Text = $"Son güncelleme: {DateTime.Now:HH:mm:ss}";
                ApplyVariablesToDevice(deviceIndex, result.Variables);
            }
        }

        // ---- Start / Stop ----------------------------------------------------
        private async void button1_Click(object? sender, EventArgs e)
        {
            if (!_running)
            {
                _running = true;
                button1.Text = "Durdur";
                label1.Text = "Durum: Çalışıyor";
                // A fresh source for each run, because a cancelled source cannot be reused.
                _cts = new CancellationTokenSource();

                try
                {
                    // The awaits resume on the UI thread, so the loop can update controls
                    // directly. The loop returns only by throwing, and a stop arrives here as
                    // OperationCanceledException, which is swallowed.
                    await RunPollingLoopAsync(_cts.Token);
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    // Any other exception also ends polling, and its message is written to the log
                    // box.
                    AppendLogLine("Beklenmeyen hata: " + ex.Message);
                }
                finally
                {
                    _running = false;
                    button1.Text = "Başlat";
                    label1.Text = "Durum: Durduruldu";
                    // It is nulled after disposal so that a later close or click does not call
                    // Cancel on a disposed source.
                    _cts?.Dispose();
                    _cts = null;
                }
            }
            else
            {
                label1.Text = "Durum: Durduruluyor...";
                // The request is noticed at the next token check, during the gap delay, or inside
                // the running fetch. The finally block above then resets the button and label.
                _cts?.Cancel();
            }
        }

        // ---- Polling loop ----------------------------------------------------
        // Cihazları sırayla, iptal edilene kadar sorgular.
        private async Task RunPollingLoopAsync(CancellationToken token)
        {
            // Repeats full passes over the list with no exit of its own. Only a thrown exception
            // ends it.
            while (true)
            {
                for (int d = 0; d < IpList.Count; d++)
                {
                    token.ThrowIfCancellationRequested();
                    // Passes d + 1 so that log entries are numbered from 1.
                    var result = await FetchOneAsync(d + 1, IpList[d], token);
                    AppendLog(result);
                    UpdateDeviceUi(d, result);
                    // Skipped after the last device, so passes run back to back.
                    if (d < IpList.Count - 1)
                        await Task.Delay(RequestGap, token);
                }
            }
        }

        private static async Task<FetchResult> FetchOneAsync(
            int index, string url, CancellationToken externalToken)
        {
            var result = new FetchResult { Index = index, Url = url };
            try
            {
                // The linked source fires either when the user stops or when the timeout elapses,
                // whichever comes first.
                using (var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(externalToken))
                {
                    // GetAsync by default buffers the whole body before completing, so the 250 ms
                    // covers headers and content together.
                    timeoutCts.CancelAfter(Timeout);
                    using (var response = await Client.GetAsync(url, timeoutCts.Token))
                    {
                        // A non-success status throws HttpRequestException, which the catch below
                        // turns into an error message.
                        response.EnsureSuccessStatusCode();
                        string text = await response.Content.ReadAsStringAsync();

                        var variables = new Dictionary<string, string>();
                        // If a name appears twice, the later value wins. Names not in VarNames are
                        // stored but never shown.
                        foreach (Match m in Pattern.Matches(text))
                            variables[m.Groups[1].Value] = m.Groups[2].Value;

                        result.Variables = variables;
                    }
                }
            }
            catch (OperationCanceledException) when (!externalToken.IsCancellationRequested)
            {
                // The filter means only the timeout lands here. When the user stopped polling, the
                // exception passes through to the loop and the button handler.
                result.Error = "zaman aşımı (timeout)";
            }
            catch (HttpRequestException ex)
            {
                // Exceptions of any other type are not caught here and end the loop in
                // button1_Click.
                result.Error = ex.Message;
            }

            // A returned result has either Variables set (on success) or Error set (on a handled
            // failure).
            return result;
        }

        // ---- Logging & helpers -----------------------------------------------
        private void AppendLog(FetchResult r)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"[{r.Index:D2}] {r.Url}");

            if (r.Error != null)
            {
                sb.AppendLine($"     HATA: {r.Error}");
            }
            else
            {
                foreach (var name in VarNames)
                {
                    // A name missing from the reply is logged with a placeholder instead of
                    // failing.
                    string bits = r.Variables.TryGetValue(name, out var v) ? v : "BULUNAMADI";
                    // The -7 alignment pads names to seven characters so the colons line up.
                    sb.AppendLine($"     {name,-7}: {bits}");
                }
            }
            // A 60-character dash line separates entries.
            sb.Append(new string('-', 60));

            AppendLogLine(sb.ToString());
        }

        private void AppendLogLine(string text)
        {
            textBox1.AppendText(text + Environment.NewLine);
            // Once the box passes 500 lines, only the newest 300 are kept. This happens even
            // though the box is created hidden.
            if (textBox1.Lines.Length > 500)
            {
                var lines = textBox1.Lines;
                var trimmed = new string[300];
                Array.Copy(lines, lines.Length - 300, trimmed, 0, 300);
                textBox1.Lines = trimmed;
            }
            // Moves the caret to the end so the newest entry scrolls into view.
            textBox1.SelectionStart = textBox1.Text.Length;
            textBox1.ScrollToCaret();
        }

        // ---- Form events -----------------------------------------------------
        private void Form1_FormClosing(object? sender, FormClosingEventArgs e)
        {
            // Cancelling here lets a running loop end through its normal finally path while the
            // form closes.
            _cts?.Cancel();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                // Only the designer container is disposed here. Controls added to Controls are
                // disposed by the base class.
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets fixed positions for the status label, button, scrolling device panel and log box.
        /// The log box starts with Visible set to false.
        /// </summary>
        private void InitializeComponent()
        {
            label1 = new Label();
            button1 = new Button();
            panel1 = new Panel();
            textBox1 = new TextBox();
            SuspendLayout();
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            label1.Location = new Point(12, 15);
            label1.Name = "label1";
            label1.Size = new Size(138, 19);
            label1.TabIndex = 0;
            label1.Text = "Durum: Durduruldu";
            // 
            // button1
            // 
            button1.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            button1.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            button1.Location = new Point(1098, 10);
            button1.Name = "button1";
            button1.Size = new Size(120, 35);
            button1.TabIndex = 1;
            button1.Text = "Başlat";
            button1.UseVisualStyleBackColor = true;
            button1.Click += button1_Click;
            // 
            // panel1
            // 
            panel1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            panel1.AutoScroll = true;
            panel1.BackColor = Color.WhiteSmoke;
            panel1.BorderStyle = BorderStyle.FixedSingle;
            panel1.Location = new Point(12, 55);
            panel1.Name = "panel1";
            panel1.Size = new Size(1720, 630);
            panel1.TabIndex = 2;
            // 
            // textBox1
            // 
            textBox1.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            textBox1.Font = new Font("Consolas", 8.5F);
            textBox1.Location = new Point(12, 497);
            textBox1.Multiline = true;
            textBox1.Name = "textBox1";
            textBox1.ReadOnly = true;
            textBox1.ScrollBars = ScrollBars.Vertical;
            textBox1.Size = new Size(1206, 140);
            textBox1.TabIndex = 3;
            textBox1.Visible = false;
            // 
            // Form1
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1284, 660);
            Controls.Add(textBox1);
            Controls.Add(panel1);
            Controls.Add(button1);
            Controls.Add(label1);
            Font = new Font("Segoe UI", 9F);
            MinimumSize = new Size(1080, 600);
            Name = "Form1";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "IO Durum İzleyici";
            WindowState = FormWindowState.Maximized;
            FormClosing += Form1_FormClosing;
            ResumeLayout(false);
            PerformLayout();
        }

        // A single fetch result (one GET)
        /// <summary>
        /// Holds one device's poll outcome; Index ties it back to the device's position.
        /// </summary>
        private class FetchResult
        {
            /// <summary>
            /// One-based position of the device in IpList.
            /// </summary>
            public int Index;
            public string Url = null!;
            /// <summary>
            /// Null when Error is set.
            /// </summary>
            public Dictionary<string, string> Variables = null!;
            /// <summary>
            /// Null on success. It holds a timeout text or the HTTP exception message otherwise.
            /// </summary>
            public string? Error;
        }
    }
}
