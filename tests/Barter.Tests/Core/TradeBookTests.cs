/*
 * Tests how the buy and sell list files are parsed into a per-trader TradeBook. The good-book test
 * reads a Haldor buy entry and a Hildir sell list, plus common sell entries that every trader
 * gets. It also checks that the revision of the file set follows their content. The theory feeds
 * one faulty file at a time. Parse must throw with the file's name, and Problems must report the
 * fault without throwing.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZalraRia.Barter.Lists;
using Xunit;

namespace ZalraRia.Barter.Tests.Core;

public class TradeBookTests
{
    const string Buy = "{\"version\":1,\"traders\":{\"Haldor\":[{\"prefab\":\"Amber\",\"price\":60,\"stack\":2,\"requiredGlobalKey\":\"defeated_eikthyr\"}]}}";
    const string Sell = "{\"version\":1,\"traders\":{\"Hildir\":[{\"prefab\":\"Ruby\",\"price\":30}]}," +
                        "\"common\":[{\"prefab\":\"Ruby\",\"price\":10},{\"prefab\":\"Amber\",\"price\":5,\"currency\":\"Silver\"}]}";

    [Fact]
    public void A_good_book_lists_entries_per_trader_with_common_valuables()
    {
        var files = new Dictionary<string, string> { [TradeBook.BuyFile] = Buy, [TradeBook.SellFile] = Sell };
        TradeBook book = TradeBook.Parse(files);
        // Lookups ignore case and a (Clone) suffix, and an entry without a quality reads as 0.
        TradeEntry amber = book.Buy("Haldor(Clone)").Single();
        Assert.Equal(("Amber", 60, 2, 0, "defeated_eikthyr"), (amber.Prefab, amber.Price, amber.Stack, amber.Quality, amber.RequiredGlobalKey));
        // Hildir's own Ruby at 30 replaces the common Ruby at 10, and the common Amber follows.
        // With false the common entries are left out.
        Assert.Equal(new[] { ("Ruby", 30), ("Amber", 5) }, book.Sell("hildir", true).Select(e => (e.Prefab, e.Price)));
        Assert.Single(book.Sell("hildir", false));
        // A trader with no list of its own still gets every common entry.
        Assert.Equal(new[] { "Ruby", "Amber" }, book.Sell("bogwitch", true).Select(e => e.Prefab));
        Assert.Equal(new[] { "haldor", "hildir" }, book.Traders.OrderBy(t => t));
        Assert.Empty(TradeBook.Problems(TradeBook.SellFile, Sell));
        // An empty file set parses to an empty book rather than failing.
        Assert.Empty(TradeBook.Parse(new Dictionary<string, string>()).Buy("haldor"));

        // The revision must be 44 characters long and must change when any file's text changes,
        // here one price from 60 to 61.
        string revision = ListEditRules.Revision(files);
        Assert.Equal(44, revision.Length);
        files[TradeBook.BuyFile] = Buy.Replace("60", "61");
        Assert.NotEqual(revision, ListEditRules.Revision(files));
    }

    /// <summary>
    /// The sell-file case without a note lists Amber twice for one trader, which is refused.
    /// </summary>
    [Theory]
    [InlineData(TradeBook.BuyFile, "{\"version\":1,\"traders\":{")]                                                  // malformed
    [InlineData(TradeBook.BuyFile, "{\"version\":1,\"version\":1,\"traders\":{}}")]                                  // duplicate property
    [InlineData(TradeBook.BuyFile, "{\"version\":1,\"traders\":{}} {}")]                                             // content after the root
    [InlineData(TradeBook.BuyFile, "{\"version\":1,\"traders\":{\"Haldor\":[{\"prefab\":\"Amber\"}]}}")]             // no price
    [InlineData(TradeBook.BuyFile, "{\"version\":1,\"traders\":{\"Haldor\":[{\"prefab\":\"Amber\",\"price\":1,\"cost\":2}]}}")] // unknown field
    [InlineData(TradeBook.BuyFile, "{\"version\":1,\"traders\":{},\"common\":[]}")]                                 // common only in the sell file
    [InlineData(TradeBook.BuyFile, "{\"version\":1,\"traders\":{\"Haldor\":[],\"haldor\":[]}}")]                     // one trader twice
    [InlineData(TradeBook.SellFile, "{\"version\":1,\"traders\":{\"Haldor\":[{\"prefab\":\"Amber\",\"price\":1},{\"prefab\":\"Amber\",\"price\":2}]}}")]
    [InlineData("Barter.Other.json", "{\"version\":1,\"traders\":{}}")]                                             // unknown file
    public void A_bad_file_is_refused_with_its_problem(string name, string text)
    {
        // The exception message must name the bad file, and Problems must return at least one
        // entry for the same text.
        var error = Assert.Throws<InvalidDataException>(() => TradeBook.Parse(new Dictionary<string, string> { [name] = text }));
        Assert.Contains(name, error.Message);
        Assert.NotEmpty(TradeBook.Problems(name, text));
    }
}
