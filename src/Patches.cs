using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimNotice
{
    // Mostra a tela pouco depois do jogador local nascer.
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class Player_OnSpawned_Patch
    {
        private static void Postfix(Player __instance)
        {
            // OnSpawned also runs for other players' characters. Only the local player's spawn may
            // open the screen.
            if (__instance != Player.m_localPlayer) return;
            WelcomeScreen.TryShow();
        }
    }

    // O jogo recalcula a captura do mouse a cada frame. Depois do UpdateMouseCapture,
    // reaplica o cursor visível enquanto a tela estiver aberta.
    [HarmonyPatch]
    internal static class GameCamera_UpdateMouseCapture_Patch
    {
        private static MethodBase _target;

        private static bool Prepare()
        {
            _target = AccessTools.Method(typeof(GameCamera), "UpdateMouseCapture");
            // Returning false makes Harmony skip this patch if the method is missing, rather than
            // fail PatchAll.
            return _target != null;
        }

        private static MethodBase TargetMethod() => _target;

        private static void Postfix()
        {
            // Runs after the game has reapplied its own mouse capture, so the free cursor wins for
            // this frame.
            if (WelcomeScreen.IsOpen) WelcomeScreen.ForceCursor();
        }
    }
}
