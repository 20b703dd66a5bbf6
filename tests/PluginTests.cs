// Through Plugin as the loader joins it, on files made in a temporary config folder. Harmony's
// patches and WelcomeScreen's static state are process-wide, so the tests run one at a time and
// each one destroys everything it made.
using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ValheimNotice;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PluginTests : IDisposable
{
    private readonly string _gameDir = Directory.CreateTempSubdirectory().FullName;

    public PluginTests()
    {
        // A new game process: the screen's static state starts empty.
        foreach (var f in typeof(Plugin).Assembly.GetType("ValheimNotice.WelcomeScreen").GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
        {
            if (!f.IsInitOnly && !f.IsLiteral) f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
        }
    }

    private string ModDir => Path.Combine(_gameDir, "BepInEx", "config", "ValheimNotice");

    public void Dispose()
    {
        foreach (var go in Resources.FindObjectsOfTypeAll<GameObject>()) Object.Destroy(go);
        Engine.Step(1f / 60f);
        Directory.Delete(_gameDir, true);
    }

    [Fact]
    public void Load_WritesSettingsAndPatchesUntilUnloaded()
    {
        Host.Start(_gameDir, true);
        Assert.Contains("[Geral]", File.ReadAllText(Path.Combine(ModDir, "ValheimNotice.cfg")));
        Assert.Contains("Ativado = true", File.ReadAllText(Path.Combine(ModDir, "ValheimNotice.cfg")));
        Assert.True(Harmony.HasAnyPatches(Plugin.GUID));

        Host.Run("quit");
        Assert.False(Harmony.HasAnyPatches(Plugin.GUID));
    }
}
