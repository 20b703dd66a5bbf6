/*
 * Bootstraps the mod. Awake creates a mod folder under the BepInEx config path, binds the on/off
 * switch in a config file inside it, applies the assembly's Harmony patches and, when enabled,
 * starts preloading the welcome image. OnDestroy removes the patches again.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValheimNotice
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "galvomex.valheimnotice";
        public const string NAME = "ValheimNotice";
        public const string VERSION = "1.0.0";

        public const string ImageFileName = "welcome.png";

        internal static Plugin Instance;
        internal static ManualLogSource Log;
        internal static ConfigFile Cfg;
        internal static ConfigEntry<bool> Enabled;

        private Harmony m_harmony;

        internal static string ModConfigDir => Path.Combine(Paths.ConfigPath, NAME);
        internal static string ImagePath => Path.Combine(ModConfigDir, ImageFileName);

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Must run before the ConfigFile below, which lives inside this folder; the image is
            // read from here as well.
            Directory.CreateDirectory(ModConfigDir);

            Cfg = new ConfigFile(Path.Combine(ModConfigDir, "ValheimNotice.cfg"), true);
            Enabled = Cfg.Bind("Geral", "Ativado", true,
                "Liga/desliga a tela de boas-vindas.");

            m_harmony = new Harmony(GUID);
            m_harmony.PatchAll();

            // When disabled, no load starts here; WelcomeScreen.TryShow returns early in that case
            // too.
            if (Enabled.Value)
                StartCoroutine(WelcomeScreen.PreloadTexture());
        }

        private void OnDestroy()
        {
            m_harmony?.UnpatchSelf();
        }
    }
}
