using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using CountyControl;
using Xunit;

public class OverlayTests
{
    const string Open = "{\"t\":\"overlay\"}";
    /// <summary>
    /// Docked 20 px in from the right edge of the working area and centred vertically; on a
    /// 1920x1040 area that is (1000, 220, 900, 600).
    /// </summary>
    static Rectangle Default { get { var a = Screen.PrimaryScreen.WorkingArea; return new Rectangle(a.Right - 920, a.Top + (a.Height - 600) / 2, 900, 600); } }

    /// <summary>
    /// Saved opacity is a percentage: none gives 92%, 10 is raised to 40% and 150 is capped at
    /// 100%. Bounds far off every screen fall back to the default, and a saved guild opens its mdt
    /// page.
    /// </summary>
    [Theory]
    [InlineData("{}", "/dashboard/", false, 0.92)]
    [InlineData("{\"Guild\":\"123456789\",\"Overlay\":[100,120,800,500],\"OverlayOpacity\":10}", "/dashboard/#/g/123456789/mdt", true, 0.4)]
    [InlineData("{\"Overlay\":[-5000,-5000,800,500],\"OverlayOpacity\":150}", "/dashboard/", false, 1.0)]
    public void PageOpensTheOverlayOnItsMdtPage(string saved, string path, bool savedBounds, double opacity) => Ui.Run(() =>
    {
        Ui.Saved(saved);
        Ui.Page(Ui.Start()).PostFromPage(Open);
        var overlay = Ui.Overlay!;
        Assert.True(overlay.Visible);
        Assert.Equal(MainForm.SiteUrl + path, Ui.Page(overlay).Source);
        Assert.Equal(savedBounds ? new Rectangle(100, 120, 800, 500) : Default, overlay.Bounds);
        Assert.Equal(opacity, overlay.Opacity, 2);
    });

    [Fact]
    public void MinimiseShowsTheBubbleWhichDragsAndClicksBack() => Ui.Run(() =>
    {
        Ui.Saved("{\"BubbleTop\":300}");
        var form = Ui.Start();
        Ui.Page(form).PostFromPage(Open);
        var overlay = Ui.Overlay!;
        Ui.Page(overlay).PostFromPage("{\"t\":\"minimize\"}");
        var bubble = Application.OpenForms.OfType<BubbleForm>().Single();
        Ui.Until(() => bubble.Visible);
        Assert.False(overlay.Visible);
        // The bubble docks flush against the right edge of the working area, at the saved top.
        Assert.Equal(new Point(Screen.PrimaryScreen.WorkingArea.Right - bubble.Width, 300), bubble.Location);
        int x = bubble.Left + bubble.Width / 2;
        // The press lands 20 px below the bubble's top and the pointer moves 100 px down in steps,
        // so the bubble should move from 300 to 400 without the drag counting as a click.
        Ui.Xdo($"mousemove {x} 320 sleep 0.2 mousedown 1 sleep 0.2 mousemove {x} 340 sleep 0.2 mousemove {x} 420 sleep 0.2 mouseup 1");
        Assert.Equal(400, bubble.Top);
        Assert.True(bubble.Visible);
        // A press and release without moving counts as a click and brings the overlay back.
        Ui.Xdo($"mousemove {x} 420 click 1");
        Ui.Until(() => overlay.Visible);
        Assert.False(bubble.Visible);
        form.Close();
        // Quitting saves the top the drag left.
        Assert.Contains("\"BubbleTop\":400", Ui.SavedJson());
    });

    [Fact]
    public void UserCloseHidesTheOverlayAndAnOpenOverlayReopensAfterQuit() => Ui.Run(() =>
    {
        Ui.Saved(null);
        var form = Ui.Start();
        Ui.Page(form).PostFromPage(Open);
        var overlay = Ui.Overlay!;
        overlay.Bounds = new Rectangle(50, 60, 700, 450);
        overlay.Close();
        // A user's close only hides the overlay, so the same form, with its bounds, comes back on
        // the next open.
        Assert.False(overlay.Visible || overlay.IsDisposed);
        Ui.Page(form).PostFromPage(Open);
        Assert.Equal(new Rectangle(50, 60, 700, 450), overlay.Bounds);
        form.Close();
        // The overlay was open at quit, so that is saved with its bounds and the default 92%
        // opacity.
        Assert.Contains("\"Overlay\":[50,60,700,450],\"OverlayOpacity\":92,\"OverlayOpen\":true", Ui.SavedJson());

        Ui.Start();
        // The next start reopens the overlay at the saved bounds without any message from the
        // page.
        Ui.Until(() => Ui.Overlay?.Visible == true && Ui.Overlay.Bounds == new Rectangle(50, 60, 700, 450));
    });

    [Fact]
    public void TrayMenuSetsOpacitySizeTogglesAndQuits() => Ui.Run(() =>
    {
        Ui.Saved(null);
        var form = Ui.Start();
        Ui.Tray(form, "MDT overlay");
        Ui.Until(() => Ui.Overlay?.Visible == true);
        var overlay = Ui.Overlay!;
        Ui.Tray(form, "Overlay opacity", "60%");
        Assert.Equal(0.6, overlay.Opacity, 2);
        Ui.Tray(form, "MDT size", "Large");
        Assert.Equal(new Size(1100, 720), overlay.Size);
        Ui.Tray(form, "MDT overlay");
        Ui.Until(() => !overlay.Visible);
        Ui.Tray(form, "Quit");
        Assert.True(form.IsDisposed);
        var saved = new JavaScriptSerializer().Deserialize<Settings>(Ui.SavedJson());
        Assert.Equal(60, saved.OverlayOpacity);
        // The last two numbers of Overlay are the width and height.
        Assert.Equal(new[] { 1100, 720 }, saved.Overlay.Skip(2));
        Assert.False(saved.OverlayOpen);
    });

    [Fact]
    public void BodycamSendsJpegFramesOfTheScreenUntilTurnedOff() => Ui.Run(() =>
    {
        Ui.Saved(null);
        var page = Ui.Page(Ui.Start());
        page.PostFromPage("{\"t\":\"bodycam\",\"on\":true}");
        // Two frames show that frames keep coming rather than a single capture.
        Ui.Until(() => page.Posted.Count >= 2);
        var frame = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(page.Posted[0]);
        var detail = (System.Collections.Generic.Dictionary<string, object>)((System.Collections.Generic.Dictionary<string, object>)frame)["detail"];
        Assert.Equal("frame", detail["type"]);
        using (var image = Image.FromStream(new MemoryStream(Convert.FromBase64String((string)detail["data"]))))
        {
            Assert.Equal(System.Drawing.Imaging.ImageFormat.Jpeg.Guid, image.RawFormat.Guid);
            // Frames are 960 px wide, whatever the screen size.
            Assert.Equal(960, image.Width);
        }
        page.PostFromPage("{\"t\":\"bodycam\",\"on\":false}");
        // Counted after turning off, so a frame already posted does not fail the test; none may
        // follow for a second.
        int count = page.Posted.Count;
        var quiet = DateTime.Now.AddSeconds(1);
        Ui.Until(() => DateTime.Now > quiet);
        Assert.Equal(count, page.Posted.Count);
    });
}
