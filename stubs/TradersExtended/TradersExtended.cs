// Stand-in for the mod Traders Extended: only its plug-in, so that Barter sees it loaded and steps aside.
using BepInEx;

[BepInPlugin("exampleauthor.TradersExtended", "Traders Extended", "1.0.0")]
public sealed class TradersExtended : BaseUnityPlugin { }
