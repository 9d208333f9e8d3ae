using HarmonyLib;
namespace ZalraRia.Barter.Runtime.Hooks;

/// <summary>
/// Lets trade recovery run before and after a character is loaded.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.Load))]
internal static class Player_Load_BarterRecovery
{
    /// <summary>
    /// The prefix runs before the save is read and the postfix runs after it.
    /// </summary>
    private static void Prefix(Player __instance) => TradeAuthority.BeforeCharacterLoad(__instance);
    private static void Postfix(Player __instance) => TradeAuthority.CharacterLoaded(__instance);
}
