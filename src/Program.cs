/*
 * Runs one instance of a WinForms app per Windows user and hosts its floating WebView2 overlay.
 * Main takes a per-user named mutex. A second launch sends its countycontrol: argument through a
 * per-user named pipe and exits. The first launch registers the countycontrol: URL handler under
 * the current user's registry, starts a background thread that hands each pipe message to
 * MainForm.HandleLink, and runs the message loop. OverlayForm shares one Settings object with its
 * owner and writes its bounds into it on close, drag and resize. It can only navigate once its
 * WebView2 has a CoreWebView2.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CountyControl
{
    // The standalone overlay. Borderless, always on top, never takes focus until you click in,
    // so it floats over a game without stealing input. Opacity and bounds come from Settings.
    internal sealed class OverlayForm : Form
    {
        /// <summary>
        /// Ready is false while CoreWebView2 is null. Show skips navigation then and does not
        /// record the URL in shown.
        /// </summary>
        public bool Ready { get { return web.CoreWebView2 != null; } }
        public Microsoft.Web.WebView2.Core.CoreWebView2 Core { get { return web.CoreWebView2; } }

        private readonly MainForm owner;
        private readonly Settings settings;
        private readonly Microsoft.Web.WebView2.WinForms.WebView2 web = new Microsoft.Web.WebView2.WinForms.WebView2
        {
            Dock = DockStyle.Fill,
            DefaultBackgroundColor = Color.FromArgb(9, 9, 11),
        };
        /// <summary>
        /// Holds the last URL navigated to. Show compares against it, so calling it again with the
        /// same guild does not reload the page.
        /// </summary>
        private string shown;
        /// <summary>
        /// Created on the first Minimize and reused after that.
        /// </summary>
        private BubbleForm bubble;

        [DllImport("user32")] private static extern bool ReleaseCapture();
        [DllImport("user32")] private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

        public OverlayForm(MainForm owner, Settings settings)
        {
            this.owner = owner;
            this.settings = settings;
            Text = "MDT";
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Color.FromArgb(9, 9, 11);
            MinimumSize = new Size(300, 360);
            StartPosition = FormStartPosition.Manual;

            var screen = Screen.PrimaryScreen.WorkingArea;
            var saved = settings.OverlayBounds;
            // Saved bounds are used only if they intersect some screen's working area. Otherwise
            // the default applies: for a 1920x1040 working area at the origin that gives x=1000,
            // y=220, 900x600, which is 20 px in from the right edge and centred vertically.
            Bounds = saved != null && Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(saved.Value))
                ? saved.Value
                : new Rectangle(screen.Right - 920, screen.Top + (screen.Height - 600) / 2, 900, 600);
            Controls.Add(web);
            ApplyOpacity();

            // Only a user close is cancelled and turned into a hide, with the bounds stored first.
            // Other close reasons let the form actually close.
            FormClosing += (_, e) =>
            {
                if (e.CloseReason != CloseReason.UserClosing) return;
                e.Cancel = true;
                settings.OverlayBounds = Bounds;
                Hide();
            };
        }

        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Round(); }
        protected override void OnResize(EventArgs e) { base.OnResize(e); Round(); }
        /// <summary>
        /// Clips the form to a rounded rectangle with 24 px corner radius, since each arc has a 48
        /// px diameter. It is rebuilt on handle creation and every resize because the region is
        /// built from the current width and height.
        /// </summary>
        private void Round()
        {
            using (var p = new System.Drawing.Drawing2D.GraphicsPath())
            {
                const int d = 48;
                int w = Width, h = Height;
                p.AddArc(0, 0, d, d, 180, 90);
                p.AddArc(w - d, 0, d, d, 270, 90);
                p.AddArc(w - d, h - d, d, d, 0, 90);
                p.AddArc(0, h - d, d, d, 90, 90);
                p.CloseFigure();
                Region = new Region(p);
            }
        }
        protected override CreateParams CreateParams
        {
            get { var cp = base.CreateParams; cp.ExStyle |= 0x00000080; return cp; }
        }

        /// <summary>
        /// Bounds are stored after SendMessage returns, so the saved rectangle is wherever the
        /// window sits once that call completes.
        /// </summary>
        public void BeginDrag()
        {
            ReleaseCapture();
            SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
            settings.OverlayBounds = Bounds;
        }

        public void Minimize()
        {
            // The restore callback hides the bubble and calls the parameterless Form.Show, not
            // Show(string), so restoring never navigates. The bubble appears on the screen the
            // overlay was on.
            if (bubble == null) bubble = new BubbleForm(settings, () => { bubble?.Hide(); Show(); });
            Hide();
            bubble.ShowAt(Screen.FromControl(this));
        }

        public void HideAll()
        {
            bubble?.Hide();
            Hide();
        }

        /// <summary>
        /// True only while a bubble exists and is visible. After HideAll it reads false.
        /// </summary>
        public bool Minimized { get { return bubble != null && bubble.Visible; } }

        public void SetSize(int w, int h)
        {
            Bounds = new Rectangle(Left, Top, w, h);
            settings.OverlayBounds = Bounds;
        }

        // Floating overlay that shouldn't steal focus from whatever is behind it when shown.
        protected override bool ShowWithoutActivation { get { return true; } }

        public void ApplyOpacity()
        {
            // OverlayOpacity is a percentage clamped to 0.4 to 1.0. For example, 92 gives 0.92, 20
            // gives 0.4 and 150 gives 1.0.
            Opacity = Math.Max(0.4, Math.Min(1.0, settings.OverlayOpacity / 100.0));
        }

        /// <summary>
        /// CreateControl gives the form its handle without showing it, before the WebView2 is
        /// passed to owner.Prepare.
        /// </summary>
        public async Task Init()
        {
            CreateControl();
            await owner.Prepare(web);
        }

        public void Show(string guild)
        {
            // A null guild opens the dashboard root. Otherwise the guild is placed in the
            // fragment, so "123" gives SiteUrl + "/dashboard/#/g/123/mdt".
            var url = guild == null
                ? MainForm.SiteUrl + "/dashboard/"
                : MainForm.SiteUrl + "/dashboard/#/g/" + guild + "/mdt";
            if (Ready && url != shown) { shown = url; web.CoreWebView2.Navigate(url); }
            if (bubble != null && bubble.Visible) bubble.Hide();
            if (!Visible) Show();
        }
    }

    internal static class Program
    {
        /// <summary>
        /// The user name is part of both this pipe name and the single-instance mutex name, so
        /// different Windows users each get their own instance and channel.
        /// </summary>
        static readonly string PipeName = "info.taltevia.countycontrol." + Environment.UserName;
        /// <summary>
        /// Opened with initiallyOwned false, so it is created if absent but not acquired. It stays
        /// open for as long as Application.Run runs.
        /// </summary>
        const string InstallerMutex = "CountyControlDesktopApp";

        [STAThread]
        private static void Main(string[] args)
        {
            // A sign-in link arrives as an argument when a second instance starts (and it is also
            // in the URL itself). Read it before the single-instance check decides what to do.
            string message = args.FirstOrDefault(a => a.StartsWith("countycontrol:", StringComparison.OrdinalIgnoreCase));

            using (var mutex = new Mutex(true, "info.taltevia.countycontrol.single." + Environment.UserName, out bool created))
            {
                // When another instance holds the mutex, the link, or an empty string if there is
                // none, goes to that instance, which calls HandleLink with it. This process then
                // exits without showing any UI.
                if (!created) { Forward(message ?? ""); return; }
                using (new Mutex(false, InstallerMutex))
                {
                    RegisterProtocol();
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    var main = new MainForm(message);
                    Listen(main);
                    Application.Run(main);
                }
            }
        }

        private static void RegisterProtocol()
        {
            // Uses HKCU because it is always writable.
            try
            {
                string exe = Application.ExecutablePath;
                // Builds the quoted executable path followed by a quoted "%1". Windows puts the
                // clicked URL in place of %1, and Main then finds it among args.
                string command = "\"" + exe + "\" \"%1\"";
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\countycontrol"))
                using (var cmd = key.CreateSubKey(@"shell\open\command"))
                {
                    // If the command already matches, nothing is written. If the executable has
                    // moved, the value differs and all the keys are rewritten. Any registry
                    // failure is ignored.
                    if ((cmd.GetValue("") as string) == command) return;
                    key.SetValue("", "URL:County Control sign-in");
                    key.SetValue("URL Protocol", "");
                    using (var icon = key.CreateSubKey("DefaultIcon")) icon.SetValue("", "\"" + exe + "\",0");
                    cmd.SetValue("", command);
                }
            }
            catch (Exception) { }
        }

        private static void Forward(string message)
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                {
                    // Waits up to 3000 ms for the first instance's server. A timeout or any other
                    // error is caught, and this instance exits without delivering the message.
                    pipe.Connect(3000);
                    // Disposing the writer flushes it and closes the pipe. That is what ends
                    // ReadToEnd on the listening side.
                    using (var writer = new StreamWriter(pipe)) writer.Write(message);
                }
            }
            catch (Exception) { }
        }

        private static void Listen(MainForm form)
        {
            var thread = new Thread(() =>
            {
                while (true)
                {
                    // After any failure the loop sleeps 500 ms and then builds a new server, so
                    // repeated errors do not spin the CPU.
                    try
                    {
                        // Allows one server instance at a time and creates a fresh one on each
                        // pass, so successive launches are served one after another.
                        using (var pipe = new NamedPipeServerStream(PipeName, PipeDirection.In, 1))
                        {
                            pipe.WaitForConnection();
                            using (var reader = new StreamReader(pipe))
                            {
                                string message = reader.ReadToEnd();
                                // BeginInvoke runs HandleLink on the UI thread and does not wait,
                                // so the loop goes straight back to waiting for the next
                                // connection.
                                form.BeginInvoke((Action)(() => form.HandleLink(message)));
                            }
                        }
                    }
                    catch (Exception) { Thread.Sleep(500); }
                }
            }) { IsBackground = true, Name = "activation" };
            // Being a background thread, it does not keep the process alive after Application.Run
            // returns.
            thread.Start();
        }
    }
}
