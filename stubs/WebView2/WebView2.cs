// Stand-in for the WebView2 runtime (a browser engine this machine lacks), with the members the
// program calls and the real package's signatures. It renders nothing and runs no script: it keeps
// the address, raises the navigation events as the runtime does, and prints what the page receives.
// The page's side (a click, a script redirect, window.open, postMessage, a permission request, a
// renderer crash) is raised by the public methods below, or by lines on standard input:
// "<view> <verb> <argument>", the view counted in the order created (1 main window, 2 overlay), the
// verbs click, redirect, open, message, permission (Microphone or Notifications) and crash.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2PermissionKind { Microphone = 1, Notifications = 4 }
    public enum CoreWebView2PermissionState { Default = 0, Allow = 1 }
    public enum CoreWebView2ProcessFailedKind { RenderProcessExited = 1, RenderProcessUnresponsive = 2 }

    public class WebView2RuntimeNotFoundException : Exception { }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) { }
    }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public string UserAgent { get; set; } = "Mozilla/5.0 (X11; Linux) WebView2-stand-in";
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public bool Cancel { get; set; }
    }
    public class CoreWebView2SourceChangedEventArgs : EventArgs { }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess => true; }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs { public string WebMessageAsJson { get; internal set; } }
    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
    }
    public class CoreWebView2ProcessFailedEventArgs : EventArgs { public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; } }

    public class CoreWebView2
    {
        /// <summary>Every view in the order created; standard input names them from 1.</summary>
        public static readonly List<CoreWebView2> Views = new List<CoreWebView2>();
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        // What the page has received, for tests to read.
        public readonly List<string> Loaded = new List<string>(), Posted = new List<string>(), Scripts = new List<string>();

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        internal readonly Control Host;
        readonly int number;

        internal CoreWebView2(Control host)
        {
            Host = host;
            lock (Views) { Views.Add(this); number = Views.Count; }
        }

        void Print(string what) => Console.WriteLine("[" + number + "] " + what);

        public void Navigate(string uri) => Go(uri, false);
        public void Reload() => Go(Source, false);

        public void NavigateToString(string html)
        {
            var title = Regex.Match(html, @"<(title|h\d)>(.*?)</", RegexOptions.Singleline).Groups[2].Value;
            Print("page \"" + title + "\"");
            Load("about:blank");
        }

        public void PostWebMessageAsJson(string json)
        {
            Posted.Add(json);
            Print("message " + (json.Length > 160 ? json.Substring(0, 160) + "…" : json));
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            Scripts.Add(javaScript);
            return Task.FromResult(Scripts.Count.ToString());
        }

        /// <summary>A link the user clicks.</summary>
        public void Click(string uri) => Go(uri, true);
        /// <summary>A script that sets location.</summary>
        public void Redirect(string uri) => Go(uri, false);

        /// <summary>The page calls window.open.</summary>
        public void Open(string uri)
        {
            var e = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri };
            NewWindowRequested?.Invoke(this, e);
            if (!e.Handled) Print("popup " + uri);
        }

        /// <summary>The page calls chrome.webview.postMessage with this JSON.</summary>
        public void PostFromPage(string json) =>
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = json });

        /// <summary>The page asks for a permission; the answer is printed and returned.</summary>
        public CoreWebView2PermissionState RequestPermission(CoreWebView2PermissionKind kind)
        {
            var e = new CoreWebView2PermissionRequestedEventArgs { Uri = Source, PermissionKind = kind };
            PermissionRequested?.Invoke(this, e);
            Print("permission " + kind + " " + e.State);
            return e.State;
        }

        public void Crash(CoreWebView2ProcessFailedKind kind)
        {
            Print("crashed " + kind);
            ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs { ProcessFailedKind = kind });
        }

        void Go(string uri, bool user)
        {
            var e = new CoreWebView2NavigationStartingEventArgs { Uri = uri, IsUserInitiated = user };
            NavigationStarting?.Invoke(this, e);
            if (e.Cancel) Print("cancelled " + uri);
            else Load(uri);
        }

        void Load(string uri)
        {
            Source = uri;
            Loaded.Add(uri);
            Print("loaded " + uri);
            Host.Invalidate();
            SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs());
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs());
        }

        static CoreWebView2()
        {
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    var m = Regex.Match(line.Trim(), @"^(\d+) (\w+) ?(.*)$");
                    CoreWebView2 view;
                    lock (Views)
                    {
                        int n = m.Success ? int.Parse(m.Groups[1].Value) : 0;
                        view = n >= 1 && n <= Views.Count ? Views[n - 1] : null;
                    }
                    if (view == null) { Console.WriteLine("? " + line); continue; }
                    string verb = m.Groups[2].Value, arg = m.Groups[3].Value;
                    view.Host.BeginInvoke((Action)(() =>
                    {
                        switch (verb)
                        {
                            case "click": view.Click(arg); break;
                            case "redirect": view.Redirect(arg); break;
                            case "open": view.Open(arg); break;
                            case "message": view.PostFromPage(arg); break;
                            case "permission": view.RequestPermission((CoreWebView2PermissionKind)Enum.Parse(typeof(CoreWebView2PermissionKind), arg, true)); break;
                            case "crash": view.Crash(CoreWebView2ProcessFailedKind.RenderProcessExited); break;
                            default: Console.WriteLine("? " + line); break;
                        }
                    }));
                }
            }) { IsBackground = true, Name = "page input" }.Start();
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }
        public CoreWebView2 CoreWebView2 { get; private set; }

        public WebView2() { SetStyle(ControlStyles.ResizeRedraw, true); }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }

        // The stand-in paints the address it holds.
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, CoreWebView2?.Source ?? "", Font, ClientRectangle, Color.Gainsboro,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }
}
