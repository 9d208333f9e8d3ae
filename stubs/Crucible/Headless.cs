// Stand-in replacement for Crucible (the maker's library, not served): written only from Barter's calls.
namespace ZalraRia.Cyribex.Crucible;

/// <summary>Whether this process shows a UI. The host plays with a screen, so it does.</summary>
public static class CyribexHeadless
{
    public static bool AllowsUi => true;
}
