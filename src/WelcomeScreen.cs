/*
 * Builds and drives an overlay shown after the local player spawns. TryShow, reached from the
 * spawn patch, marks the current Game instance and starts WaitAndShow. That routine waits for the
 * texture from PreloadTexture, then for one unbroken second in which IsBusy reports the player
 * free. Build then creates a screen-space canvas with a dark backdrop, the scaled image, a confirm
 * button (cloned from the menu's Continue button or drawn by hand) and a "don't show again"
 * toggle. While the canvas exists, IsOpen is true and the cursor is forced visible every frame;
 * Confirm or Enter applies the toggle to the config and destroys the canvas.
 */
using System.Collections;
using System.IO;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace ValheimNotice
{
    // Tela de boas-vindas mostrada ao entrar no mundo:
    // fundo escurecido + imagem, e um único botão "ENTENDI" abaixo dela.
    // Ao aparecer, o mouse do jogo é liberado (cursor visível).
    internal static class WelcomeScreen
    {
        /// <summary>
        /// Root of the overlay canvas, set by Build and cleared by Close; IsOpen reads its
        /// presence.
        /// </summary>
        private static GameObject _root;
        /// <summary>
        /// Kept for the process lifetime once loaded, so later games reuse it without another
        /// request.
        /// </summary>
        private static Texture2D _texture;
        /// <summary>
        /// True while a PreloadTexture request is in flight; it blocks a second load and lets
        /// WaitAndShow poll for completion.
        /// </summary>
        private static bool _loading;

        // Instância de jogo para a qual a tela já foi mostrada.
        private static Game _shownForGame;
        /// <summary>
        /// Pending WaitAndShow coroutine, kept so a later TryShow can stop it before starting a new
        /// one.
        /// </summary>
        private static Coroutine _waitRoutine;

        // Fonte igual à dos botões e textos do jogo (encontrada no 1º uso).
        private static Font _font;

        // Métodos do jogo consultados por reflexão em IsBusy.
        private static readonly MethodInfo PlayerInIntro = AccessTools.Method(typeof(Player), "InIntro");
        /// <summary>
        /// Either lookup yields null if the game lacks that method; Invoke then treats that check
        /// as not busy.
        /// </summary>
        private static readonly MethodInfo TextViewerIsShowingIntro = AccessTools.Method(typeof(TextViewer), "IsShowingIntro");

        /// <summary>
        /// Palette shared with the hover behaviours below, which swap between each base colour and
        /// its Hover variant.
        /// </summary>
        internal static readonly Color BorderColor = new Color(0.78f, 0.58f, 0.28f, 1f);
        internal static readonly Color BorderHover = new Color(1.0f, 0.8f, 0.45f, 1f);
        internal static readonly Color FillColor = new Color(0.10f, 0.07f, 0.05f, 0.95f);
        internal static readonly Color FillHover = new Color(0.22f, 0.14f, 0.07f, 0.97f);
        internal static readonly Color TextColor = new Color(0.94f, 0.78f, 0.47f, 1f);
        internal static readonly Color TextHover = new Color(1.0f, 0.93f, 0.72f, 1f);
        internal static readonly Color DontShowColor = new Color(0.92f, 0.86f, 0.74f, 1f);
        internal static readonly Color DontShowHover = new Color(1.0f, 0.85f, 0.5f, 1f);

        public static bool IsOpen => _root != null;

        public static IEnumerator PreloadTexture()
        {
            // Returns at once when the image is already loaded or loading, so concurrent callers
            // share one request.
            if (_texture != null || _loading) yield break;

            string path = Plugin.ImagePath;
            // A missing file only logs a warning; _texture stays null and WaitAndShow later ends
            // without showing anything.
            if (!File.Exists(path))
            {
                Plugin.Log.LogWarning($"Imagem não encontrada: {path}");
                yield break;
            }

            _loading = true;
            // UnityWebRequest needs a URL, so the local path is turned into a file URI.
            string url = new System.Uri(path).AbsoluteUri;
            // nonReadable drops the CPU-side pixel copy after upload; the texture is only drawn by
            // a RawImage, never read back.
            using (var req = UnityWebRequestTexture.GetTexture(url, nonReadable: true))
            {
                yield return req.SendWebRequest();
                // On failure _texture stays null and _loading is cleared, so a later call to
                // PreloadTexture tries again.
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Plugin.Log.LogWarning($"Falha ao carregar imagem: {path} ({req.error})");
                }
                else
                {
                    var tex = DownloadHandlerTexture.GetContent(req);
                    if (tex != null)
                    {
                        tex.name = "ValheimNotice";
                        tex.filterMode = FilterMode.Bilinear;
                        tex.wrapMode = TextureWrapMode.Clamp;
                        _texture = tex;
                    }
                }
            }
            // Cleared after both outcomes so the polling loop in WaitAndShow can end.
            _loading = false;
        }

        // Chamado quando o jogo spawna o jogador local. Mostra a tela uma vez por instância
        // de jogo, depois de esperar o jogador ficar livre (visualização inicial + cutscene de intro).
        public static void TryShow()
        {
            // Once the switch is off, including after a confirmed "don't show again", nothing more
            // is shown.
            if (!Plugin.Enabled.Value || IsOpen) return;
            if (Game.instance == null) return;
            // Further spawns under the same Game instance return here, so the screen is scheduled
            // at most once per instance.
            if (_shownForGame == Game.instance) return;

            _shownForGame = Game.instance;
            // Caso o jogo reinicie a sequência de loading, cancela a espera anterior e recomeça do zero.
            if (_waitRoutine != null) Plugin.Instance.StopCoroutine(_waitRoutine);
            // Coroutines run on the plugin's MonoBehaviour because this class is static.
            _waitRoutine = Plugin.Instance.StartCoroutine(WaitAndShow());
        }

        // Espera a textura carregar e o jogador ficar "livre" por 1 segundo (sem visualização
        // inicial, sem cutscene de intro, sem teleporte).
        private static IEnumerator WaitAndShow()
        {
            // If the preload failed or never ran because Enabled was false during Awake, one load
            // is started and awaited here; a failed load ends the routine without building.
            if (_texture == null)
            {
                if (!_loading)
                    Plugin.Instance.StartCoroutine(PreloadTexture());
                while (_loading) yield return null;
                if (_texture == null) yield break;
            }

            // Counts unscaled seconds of continuous free state; any busy frame resets it, so being
            // busy at 0.8 s starts the count over from 0. Unscaled time keeps counting even when
            // the time scale is 0.
            float freeTime = 0f;
            while (freeTime < 1f)
            {
                // If Game.instance becomes null mid-wait the routine ends without building, and
                // _shownForGame still marks the old instance.
                if (Game.instance == null) yield break;
                if (IsBusy())
                    freeTime = 0f;
                else
                    freeTime += Time.unscaledDeltaTime;
                yield return null;
            }

            // Build rechecks the texture and IsOpen itself before creating anything.
            Build();
            _waitRoutine = null;
        }

        /// <summary>
        /// Busy means no local player yet, a teleport in progress, or either reflected intro check
        /// reporting true.
        /// </summary>
        private static bool IsBusy()
        {
            var player = Player.m_localPlayer;
            if (player == null) return true;
            if (player.IsTeleporting()) return true;
            if (Invoke(PlayerInIntro, player)) return true;
            if (TextViewer.instance != null && Invoke(TextViewerIsShowingIntro, TextViewer.instance)) return true;
            return false;
        }

        /// <summary>
        /// A null method, a throwing call or a result that isn't a bool (the cast throws) all yield
        /// false, so a missing or changed method counts as not busy instead of stalling the wait.
        /// </summary>
        private static bool Invoke(MethodInfo method, object target)
        {
            if (method == null) return false;
            try { return (bool)method.Invoke(target, null); }
            catch { return false; }
        }

        /// <summary>
        /// Cached after the first success. Prefers a font whose name has both "averia" and "bold",
        /// else the first "averia" seen, then the built-in LegacyRuntime.ttf, then Arial.ttf; it
        /// can still return null.
        /// </summary>
        private static Font GetFont()
        {
            if (_font != null) return _font;
            try
            {
                var fonts = Resources.FindObjectsOfTypeAll<Font>();
                foreach (var f in fonts)
                {
                    if (f == null) continue;
                    string n = f.name.ToLowerInvariant();
                    // A bold match ends the scan at once and overrides any earlier plain "averia"
                    // pick.
                    if (n.Contains("averia") && n.Contains("bold"))
                    {
                        _font = f;
                        break;
                    }
                    if (_font == null && n.Contains("averia")) _font = f;
                }
            }
            catch
            {
            }
            if (_font == null)
            {
                // Each built-in lookup is wrapped because a missing resource may throw; the next
                // candidate is then tried.
                try { _font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); }
                catch { }
            }
            if (_font == null)
            {
                try { _font = Resources.GetBuiltinResource<Font>("Arial.ttf"); }
                catch { }
            }
            return _font;
        }

        private static void Build()
        {
            // Guards against a missing texture and against building a second overlay on top of an
            // open one.
            if (_texture == null) return;
            if (IsOpen) return;

            _root = new GameObject("ValheimNotice");
            var canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 30000;

            var scaler = _root.AddComponent<CanvasScaler>();
            // Sizes below are reference units for a 1920x1080 screen, scaled by blending width and
            // height equally, so the pixel constants in this method keep their proportions at any
            // resolution.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;

            // The raycaster lets the button and toggle receive pointer events;
            // WelcomeScreenBehaviour keeps the cursor free and handles Enter.
            _root.AddComponent<GraphicRaycaster>();
            _root.AddComponent<WelcomeScreenBehaviour>();

            // Fundo escurecido (cobre a tela toda e segura os cliques).
            var bg = CreateChild("Background", _root.transform);
            bg.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.75f);
            Stretch(bg.GetComponent<RectTransform>());

            // Área disponível pra imagem: 1536x774 na resolução de referência 1920x1080.
            const float availW = 1536f;
            const float availH = 774f;
            // Uniform fit where the smaller ratio wins, keeping the aspect ratio. Example: a
            // 2048x1024 image gives min(0.75, 0.756) = 0.75, so it is drawn at 1536x768; smaller
            // images are enlarged the same way.
            float scale = Mathf.Min(availW / _texture.width, availH / _texture.height);
            float w = _texture.width * scale;
            float h = _texture.height * scale;
            const float imageOffsetY = 45f;

            // Imagem centralizada, um pouco acima do meio da tela.
            var img = CreateChild("Image", _root.transform);
            var raw = img.AddComponent<RawImage>();
            raw.texture = _texture;
            // Not a raycast target, so the image never intercepts clicks.
            raw.raycastTarget = false;
            Center(img.GetComponent<RectTransform>(), new Vector2(w, h),
                new Vector2(0f, imageOffsetY));

            // Botão de confirmar, clonado do Continue do menu do jogo,
            // posicionado abaixo da imagem e da linha do toggle, sem sobrepor a linha.
            float buttonY = imageOffsetY - h / 2f - 72f;
            // Example with h = 768: the image bottom is at 45 - 384 = -339, the button centre goes
            // 72 lower at -411, and the toggle row sits at -339 - 22 = -361, between them.
            var buttonPos = new Vector2(0f, buttonY);
            // The cloned menu button is tried first; the hand-drawn one is built only when cloning
            // returns false.
            if (!CreateVanillaButton(_root.transform, buttonPos))
                CreateCustomButton(_root.transform, buttonPos);

            // Each new overlay starts with the toggle unchecked.
            _dontShowChecked = false;
            // leftEdgeX is the image's left edge, -w/2 from the centre, so the toggle row lines up
            // with the image.
            CreateDontShowToggle(_root.transform, -w / 2f, imageOffsetY - h / 2f - 22f);

            // Frees the cursor right away; the patch and WelcomeScreenBehaviour keep reapplying it
            // every frame.
            ForceCursor();
        }

        /// <summary>
        /// Compared against each component's short type name, without namespace.
        /// </summary>
        private static readonly string[] StripComponents = { "Localize", "UIGamePad", "UIInputHint", "UITooltip" };

        // Clona o botão Continue do menu do jogo e adapta o texto/clique da tela de boas-vindas.
        private static bool CreateVanillaButton(Transform parent, Vector2 pos)
        {
            // Declared outside the try so the catch can destroy a half-adapted clone.
            GameObject clone = null;
            try
            {
                // m_continueButton is read by reflection; with no Menu instance or no such field,
                // the method returns false and the custom button is used.
                Button source = Menu.instance != null
                    ? AccessTools.Field(typeof(Menu), "m_continueButton")?.GetValue(Menu.instance) as Button
                    : null;
                if (source == null)
                    return false;

                clone = UnityEngine.Object.Instantiate(source.gameObject, parent, false);
                clone.name = "Button";
                // Activated explicitly in case the source object was inactive.
                clone.SetActive(true);

                // Remove os componentes que traduzem chave/ícone/hint e o tooltip do original.
                foreach (var comp in clone.GetComponentsInChildren<Component>(true))
                {
                    if (comp == null) continue;
                    string typeName = comp.GetType().Name;
                    foreach (string strip in StripComponents)
                    {
                        if (typeName != strip) continue;
                        // Disabled first because Destroy only takes effect at the end of the
                        // frame, keeping the component from running in between.
                        if (comp is Behaviour b) b.enabled = false;
                        UnityEngine.Object.Destroy(comp);
                        break;
                    }
                }

                // Tamanho e posição fixos abaixo da imagem.
                var layout = clone.GetComponent<LayoutElement>();
                // ignoreLayout stops a layout group from resizing or moving the clone.
                if (layout != null) layout.ignoreLayout = true;
                var rt = clone.GetComponent<RectTransform>();
                Center(rt, new Vector2(320f, 56f), pos);
                // Reset because the source's scale is copied along with it.
                rt.localScale = Vector3.one;

                // Clique: conecta o handler da tela de boas-vindas (no lugar do original da Menu).
                var button = clone.GetComponent<Button>();
                // A fresh event also drops handlers bound in the inspector, which
                // RemoveAllListeners would leave in place, so Confirm is the only action.
                button.onClick = new Button.ButtonClickedEvent();
                button.onClick.AddListener(Confirm);
                button.interactable = true;

                // Texto: "ENTENDI".
                var tmp = clone.GetComponentInChildren<TMP_Text>(true);
                if (tmp != null)
                    tmp.text = "ENTENDI";
                else
                {
                    var txt = clone.GetComponentInChildren<Text>(true);
                    if (txt != null) txt.text = "ENTENDI";
                }

                return true;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"Não deu pra clonar o botão vanilla, usando o estilizado: {e.Message}");
                // The partly built clone is destroyed so the fallback button isn't drawn over it.
                if (clone != null) UnityEngine.Object.Destroy(clone);
                return false;
            }
        }

        // Fallback de um botão estilizado caso o clone do botão original falhe
        // (por exemplo, se a estrutura do jogo mudar numa update).
        private static void CreateCustomButton(Transform parent, Vector2 pos)
        {
            // Layers from back to front: border image, fill inset 3 units, gold inner line inset 4
            // more, inner fill inset 1 more, which leaves a thin gold outline inside the border,
            // then the label on top.
            var button = CreateChild("Button", parent);
            var rt = button.GetComponent<RectTransform>();
            Center(rt, new Vector2(320f, 58f), pos);

            var border = button.AddComponent<Image>();
            border.color = BorderColor;

            var fill = CreateChild("Fill", button.transform);
            var fillImg = fill.AddComponent<Image>();
            fillImg.color = FillColor;
            fillImg.raycastTarget = false;
            var fillRt = fill.GetComponent<RectTransform>();
            Stretch(fillRt);
            fillRt.offsetMin = new Vector2(3f, 3f);
            fillRt.offsetMax = new Vector2(-3f, -3f);

            var innerLine = CreateChild("InnerLine", fill.transform);
            var innerLineImg = innerLine.AddComponent<Image>();
            innerLineImg.color = new Color(BorderColor.r, BorderColor.g, BorderColor.b, 0.45f);
            innerLineImg.raycastTarget = false;
            var innerLineRt = innerLine.GetComponent<RectTransform>();
            Stretch(innerLineRt);
            innerLineRt.offsetMin = new Vector2(4f, 4f);
            innerLineRt.offsetMax = new Vector2(-4f, -4f);

            var innerFill = CreateChild("InnerFill", innerLine.transform);
            var innerFillImg = innerFill.AddComponent<Image>();
            innerFillImg.color = FillColor;
            innerFillImg.raycastTarget = false;
            var innerFillRt = innerFill.GetComponent<RectTransform>();
            Stretch(innerFillRt);
            innerFillRt.offsetMin = new Vector2(1f, 1f);
            innerFillRt.offsetMax = new Vector2(-1f, -1f);

            var text = CreateChild("Text", button.transform);
            var txt = text.AddComponent<Text>();
            txt.text = "ENTENDI";
            txt.font = GetFont();
            txt.fontSize = 28;
            txt.fontStyle = FontStyle.Bold;
            txt.alignment = TextAnchor.MiddleCenter;
            txt.color = TextColor;
            txt.raycastTarget = false;
            var shadow = text.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.8f);
            shadow.effectDistance = new Vector2(2f, -2f);
            Stretch(text.GetComponent<RectTransform>());

            // Transition is None because WelcomeButtonHover handles colour and scale; the border
            // remains the graphic that receives clicks.
            var btnComp = button.AddComponent<Button>();
            btnComp.targetGraphic = border;
            btnComp.transition = Selectable.Transition.None;
            btnComp.onClick.AddListener(Confirm);

            var hover = button.AddComponent<WelcomeButtonHover>();
            hover.Fill = fillImg;
            hover.InnerFill = innerFillImg;
            hover.Border = border;
            hover.Label = txt;
        }

        /// <summary>
        /// Toggle state for the current overlay, read by Confirm.
        /// </summary>
        private static bool _dontShowChecked;
        /// <summary>
        /// Sound prefab taken from the menu button's ButtonSfx and instantiated on each toggle
        /// click; no sound when it is null.
        /// </summary>
        private static GameObject _clickSfx;
        /// <summary>
        /// Mark image shown or hidden to mirror _dontShowChecked.
        /// </summary>
        private static Image _checkMark;

        private const float ToggleBoxW = 300f;
        private const float ToggleBoxH = 30f;

        // Toggle "Não mostrar novamente" abaixo da imagem, alinhado à borda esquerda dela.
        // Usa o TMP_FontAsset do Continue do menu e o ButtonSfx do vanilla pra clicar.
        private static void CreateDontShowToggle(Transform parent, float leftEdgeX, float y)
        {
            // Everything read from the menu is optional; any failure leaves tmpFont null, which
            // selects a legacy Text label.
            TMP_FontAsset tmpFont = null;
            try
            {
                if (Menu.instance != null)
                {
                    var menuContinue = AccessTools.Field(typeof(Menu), "m_continueButton")?.GetValue(Menu.instance) as Button;
                    var menuText = menuContinue != null ? menuContinue.GetComponentInChildren<TMP_Text>(true) : null;
                    if (menuText != null) tmpFont = menuText.font;

                    // Reset before searching so a prefab from an earlier build isn't kept when
                    // this lookup finds none.
                    _clickSfx = null;
                    if (menuContinue != null)
                    {
                        foreach (var comp in menuContinue.GetComponents<MonoBehaviour>())
                        {
                            // Matched by type name, then its m_sfxPrefab field is read by
                            // reflection.
                            if (comp == null || comp.GetType().Name != "ButtonSfx") continue;
                            _clickSfx = AccessTools.Field(comp.GetType(), "m_sfxPrefab")?.GetValue(comp) as GameObject;
                            break;
                        }
                    }
                }
            }
            catch { }

            var box = CreateChild("DontShowAgain", parent);
            // The centre is shifted by half the box width so the box's left edge sits at
            // leftEdgeX.
            Center(box.GetComponent<RectTransform>(),
                new Vector2(ToggleBoxW, ToggleBoxH), new Vector2(leftEdgeX + ToggleBoxW / 2f, y));
            var boxImg = box.AddComponent<Image>();
            // Fully transparent yet still a raycast target, so the whole 300x30 row is clickable.
            boxImg.color = new Color(0f, 0f, 0f, 0f);

            // Checkbox quadrado: borda, fundo escuro e a marca que aparece quando ativado.
            const float boxSize = 22f;
            var checkbox = CreateChild("Checkbox", box.transform);
            var checkboxRt = checkbox.GetComponent<RectTransform>();
            // Anchored to the row's left middle and placed 4 units in.
            checkboxRt.anchorMin = checkboxRt.anchorMax = new Vector2(0f, 0.5f);
            checkboxRt.pivot = new Vector2(0f, 0.5f);
            checkboxRt.sizeDelta = new Vector2(boxSize, boxSize);
            checkboxRt.anchoredPosition = new Vector2(4f, 0f);
            var checkboxImg = checkbox.AddComponent<Image>();
            checkboxImg.color = BorderColor;
            checkboxImg.raycastTarget = false;

            var checkInner = CreateChild("Inner", checkbox.transform);
            var checkInnerImg = checkInner.AddComponent<Image>();
            checkInnerImg.color = new Color(0.05f, 0.035f, 0.02f, 0.9f);
            checkInnerImg.raycastTarget = false;
            var checkInnerRt = checkInner.GetComponent<RectTransform>();
            Stretch(checkInnerRt);
            checkInnerRt.offsetMin = new Vector2(2f, 2f);
            checkInnerRt.offsetMax = new Vector2(-2f, -2f);

            var checkMark = CreateChild("Check", checkbox.transform);
            _checkMark = checkMark.AddComponent<Image>();
            _checkMark.color = TextColor;
            _checkMark.raycastTarget = false;
            var markRt = checkMark.GetComponent<RectTransform>();
            Stretch(markRt);
            markRt.offsetMin = new Vector2(5f, 5f);
            markRt.offsetMax = new Vector2(-5f, -5f);
            // Hidden at first to match the unchecked state.
            _checkMark.enabled = false;

            var label = CreateChild("Label", box.transform);
            var labelRt = label.GetComponent<RectTransform>();
            Stretch(labelRt);
            // The label starts 36 units in, clear of the 22-unit checkbox placed at 4.
            labelRt.offsetMin = new Vector2(36f, 0f);
            labelRt.offsetMax = Vector2.zero;
            TextMeshProUGUI tmp = null;
            Text legacy = null;
            // TMP is used when the menu font was found; otherwise a legacy Text with GetFont.
            if (tmpFont != null)
            {
                tmp = label.AddComponent<TextMeshProUGUI>();
                tmp.font = tmpFont;
                tmp.text = "Não mostrar novamente";
                tmp.fontSize = 20f;
                tmp.alignment = TextAlignmentOptions.Left;
                tmp.color = DontShowColor;
                tmp.textWrappingMode = TextWrappingModes.NoWrap;
                tmp.raycastTarget = false;
            }
            else
            {
                var txt = label.AddComponent<Text>();
                txt.font = GetFont();
                txt.text = "Não mostrar novamente";
                txt.fontSize = 20;
                txt.alignment = TextAnchor.MiddleLeft;
                txt.color = DontShowColor;
                txt.raycastTarget = false;
                legacy = txt;
            }
            var shadow = label.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.9f);
            shadow.effectDistance = new Vector2(1.5f, -1.5f);

            var btn = box.AddComponent<Button>();
            btn.targetGraphic = boxImg;
            btn.transition = Selectable.Transition.None;
            btn.onClick.AddListener(ToggleDontShow);

            var hover = box.AddComponent<WelcomeToggleHover>();
            // Either label type works because the hover only sets Graphic.color.
            hover.Label = tmp != null ? tmp : legacy;
            hover.Box = checkboxImg;
        }

        private static void ToggleDontShow()
        {
            // Only flips the state, plays the sound and updates the mark; nothing is saved until
            // Confirm.
            _dontShowChecked = !_dontShowChecked;
            if (_clickSfx != null)
            {
                try { UnityEngine.Object.Instantiate(_clickSfx); } catch { }
            }
            if (_checkMark != null) _checkMark.enabled = _dontShowChecked;
        }

        public static void Confirm()
        {
            // When checked, Enabled is set to false and written to the file, so TryShow returns
            // early from then on, and later sessions read the same value at Awake.
            if (_dontShowChecked)
            {
                try
                {
                    Plugin.Enabled.Value = false;
                    Plugin.Cfg.Save();
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning($"Falha ao salvar config: {e.Message}");
                }
            }
            // Closes even when saving failed.
            Close();
        }

        public static void Close()
        {
            // A second call, such as Enter after the root is gone, returns here.
            if (_root == null) return;
            UnityEngine.Object.Destroy(_root);
            _root = null;
            ClosedFrame = Time.frameCount;
        }

        // Frame em que a tela foi fechada.
        public static int ClosedFrame = -1;

        public static void ForceCursor()
        {
            // Unlocks and shows the cursor; the game's own per-frame capture logic can undo this,
            // so the patch, Update and LateUpdate all call it again.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        private static GameObject CreateChild(string name, Transform parent)
        {
            // Created with a RectTransform for the layout helpers; SetParent with false keeps
            // local values instead of the world position.
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go;
        }

        private static void Stretch(RectTransform rt)
        {
            // Fills the parent; callers then set offsetMin and offsetMax to inset from the edges.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        private static void Center(RectTransform rt, Vector2 size, Vector2 pos)
        {
            // Anchors and pivot at the parent's centre, so pos is an offset from that centre in
            // reference units.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
        }
    }

    // Efeito de hover/clique do botão "ENTENDI": cores mais claras e leve aumento ao passar
    // o mouse, e o botão afunda levemente ao clicar.
    internal class WelcomeButtonHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler,
        IPointerDownHandler, IPointerUpHandler
    {
        public Image Fill;
        public Image InnerFill;
        public Image Border;
        public Text Label;

        private bool _hover;
        private float _targetScale = 1f;

        /// <summary>
        /// Colours switch at once; scale eases toward _targetScale in Update.
        /// </summary>
        public void OnPointerEnter(PointerEventData e) { _hover = true; Apply(); _targetScale = 1.05f; }
        public void OnPointerExit(PointerEventData e) { _hover = false; Apply(); _targetScale = 1f; }
        public void OnPointerDown(PointerEventData e) { _targetScale = 0.97f; }
        /// <summary>
        /// On release the button returns to the hover size only if the pointer is still over it.
        /// </summary>
        public void OnPointerUp(PointerEventData e) { _targetScale = _hover ? 1.05f : 1f; }

        private void Apply()
        {
            var fillC = _hover ? WelcomeScreen.FillHover : WelcomeScreen.FillColor;
            if (Fill) Fill.color = fillC;
            if (InnerFill) InnerFill.color = fillC;
            if (Border) Border.color = _hover ? WelcomeScreen.BorderHover : WelcomeScreen.BorderColor;
            if (Label) Label.color = _hover ? WelcomeScreen.TextHover : WelcomeScreen.TextColor;
        }

        private void Update()
        {
            // Easing on unscaled time: at 60 fps t is about 0.23, so roughly a quarter of the
            // remaining gap closes each frame; Lerp clamps t at 1 on long frames.
            float s = Mathf.Lerp(transform.localScale.x, _targetScale, Time.unscaledDeltaTime * 14f);
            transform.localScale = new Vector3(s, s, 1f);
        }
    }

    // Hover do toggle "Não mostrar novamente": clareia o texto e a borda do checkbox.
    internal class WelcomeToggleHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public Graphic Label;
        public Graphic Box;

        public void OnPointerEnter(PointerEventData e)
        {
            if (Label) Label.color = WelcomeScreen.DontShowHover;
            if (Box) Box.color = WelcomeScreen.BorderHover;
        }

        public void OnPointerExit(PointerEventData e)
        {
            if (Label) Label.color = WelcomeScreen.DontShowColor;
            if (Box) Box.color = WelcomeScreen.BorderColor;
        }
    }

    /// <summary>
    /// Added to the overlay root, so it lives and is destroyed together with the screen.
    /// </summary>
    internal class WelcomeScreenBehaviour : MonoBehaviour
    {
        private void Update()
        {
            // Enter confirms like the button, including saving a checked toggle.
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                WelcomeScreen.Confirm();
                // Skips ForceCursor because the overlay is being closed.
                return;
            }
            WelcomeScreen.ForceCursor();
        }

        private void LateUpdate()
        {
            // Runs after other scripts' Update in the same frame, so the cursor stays free until
            // rendering.
            WelcomeScreen.ForceCursor();
        }
    }
}
