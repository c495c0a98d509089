using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CountyControl;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs every test body on one UI thread, the way the program runs, and starts the program's
/// windows with the settings a test gives.
/// </summary>
static class Ui
{
    static readonly Control post = StartThread();

    // The control that marshals onto the UI thread is made on that thread, before the class is ready.
    static Control StartThread()
    {
        Environment.SetEnvironmentVariable("CC_SMOKE", "1");
        Control? control = null;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() => { control = new Control(); _ = control.Handle; ready.Set(); Application.Run(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return control!;
    }

    public static void Run(Action body)
    {
        Exception? failure = null;
        post.Invoke((Action)(() =>
        {
            try { body(); }
            catch (Exception e) { failure = e; }
            finally
            {
                // The forms go, and with them the main window's tray icon, which would otherwise be
                // finalized after the X connection has closed.
                foreach (var f in Application.OpenForms.Cast<Form>().ToList())
                {
                    foreach (var tray in f.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(x => x.FieldType == typeof(NotifyIcon)))
                        ((NotifyIcon)tray.GetValue(f)).Dispose();
                    f.Dispose();
                }
            }
        }));
        if (failure != null) throw new Exception(failure.Message, failure);
    }

    /// <summary>Pumps the UI thread until the condition holds, or fails after five seconds.</summary>
    public static void Until(Func<bool> condition)
    {
        var end = DateTime.Now.AddSeconds(5);
        while (!condition())
        {
            Assert.True(DateTime.Now < end, "timed out");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>Writes settings.json (or removes it when null), as a previous run left it.</summary>
    public static void Saved(string? json)
    {
        var file = Path.Combine(Settings.Dir, "settings.json");
        Directory.CreateDirectory(Settings.Dir);
        if (json == null) File.Delete(file); else File.WriteAllText(file, json);
    }

    public static string SavedJson() => File.ReadAllText(Path.Combine(Settings.Dir, "settings.json"));

    /// <summary>Starts the main window as Program.Main does and waits for its first page.</summary>
    public static MainForm Start(string? link = null)
    {
        var form = new MainForm(link);
        form.Show();
        Until(() => Page(form)?.Source.StartsWith("https://") == true);
        return form;
    }

    public static CoreWebView2 Page(Control form) => form.Controls.OfType<WebView2>().Single().CoreWebView2;
}
