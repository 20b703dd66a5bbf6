// Stand-in for the game's own classes that the plugin patches or reads: the world, the player,
// camera, chat, menu, text viewer and the button sound. Patched methods are NoInlining, so a patch
// is never bypassed.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class Game : MonoBehaviour
{
    public static Game instance;

    private void Awake()
    {
        instance = this;
    }

    // The player's character comes into the world; the local one becomes Player.m_localPlayer.
    public Player SpawnPlayer(bool local)
    {
        var player = new GameObject("Player").AddComponent<Player>();
        if (local) Player.m_localPlayer = player;
        player.OnSpawned();
        return player;
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    public bool m_teleporting;
    public bool m_intro;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
    }

    public bool IsTeleporting() => m_teleporting;

    public bool InIntro() => m_intro;

    // The game's own reasons to refuse input are not rebuilt here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => true;
}

public class GameCamera : MonoBehaviour
{
    private void LateUpdate()
    {
        UpdateMouseCapture();
    }

    // The game captures the mouse for play every frame.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }
}

public class Chat : MonoBehaviour
{
    private bool m_open;

    public bool HasFocus() => m_open;

    // Return opens the chat input.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Return)) m_open = true;
    }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;

    public Button m_continueButton;

    private void Awake()
    {
        instance = this;
    }

    // The host never opens the stand-in's menu.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => false;
}

public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;

    public bool m_showingIntro;

    private void Awake()
    {
        instance = this;
    }

    public bool IsShowingIntro() => m_showingIntro;
}

public class ButtonSfx : MonoBehaviour
{
    public GameObject m_sfxPrefab;
}

public class Localize : MonoBehaviour
{
}

// A sound object plays its clip as it wakes; the prefab wakes before its clip is set.
public class ZSFX : MonoBehaviour
{
    public string m_clip;

    private void Awake()
    {
        if (m_clip == null) return;
        Console.WriteLine($"[Sound] {m_clip}");
    }
}
