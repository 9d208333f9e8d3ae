/*
 * Tests where two side panels are placed beside a store window on a 1920 by 1080 canvas, and the
 * one-time migration of a legacy settings file. PlaceBoth receives the store box and both panel
 * sizes. Each result must lie on the canvas, clear of the other panel and of the store. The
 * migration test renames an old file to the new name with a backup and leaves an existing new file
 * untouched. It also checks that a failed move is reported, or thrown by PrepareSettings.
 */
using System.IO;
using Xunit;

namespace ZalraRia.Barter.Tests.Core;

public class PanelAndMigrationTests
{
    static readonly PanelBox Canvas = new(0, 0, 1920, 1080);

    /// <summary>
    /// Only an intersection wider and taller than half a pixel counts, so boxes that just touch
    /// pass. For example, a.Right 100 against b.X 100 gives 0, which is no overlap.
    /// </summary>
    static bool Overlap(PanelBox a, PanelBox b) =>
        System.Math.Min(a.Right, b.Right) - System.Math.Max(a.X, b.X) > 0.5f &&
        System.Math.Min(a.Top, b.Top) - System.Math.Max(a.Y, b.Y) > 0.5f;

    /// <summary>
    /// Allows up to half a pixel beyond each canvas edge.
    /// </summary>
    static bool OnCanvas(PanelBox p) => p.X >= -0.5f && p.Y >= -0.5f && p.Right <= 1920.5f && p.Top <= 1080.5f;

    static OpenPlace Both(PanelBox store) =>
        SidePanelFit.PlaceBoth(Canvas, store, true, 300, 400, true, 200, 150, 10, 8);

    [Theory]
    [InlineData(760, 300, 400, 500)]   // middle
    [InlineData(1500, 300, 400, 500)]  // near the right edge
    [InlineData(0, 0, 1920, 1000)]     // store fills the screen: panels go below and are clamped up
    public void Both_panels_stay_on_the_canvas_without_overlapping(float x, float y, float w, float h)
    {
        OpenPlace place = Both(new PanelBox(x, y, w, h));
        Assert.True(place.HasSell && place.HasPurse);
        Assert.True(OnCanvas(place.Sell.Box) && OnCanvas(place.Purse.Box));
        Assert.False(Overlap(place.Sell.Box, place.Purse.Box));
    }

    [Fact]
    public void Panels_stand_clear_of_the_store_and_leave_the_right_edge()
    {
        var middle = new PanelBox(760, 300, 400, 500);
        OpenPlace free = Both(middle);
        Assert.False(Overlap(free.Sell.Box, middle) || Overlap(free.Purse.Box, middle));

        OpenPlace edge = Both(new PanelBox(1500, 300, 400, 500));
        // With the store spanning 1500 to 1900, only 20 pixels remain on its right. So the sell
        // panel must go left and the purse panel may not take the right side.
        Assert.Equal(SidePanelSide.Left, edge.Sell.Side);
        Assert.NotEqual(SidePanelSide.Right, edge.Purse.Side);
    }

    [Fact]
    public void Legacy_settings_are_migrated_once_kept_when_current_and_failure_stops_startup()
    {
        using var dir = new TempFolder();
        File.WriteAllText(dir.File("old.cfg"), "a=1");
        // On the first run the old file disappears and its text appears both under the new name
        // and at the path returned as Backup.
        LegacyFileResult moved = LegacyFileMigration.Run(dir.Path, "old.cfg", "new.cfg");
        Assert.Equal(LegacyFileOutcome.Migrated, moved.Outcome);
        Assert.Equal("a=1", File.ReadAllText(dir.File("new.cfg")));
        Assert.Equal("a=1", File.ReadAllText(moved.Backup));
        Assert.False(File.Exists(dir.File("old.cfg")));

        File.WriteAllText(dir.File("old.cfg"), "a=2");
        // When new.cfg already exists, the run changes nothing: new.cfg keeps a=1 and old.cfg
        // stays.
        Assert.Equal(LegacyFileOutcome.KeptNew, LegacyFileMigration.Run(dir.Path, "old.cfg", "new.cfg").Outcome);
        Assert.Equal("a=1", File.ReadAllText(dir.File("new.cfg")));
        Assert.True(File.Exists(dir.File("old.cfg")));

        // The current name lies in a folder that does not exist: nothing can be carried over.
        Assert.Equal(LegacyFileOutcome.Failed, LegacyFileMigration.Run(dir.Path, "old.cfg", "missing/new.cfg").Outcome);
        // PrepareSettings turns the same failure into an IOException, and the old file remains
        // where it was.
        Assert.Throws<IOException>(() => LegacyFileMigration.PrepareSettings(dir.Path, "old.cfg", "missing/new.cfg"));
        Assert.True(File.Exists(dir.File("old.cfg")));
    }
}
