using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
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
                // The forms close as the app closes them (the main window's key hook goes with it), and
                // the tray icon goes too, which would otherwise be finalized after X has gone.
                foreach (var f in Application.OpenForms.Cast<Form>().ToList())
                {
                    TrayIcon(f)?.Dispose();
                    f.Close();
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

    public static OverlayForm? Overlay => Application.OpenForms.OfType<OverlayForm>().FirstOrDefault();

    /// <summary>
    /// Runs xdotool on the display: keys pressed and clicks made as a user makes them, while the UI
    /// thread keeps pumping, as a user's app does.
    /// </summary>
    public static void Xdo(string args)
    {
        var xdotool = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false })!;
        Until(() => xdotool.HasExited);
    }

    static NotifyIcon? TrayIcon(Form form) => (NotifyIcon?)form.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
        .FirstOrDefault(x => x.FieldType == typeof(NotifyIcon))?.GetValue(form);

    /// <summary>Opens the tray menu as a user does and clicks the item at the end of the path.</summary>
    public static void Tray(Form form, params string[] path)
    {
        var menu = TrayIcon(form)!.ContextMenuStrip;
        // .NET Framework starts Opening cancelled while the strip is empty, which Mono does not.
        var opening = new CancelEventArgs(menu.Items.Count == 0);
        typeof(ToolStripDropDown).GetMethod("OnOpening", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(menu, new object[] { opening });
        Assert.False(opening.Cancel, "the menu did not open");
        menu.Show(Point.Empty);
        var items = menu.Items;
        ToolStripItem item = null!;
        foreach (var name in path)
        {
            item = items.Cast<ToolStripItem>().First(i => i.Text.StartsWith(name));
            items = (item as ToolStripMenuItem)?.DropDownItems!;
        }
        menu.Close();
        item.PerformClick();
    }

    /// <summary>Runs the action from the UI thread's message loop, so also inside a modal dialog.</summary>
    public static void Later(Action action) => post.BeginInvoke(action);
}
