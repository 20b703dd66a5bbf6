using HarmonyLib;
using UnityEngine;

namespace ValheimNotice;

// Harmony patches that lock game controls while the welcome screen is open.

// Returning false from Player.TakeInput() while the screen is open makes the
// player controller see no local input.
[HarmonyPatch]
internal static class Player_TakeInput_Patch
{
    private static System.Reflection.MethodBase _target;

    private static bool Prepare()
    {
        // Resolving by name lets a missing method skip the patch instead of failing; Prepare
        // returning false makes Harmony drop the class and TargetMethod is not asked.
        _target = AccessTools.Method(typeof(Player), "TakeInput");
        return _target != null;
    }

    private static System.Reflection.MethodBase TargetMethod()
    {
        return _target;
    }

    /// <summary>
    /// Postfix runs after the original, so the game's own result stands whenever the screen is
    /// closed.
    /// </summary>
    private static void Postfix(ref bool __result)
    {
        if (WelcomeScreen.IsOpen)
            __result = false;
    }
}

// Skipping Chat.Update() while the screen is open keeps the chat input from
// opening underneath the panel. The lock outlives the close by one frame so the
// closing keypress cannot reopen chat through the same method.
[HarmonyPatch]
internal static class Chat_Update_Patch
{
    private static System.Reflection.MethodBase _target;

    private static bool Prepare()
    {
        _target = AccessTools.Method(typeof(Chat), "Update");
        return _target != null;
    }

    private static System.Reflection.MethodBase TargetMethod()
    {
        return _target;
    }

    private static bool Prefix()
    {
        // Frame-count equality keeps chat shut on the frame recorded as ClosedFrame as well as
        // while open; a stale ClosedFrame from an earlier close never equals a later frame.
        return !WelcomeScreen.IsOpen && Time.frameCount != WelcomeScreen.ClosedFrame;
    }
}

// Menu.IsVisible() reports true while the screen is open, so the game treats the
// world as paused.
[HarmonyPatch(typeof(Menu), nameof(Menu.IsVisible))]
internal static class Menu_IsVisible_Patch
{
    private static void Postfix(ref bool __result)
    {
        if (WelcomeScreen.IsOpen)
            __result = true;
    }
}
