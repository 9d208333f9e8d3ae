// Stand-in replacement for Crucible (the maker's library, not served): written only from Barter's calls.
using System.Collections.Generic;
using UnityEngine;

namespace ZalraRia.Cyribex.Crucible;

public enum PadButton { A, B, X, Y, Start, Select, Up, Down, Left, Right }

/// <summary>
/// Gamepad buttons as products read them. This machine has no pad: the host presses buttons
/// with Press, and a pressed button is down until consumed or until the next frame ends.
/// </summary>
public static class CyribexInput
{
    private static readonly Dictionary<PadButton, int> pressed = new Dictionary<PadButton, int>();

    /// <summary>The player is using a gamepad (set by the last Press, or by the host).</summary>
    public static bool GamepadActive { get; set; }

    public static void Press(PadButton button)
    {
        GamepadActive = true;
        pressed[button] = Time.frameCount;
    }

    public static bool PadDown(PadButton button)
        => pressed.TryGetValue(button, out int frame) && Time.frameCount <= frame + 1;

    /// <summary>Takes the press so that nothing else reads it.</summary>
    public static void PadConsume(PadButton button) => pressed.Remove(button);
}
