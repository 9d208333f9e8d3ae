/*
 * These tests drive a started host through scripted input to check the trade-list editor end to
 * end. They check that a saved buy list reaches the store, that unparseable text and edits made
 * after the file changed on disk are refused, and that an oversized list still lets the editor
 * step to the next file.
 */
using System.Linq;
using Xunit;

namespace ZalraRia.Barter.Tests.Host;

public sealed class ListEditorTests : HostTest
{
    private const string Buy = "{\"version\":1,\"traders\":{\"Haldor\":[{\"prefab\":\"Wood\",\"stack\":20,\"price\":50}]}}";

    [Fact]
    public void TheHostEditsABuyPriceAndTheStoreShowsIt()
    {
        Host.Start();
        // Opening the editor from the trader window starts on the buy list file.
        string editor = Do("talk", "click barter_lists", "screen");
        Assert.Contains("Trade lists: Barter.Buy.json", editor);
        Assert.Contains("Saved.", Do("type content " + Buy, "click editor_save", "screen"));
        // The store shows 40 for the list's price of 50; the check only passes once the saved list
        // has reached the store.
        Assert.Contains("Wood x20 for 40", Do("click editor_close", "leave", "talk", "screen"));
        Assert.Contains("button editor_save", Do("click barter_lists", "screen"));
        // The editor button appearing and then vanishing after a pad press shows that the editor
        // opened and then closed.
        Assert.DoesNotContain("button editor_save", Do("pad b", "screen")); // the pad closes it
    }

    [Fact]
    public void AnInvalidTextOrAStaleRevisionIsRefused()
    {
        Host.Start();
        Do("talk", "click barter_lists");
        Assert.Contains("The list is not valid; nothing was sent.", Do("type content {", "click editor_save", "screen"));

        Config("Barter.Buy.json", Buy);
        // Waiting after the file is rewritten on disk makes the editor's copy stale, so the next
        // save of changed text must be refused.
        Do("wait 90");
        Assert.Contains("The list could not be saved", Do("type content " + Buy.Replace("50", "60"), "click editor_save", "screen"));
        // The store still shows the price from the file written on disk, not the refused 60.
        Assert.Contains("Wood x20 for 40", Do("click editor_close", "leave", "talk", "screen"));

        // A list too large to edit here still lets the editor move on to the next file.
        Config("Barter.Buy.json", Buy.Replace("{\"prefab", string.Concat(Enumerable.Repeat("{\"prefab\":\"Wood\",\"price\":50},", 700)) + "{\"prefab"));
        // The file now holds 700 extra entries, which is enough to trip the size limit.
        Do("wait 90");
        Assert.Contains("This list is too large", Do("click barter_lists", "screen"));
        Assert.Contains("Trade lists: Barter.Sell.json", Do("click next", "screen"));
    }
}
