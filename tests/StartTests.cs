/*
 * Starts the main window with or without a saved guild, then checks its first page address, its
 * one script carrying the quoted version, and its user agent.
 */
using System.Linq;
using CountyControl;
using Xunit;

public class StartTests
{
    [Theory]
    [InlineData(null, "/dashboard/")]
    [InlineData("{\"Guild\":\"123456789\"}", "/dashboard/#/g/123456789/cad")]
    public void StartLoadsTheDashboardWithTheBridge(string? saved, string path) => Ui.Run(() =>
    {
        // Null deletes settings.json, so the first case starts with no saved guild.
        Ui.Saved(saved);
        var page = Ui.Page(Ui.Start());
        Assert.Equal(MainForm.SiteUrl + path, page.Source);
        Assert.Contains("'" + MainForm.Version + "'", page.Scripts.Single());
        Assert.EndsWith(" CountyControlWindows/" + MainForm.Version, page.Settings.UserAgent);
    });
}
