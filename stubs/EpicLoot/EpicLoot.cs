// Stand-in for the mod Epic Loot: only its plug-in, with its adventure mode on, so that the store's sale of
// valuables stays the game's own.
using BepInEx;

[BepInPlugin("randyknapp.mods.epicloot", "Epic Loot", "0.10.0")]
public sealed class EpicLoot : BaseUnityPlugin
{
    public static bool IsAdventureModeEnabled() => true;
}
