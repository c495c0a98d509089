using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using CountyControl;
using Xunit;

public class KeyTests
{
    const string Clip = "{\"detail\":{\"t\":\"clip\"}}";

    [Fact]
    public void KeysPostToThePageOnceEachAndPanicOnlyWhenBound() => Ui.Run(() =>
    {
        Ui.Saved(null);
        var form = Ui.Start();
        var page = Ui.Page(form);
        // A second down stands for the auto-repeat of a held key; p is no key while panic is off.
        Ui.Xdo("keydown v keydown v keyup v key F9 key p key F10");
        Ui.Until(() => page.Posted.Contains(Clip));
        Assert.Equal(new[] { "{\"detail\":{\"t\":\"ptt\",\"down\":true}}", "{\"detail\":{\"t\":\"ptt\",\"down\":false}}",
            "{\"detail\":{\"t\":\"bodycam\"}}", Clip }, page.Posted);
        form.Close();

        Ui.Saved("{\"PanicKey\":80}");
        page = Ui.Page(Ui.Start());
        Ui.Xdo("key p");
        Ui.Until(() => page.Posted.Contains("{\"detail\":{\"t\":\"panic\"}}"));
    });

    [Fact]
    public void OverlayKeyTogglesAndKeysGoToTheShownOverlay() => Ui.Run(() =>
    {
        Ui.Saved(null);
        var main = Ui.Page(Ui.Start());
        Ui.Xdo("key F8");
        Ui.Until(() => Ui.Overlay?.Visible == true);
        Ui.Xdo("key F10");
        Ui.Until(() => Ui.Page(Ui.Overlay!).Posted.Contains(Clip));
        Assert.Empty(main.Posted);
        Ui.Xdo("key F8");
        Ui.Until(() => !Ui.Overlay!.Visible);
    });

    [Fact]
    public void KeysDialogBindsTheNextKeyAndOff() => Ui.Run(() =>
    {
        Ui.Saved(null);
        var form = Ui.Start();
        var page = Ui.Page(form);
        Ui.Later(() =>
        {
            var dialog = Application.OpenForms.OfType<KeysForm>().Single();
            var buttons = dialog.Controls.OfType<Button>().ToList();
            buttons.First(b => b.Text == "F8").PerformClick();
            Ui.Xdo("key F7");
            Ui.Until(() => buttons.Any(b => b.Text == "F7"));
            buttons.Where(b => b.Text == "Off").ElementAt(2).PerformClick();
            dialog.Close();
        });
        page.PostFromPage("{\"t\":\"keys\"}");
        var saved = new JavaScriptSerializer().Deserialize<Settings>(Ui.SavedJson());
        Assert.Equal((int)Keys.F7, saved.OverlayKey);
        Assert.Equal(0, saved.BodycamKey);
        // F8 is no longer the overlay key: by the time clip arrives, it has done nothing.
        Ui.Xdo("key F8 key F10");
        Ui.Until(() => page.Posted.Contains(Clip));
        Assert.Null(Ui.Overlay);
        Ui.Xdo("key F7");
        Ui.Until(() => Ui.Overlay?.Visible == true);
    });
}
