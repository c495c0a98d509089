using System;
using System.Drawing;
using System.Windows.Forms;
namespace CountyControl;

/// <summary>
/// Rebinds the five global keys. Choosing a row waits for the next key: from the global hook when
/// it runs, so keys this dialog never sees still bind, else from the dialog's own key events.
/// </summary>
sealed class KeysForm : Form
{
    readonly KeyHook keys;
    readonly (string Name, Func<int> Get, Action<int> Set)[] rows;
    readonly Button[] buttons;
    int waiting = -1;

    public KeysForm(Settings settings, KeyHook keys)
    {
        this.keys = keys;
        rows = new (string, Func<int>, Action<int>)[]
        {
            ("Mic (push-to-talk)", () => settings.PttKey, k => settings.PttKey = k),
            ("Overlay window", () => settings.OverlayKey, k => settings.OverlayKey = k),
            ("Bodycam", () => settings.BodycamKey, k => settings.BodycamKey = k),
            ("Clip", () => settings.ClipKey, k => settings.ClipKey = k),
            ("Panic", () => settings.PanicKey, k => settings.PanicKey = k),
        };
        Text = "Keys";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.FromArgb(11, 11, 12);
        ForeColor = Color.FromArgb(237, 237, 239);
        ClientSize = new Size(400, 40 * rows.Length + 64);
        KeyPreview = true;
        buttons = new Button[rows.Length];
        for (int i = 0; i < rows.Length; i++)
        {
            int row = i;
            Controls.Add(new Label { Text = rows[i].Name, Location = new Point(16, 22 + 40 * i), AutoSize = true });
            buttons[i] = Flat(rows[i].Name, 180, 16 + 40 * i, 130, (_, _) => { waiting = row; ShowNames(); });
            Flat("Off", 318, 16 + 40 * i, 66, (_, _) => { waiting = row; Bind(0); });
        }
        Flat("Done", 304, 24 + 40 * rows.Length, 80, (_, _) => Close());
        ShowNames();
        keys.Key += OnHookKey;
        FormClosed += (_, _) => keys.Key -= OnHookKey;
    }

    Button Flat(string text, int x, int y, int width, EventHandler click)
    {
        var b = new Button { Text = text, Location = new Point(x, y), Size = new Size(width, 28), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(39, 39, 42) };
        b.Click += click;
        Controls.Add(b);
        return b;
    }

    void ShowNames()
    {
        for (int i = 0; i < rows.Length; i++)
            buttons[i].Text = i == waiting ? "Press a key…" : Settings.KeyName(rows[i].Get());
    }

    // Hook events come from the hook's thread, so binding is queued to the UI thread.
    void OnHookKey(Keys k, bool isDown)
    {
        if (isDown && IsHandleCreated) BeginInvoke(() => Bind(k));
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (waiting >= 0 && !keys.Active) { Bind(e.KeyCode); e.Handled = true; }
        base.OnKeyDown(e);
    }

    void Bind(Keys k)
    {
        if (waiting < 0) return;
        rows[waiting].Set((int)k);
        waiting = -1;
        ShowNames();
    }
}
