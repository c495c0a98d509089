using System;
using System.Drawing;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using CountyControl;
using Microsoft.Web.WebView2.Core;
using Xunit;

public class SettingsAndPageTests
{
    const string Start = "https://countycontrol.taltevia-info.example/start?mode=dash";

    /// <summary>
    /// Calls a non-public static method by name; a wrong name fails with a null reference.
    /// </summary>
    static object? Private(Type type, string name, params object[] args) =>
        type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);

    static Settings Saved() => new JavaScriptSerializer().Deserialize<Settings>(Ui.SavedJson());

    [Fact]
    public void QuitSavesTheWindowAndTheNextStartOpensThere() => Ui.Run(() =>
    {
        Ui.Saved(null);
        var form = Ui.Start();
        form.Bounds = new Rectangle(100, 80, 1000, 700);
        form.Close();
        // The window is saved as a four-number array followed by Maximized, not as the form's
        // Bounds.
        Assert.Contains("{\"Window\":[100,80,1000,700],\"Maximized\":false,", Ui.SavedJson());
        Assert.DoesNotContain("Bounds", Ui.SavedJson());
        Assert.Equal(new Rectangle(100, 80, 1000, 700), Ui.Start().Bounds);
    });

    [Theory]
    [InlineData(null)]
    [InlineData("{not json")]
    [InlineData("null")]
    public void UnreadableSettingsGiveTheDefaults(string? json)
    {
        Ui.Saved(json);
        var settings = Settings.Load();
        // Absent, malformed and "null" files all give the defaults: 92% opacity, V to talk, F8 for
        // the overlay and no panic key.
        Assert.Equal((92, (int)Keys.V, (int)Keys.F8, 0), (settings.OverlayOpacity, settings.PttKey, settings.OverlayKey, settings.PanicKey));
    }

    [Fact]
    public void KeyNames()
    {
        Assert.Equal("Off", Settings.KeyName(0));
        Assert.Equal("` (backtick)", Settings.KeyName((int)Keys.Oemtilde));
        Assert.Equal("Caps Lock", Settings.KeyName((int)Keys.CapsLock));
        Assert.Equal("F8", Settings.KeyName((int)Keys.F8));
    }

    [Fact]
    public void OurHostsLoadInsideAndOthersDoNot() => Ui.Run(() =>
    {
        Ui.Saved(null);
        var page = Ui.Page(Ui.Start());
        page.Click("https://cc.taltevia-info.example/dashboard/");
        Assert.Equal("https://cc.taltevia-info.example/dashboard/", page.Source);
        // A click and a new-window request for another host must both leave the page where it is.
        page.Click("https://example.org/");
        page.Open("https://example.org/");
        Assert.Equal("https://cc.taltevia-info.example/dashboard/", page.Source);
        page.Open(MainForm.SiteUrl + "/dashboard/#/g/12345/cad");
        Assert.Equal(MainForm.SiteUrl + "/dashboard/#/g/12345/cad", page.Source);
        // Microphone and notifications are granted only while one of our pages is shown.
        Assert.Equal(CoreWebView2PermissionState.Allow, page.RequestPermission(CoreWebView2PermissionKind.Microphone));
        Assert.Equal(CoreWebView2PermissionState.Allow, page.RequestPermission(CoreWebView2PermissionKind.Notifications));
        int loads = page.Loaded.Count;
        page.Crash(CoreWebView2ProcessFailedKind.RenderProcessExited);
        Assert.Equal(loads + 1, page.Loaded.Count);
        // A renderer crash reloads the last address; this needs at least one earlier load.
        Assert.Equal(page.Loaded[loads - 1], page.Loaded[loads]);

        // A script's redirect to the sign-in start shows the local page, whose host is not ours.
        page.Redirect(Start);
        Assert.Equal("about:blank", page.Source);
        // The sign-in start is not our host, so permissions go back to the default prompt.
        Assert.Equal(CoreWebView2PermissionState.Default, page.RequestPermission(CoreWebView2PermissionKind.Microphone));
        page.Click(Start);
        Assert.Equal("about:blank", page.Source);
        // Opening the sign-in start saves a fresh verifier of 64 lowercase hex digits.
        Assert.Matches("^[0-9a-f]{64}$", Saved().SigninVerifier);
    });

    [Fact]
    public void ForwardedSignInLinkIsRedeemedOnce() => Ui.Run(() =>
    {
        Ui.Saved(null);
        var form = Ui.Start();
        var page = Ui.Page(form);
        Private(typeof(Program), "Listen", form);
        // With no verifier saved yet, a link is ignored.
        form.HandleLink("countycontrol://auth?code=" + new string('a', 64));
        Assert.Equal(MainForm.SiteUrl + "/dashboard/", page.Source);
        page.Click(Start);
        var verifier = Saved().SigninVerifier;
        string code = new string('c', 63) + "0", link = "countycontrol://auth?code=" + code;
        // A code that is not 64 hex digits is ignored even with a verifier saved.
        form.HandleLink(link.Replace("code=c", "code=x"));
        Assert.Equal(MainForm.SiteUrl + "/dashboard/", page.Source);

        // Forward hands the link to the instance that Listen started, as a second launch does.
        Private(typeof(Program), "Forward", link);
        var redeemed = MainForm.SiteUrl + "/api/auth/app?code=" + code + "&verifier=" + verifier;
        Ui.Until(() => page.Source == redeemed);
        // The verifier is cleared once used, so replaying the same link does nothing.
        Assert.Null(Saved().SigninVerifier);
        page.Navigate(MainForm.SiteUrl + "/dashboard/");
        form.HandleLink(link);
        Assert.Equal(MainForm.SiteUrl + "/dashboard/", page.Source);
        form.Close();

        // A link given at start is redeemed the same way.
        Ui.Saved("{\"SigninVerifier\":\"" + verifier + "\"}");
        Assert.Equal(redeemed, Ui.Page(Ui.Start(link)).Source);
    });

    [Fact]
    public void GuildInTheAddressIsSavedAndTheOverlayFollows() => Ui.Run(() =>
    {
        Ui.Saved(null);
        var page = Ui.Page(Ui.Start());
        page.PostFromPage("{\"t\":\"overlay\"}");
        page.Redirect(MainForm.SiteUrl + "/dashboard/#/g/123456789/cad");
        Assert.Equal("123456789", Saved().Guild);
        Assert.Equal(MainForm.SiteUrl + "/dashboard/#/g/123456789/mdt", Ui.Page(Ui.Overlay!).Source);
        page.Redirect(MainForm.SiteUrl + "/dashboard/#/g/1234/cad");
        // The four-digit id is not taken, so the saved guild stays as it was.
        Assert.Equal("123456789", Saved().Guild);
    });

    [Theory]
    [InlineData("1.10.0", "1.9.5", true)]
    [InlineData("1.2", "1.2.0", false)]
    [InlineData("1.x.1", "1.0.1", false)]
    public void IsNewerComparesNumberByNumber(string a, string b, bool newer) =>
        Assert.Equal(newer, Private(typeof(MainForm), "IsNewer", a, b));
}
