// Through Plugin as the loader joins it (example/'s Host), on files made in a temporary config
// folder. Harmony's patches and WelcomeScreen's static state are process-wide, so the tests run one
// at a time and each one destroys everything it made.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ValheimNotice;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// xUnit builds a new instance for each test, so every test gets its own temporary game folder and
/// console capture, and Dispose ends both.
/// </summary>
public class PluginTests : IDisposable
{
    private readonly string _gameDir = Directory.CreateTempSubdirectory().FullName;
    private readonly TextWriter _stdout = Console.Out;
    private readonly StringWriter _log = new StringWriter();

    public PluginTests()
    {
        // Everything written to the console lands in _log for the tests to search: the plugin's
        // warnings, the menu listener's line and Host's echoes.
        Console.SetOut(_log);
        // Made before Host.Start, so WriteImage can place the image first.
        Directory.CreateDirectory(ModDir);
    }

    private string ModDir => Path.Combine(_gameDir, "BepInEx", "config", "ValheimNotice");
    /// <summary>
    /// Read fresh on each use, so it shows what the plugin saved last.
    /// </summary>
    private string Settings => File.ReadAllText(Path.Combine(ModDir, "ValheimNotice.cfg"));

    public void Dispose()
    {
        // Objects are removed while output is still captured; only then is the console restored
        // and the folder deleted.
        EndProcess();
        Console.SetOut(_stdout);
        Directory.Delete(_gameDir, true);
    }

    // Everything goes, and the screen's static state starts empty, as in a new game process.
    private static void EndProcess()
    {
        // Destroy only queues, so one frame is stepped to remove every live object and to run
        // OnDestroy on the behaviours.
        foreach (var o in Resources.FindObjectsOfTypeAll<Object>()) Object.Destroy(o);
        Engine.Step(1f / 60f);
        foreach (var f in typeof(Plugin).Assembly.GetType("ValheimNotice.WelcomeScreen").GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
        {
            // Every static field that is neither readonly nor constant goes back to its type's
            // default: 0, false or null.
            if (!f.IsInitOnly && !f.IsLiteral) f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
        }
    }

    // A real PNG of that size (black RGB pixels).
    private void WriteImage(int width, int height)
    {
        var pixels = new MemoryStream();
        // Each raw row is one filter byte followed by three zero bytes a pixel; 64x64 gives
        // (64*3+1)*64 = 12352 bytes. The stream stays open so its bytes can be read after closing
        // the compressor flushes it.
        using (var z = new ZLibStream(pixels, CompressionLevel.Fastest, true)) z.Write(new byte[(width * 3 + 1) * height]);
        using var png = new BinaryWriter(File.Create(Path.Combine(ModDir, "welcome.png")));
        // The fixed eight-byte signature that every PNG starts with.
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        // Each chunk is written as its data length (big-endian), then type and data, then the
        // CRC-32 of type and data.
        void Chunk(string type, byte[] data)
        {
            byte[] body = type.Select(c => (byte)c).Concat(data).ToArray();
            uint crc = 0xFFFFFFFF;
            foreach (byte b in body)
            {
                crc ^= b;
                // 0 - (crc & 1) is all ones when the low bit is set and zero otherwise, so the
                // polynomial is XORed in only then. The finished CRC is written inverted.
                for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (0 - (crc & 1)));
            }
            png.Write(BigEndian((uint)data.Length));
            png.Write(body);
            png.Write(BigEndian(~crc));
        }
        // Header: width, height, 8 bits a sample, colour type 2 for RGB, and no interlace.
        Chunk("IHDR", BigEndian((uint)width).Concat(BigEndian((uint)height)).Concat(new byte[] { 8, 2, 0, 0, 0 }).ToArray());
        Chunk("IDAT", pixels.ToArray());
        Chunk("IEND", Array.Empty<byte>());
    }

    private static byte[] BigEndian(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

    /// <summary>
    /// Only for parts that exist, since Host.Find gives null when the overlay is closed or no part
    /// has that name.
    /// </summary>
    private static T Find<T>(string name) => Host.Find(name).gameObject.GetComponent<T>();

    private void Open(bool continueButton = true)
    {
        WriteImage(3840, 2160);
        Host.Start(_gameDir, continueButton);
        Host.Run("join");
        // 66 frames, just past one free second, so the screen should be open.
        Host.Run("wait 1.1");
        Assert.NotNull(Host.Overlay());
    }

    [Fact]
    public void Load_WritesSettingsPreloadsAndPatches_UnloadRemovesPatches()
    {
        Host.Start(_gameDir, true);
        Assert.Contains("[Geral]", Settings);
        Assert.Contains("Ativado = true", Settings);
        // The preload looked for the image at once.
        Assert.Contains("[Warning:ValheimNotice] Imagem não encontrada", _log.ToString());
        Assert.True(Harmony.HasAnyPatches(Plugin.GUID));

        Host.Run("quit");
        // quit removes the loader at the end of its own frame, so the patches are already gone
        // when Run returns.
        Assert.False(Harmony.HasAnyPatches(Plugin.GUID));
    }

    [Fact]
    public void WelcomeScreen_OpensAfterOneFreeSecond_FittedAboveTheMiddle()
    {
        WriteImage(3840, 2160);
        Host.Start(_gameDir, true);
        Host.Run("join");
        Host.Run("wait 0.9");
        // After 54 free frames nothing shows; 12 more, 66 in all, pass the second.
        Assert.Null(Host.Overlay());
        Host.Run("wait 0.2");

        Assert.Equal(30000, Host.Overlay().GetComponent<Canvas>().sortingOrder);
        Assert.Equal(0.75f, Find<Image>("Background").color.a);
        var image = Find<RectTransform>("Image");
        // The 16:9 image keeps its ratio: 1376 wide gives 1376 * 9 / 16 = 774 high.
        Assert.Equal(1376f, image.sizeDelta.x, 0.01f);
        Assert.Equal(774f, image.sizeDelta.y, 0.01f);
        Assert.Equal(45f, image.anchoredPosition.y);
        Assert.Equal(3840, image.gameObject.GetComponent<RawImage>().texture.width);
        // -414 is the button's centre; with a height of 56 its top is at -386, which the bottom of
        // the box row (its centre minus 15) must stay above.
        Assert.Equal(-414f, Find<RectTransform>("Button").anchoredPosition.y, 0.01f);
        // The box row (30 high) ends above the button (56 high), so with a narrow image it does
        // not cover the button's left part.
        Assert.True(Find<RectTransform>("DontShowAgain").anchoredPosition.y - 15f > -414f + 28f);
        // -688 is half of 1376, the image's left edge measured from the centre, so the row sits
        // 150 to its right, at -538.
        Assert.Equal(-688f + 150f, Find<RectTransform>("DontShowAgain").anchoredPosition.x, 0.01f);
    }

    [Theory]
    [InlineData("teleport")]
    [InlineData("player intro")]
    [InlineData("intro text")]
    public void WelcomeScreen_BusyFrameStartsTheSecondAgain(string busy)
    {
        WriteImage(64, 64);
        Host.Start(_gameDir, true);
        Host.Run("join");
        Host.Run("wait 0.5");
        // Half a second free, then 0.1 s busy. The 0.9 s after that would have passed one second
        // (0.5 + 0.9 = 1.4) had the count not started again.
        SetBusy(busy, true);
        Host.Run("wait 0.1");
        SetBusy(busy, false);
        Host.Run("wait 0.9");
        Assert.Null(Host.Overlay());
        // 0.9 + 0.2 = 1.1 free seconds since the busy frames, so now the screen opens.
        Host.Run("wait 0.2");
        Assert.NotNull(Host.Overlay());
    }

    private static void SetBusy(string busy, bool on)
    {
        if (busy == "teleport") Player.m_localPlayer.m_teleporting = on;
        if (busy == "player intro") Player.m_localPlayer.m_intro = on;
        if (busy == "intro text") TextViewer.instance.m_showingIntro = on;
    }

    [Fact]
    public void WelcomeScreen_OncePerGame_NotAfterLeavingDuringTheWait()
    {
        WriteImage(64, 64);
        Host.Start(_gameDir, true);
        Host.Run("join");
        Host.Run("wait 0.5");
        // The world goes while the local player is still free.
        Object.Destroy(Game.instance.gameObject);
        Host.Run("wait 2");
        Assert.Null(Host.Overlay());

        Host.Run("join");
        Host.Run("wait 1.1");
        Host.Run("key Return");
        Host.Run("spawn");
        Host.Run("wait 2");
        Assert.Null(Host.Overlay());

        // leave removes both the game and its local player, so the next join is a new game and the
        // screen opens again.
        Host.Run("leave");
        Host.Run("join");
        Host.Run("wait 1.1");
        Assert.NotNull(Host.Overlay());
    }

    [Fact]
    public void WelcomeScreen_AnotherPlayersSpawnIsIgnored()
    {
        WriteImage(64, 64);
        Host.Start(_gameDir, true);
        var game = new GameObject("_GameMain").AddComponent<Game>();
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        // A local player exists, yet SpawnPlayer(false) brings no screen; calling OnSpawned on the
        // local player does.
        game.SpawnPlayer(false);
        Host.Run("wait 2");
        Assert.Null(Host.Overlay());

        Player.m_localPlayer.OnSpawned();
        Host.Run("wait 1.1");
        Assert.NotNull(Host.Overlay());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ImageError_WarnsAndSkipsTheScreen(bool notAnImage)
    {
        // false writes no file; true writes text that is not an image.
        if (notAnImage) File.WriteAllText(Path.Combine(ModDir, "welcome.png"), "not an image");
        Host.Start(_gameDir, true);
        Host.Run("join");
        Host.Run("wait 2");
        Assert.Null(Host.Overlay());
        Assert.Contains(notAnImage ? "[Warning:ValheimNotice] Falha ao carregar imagem" : "[Warning:ValheimNotice] Imagem não encontrada", _log.ToString());
    }

    [Theory]
    [InlineData("click Button")]
    [InlineData("key Return")]
    [InlineData("key KeypadEnter")]
    public void Confirm_ClosesTheScreen(string command)
    {
        Open();
        Host.Run(command);
        Assert.Null(Host.Overlay());
        // Closing the screen alone leaves the setting on.
        Assert.Contains("Ativado = true", Settings);
    }

    [Fact]
    public void DontShowAgain_TickedAndConfirmed_TurnsTheScreenOffForTheNextStart()
    {
        Open();
        Host.Run("click DontShowAgain");
        Assert.True(Find<Image>("Check").enabled);
        Assert.Contains("[Sound] gui_button", _log.ToString());
        // Half a second later the file is unchanged: ticking the box writes nothing, and only
        // confirming saves.
        Host.Run("wait 0.5");
        Assert.Contains("Ativado = true", Settings);
        Host.Run("key Return");
        Assert.Contains("Ativado = false", Settings);

        // A new process: objects and static state are reset, the image is deleted and the log
        // cleared. Any missing-image warning would then show the image was still looked for.
        EndProcess();
        File.Delete(Path.Combine(ModDir, "welcome.png"));
        _log.GetStringBuilder().Clear();
        Host.Start(_gameDir, true);
        Host.Run("join");
        Host.Run("wait 2");
        Assert.Null(Host.Overlay());
        Assert.DoesNotContain("[Warning", _log.ToString());
    }

    [Fact]
    public void DontShowAgain_TickedTwice_IsUnticked()
    {
        Open();
        // Two clicks on the label turn the box back off, and confirming keeps the setting on.
        Host.Run("click Label");
        Host.Run("click Label");
        Assert.False(Find<Image>("Check").enabled);
        Host.Run("click Button");
        Assert.Contains("Ativado = true", Settings);
    }

    [Fact]
    public void Controls_LockedWhileOpen_ChatShutInTheClosingFrame_ReleasedAfter()
    {
        Open();
        Assert.False(Player.m_localPlayer.TakeInput());
        Assert.True(Menu.IsVisible());
        // This chat updates after the screen, so it runs in the frame the screen closes.
        var lateChat = new GameObject("Chat").AddComponent<Chat>();
        Host.Run("key Return");
        // The Return that closes the screen opens no chat, not even this later one.
        Assert.All(Resources.FindObjectsOfTypeAll<Chat>(), chat => Assert.False(chat.HasFocus()));

        Assert.True(Player.m_localPlayer.TakeInput());
        Assert.False(Menu.IsVisible());
        // The next Return, with the screen gone, opens the late chat.
        Host.Run("key Return");
        Assert.True(lateChat.HasFocus());
    }

    [Fact]
    public void Cursor_FreeWhileOpenThoughTheGameCapturesIt()
    {
        Open();
        // This camera captures the mouse after the screen's own LateUpdate.
        new GameObject("Camera").AddComponent<GameCamera>();
        Host.Run("wait 0.1");
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.True(Cursor.visible);
        Host.Run("key Return");
        Host.Run("wait 0.1");
        // Once the screen is closed, the camera's lock holds.
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
    }

    [Fact]
    public void Button_ClonesTheMenusContinue_LeavingTheOriginal()
    {
        Open();
        var original = Menu.instance.m_continueButton;
        Assert.Equal("ENTENDI", Find<TMP_Text>("Text").text);
        // The copy has no Localize, and clicking it does not reach the menu's listener.
        Assert.Null(Find<Localize>("Button"));
        Host.Run("click Button");
        Assert.DoesNotContain("[Menu] Continue", _log.ToString());

        // The original keeps its text, its one Localize and its listener.
        Assert.Equal("Continuar", original.GetComponentInChildren<TMP_Text>().text);
        Assert.Single(original.GetComponents<Localize>());
        original.onClick.Invoke();
        Assert.Contains("[Menu] Continue", _log.ToString());
    }

    [Fact]
    public void Button_FallbackUsesAveriaBold_AndReactsToThePointer()
    {
        // Without a Continue button, the button's label is a legacy Text in the bold Averia font.
        Open(continueButton: false);
        var hoverColor = new Color(1.0f, 0.8f, 0.45f, 1f);
        Assert.Equal("AveriaSerifLibre-Bold", Find<Text>("Text").font.name);
        Host.Run("hover Button");
        // Half a second of frames, after which the hover's tint and its scale above 1.04 have
        // taken effect.
        Host.Run("wait 0.5");
        Assert.Equal(hoverColor, Find<Image>("Button").color);
        Assert.True(Find<Transform>("Button").localScale.x > 1.04f);
        // Pointer down is called directly on the button's first handler; half a second later the
        // button has shrunk below 0.98.
        Find<IPointerDownHandler>("Button").OnPointerDown(new PointerEventData());
        Host.Run("wait 0.5");
        Assert.True(Find<Transform>("Button").localScale.x < 0.98f);

        // Hovering the label tints the checkbox.
        Host.Run("hover Label");
        Assert.Equal(hoverColor, Find<Image>("Checkbox").color);
    }
}
