/*
 * Draws the whole touch HUD with immediate-mode GUI and turns touch or mouse input into cue
 * controls. Each frame, Update and OnGUI call Place first to recompute the scale and the dock
 * rectangles, so drawing and hit-testing always use the same layout. Update routes each pointer
 * through Track, which lets one pointer own the power stroke and one the spin pad, remembered in
 * strokeId and spinId. OnGUI draws the top bar, feed and markers, then exactly one screen chosen
 * by the game's state. The menu screen also holds the two chosen profile ids and the name being
 * typed.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Feltarium
{
    /// <summary>
    /// The screen in every mode: top bar, feed, the controls of the seat that acts, the menu and the
    /// opening, handoff and result screens, all driven through the game's Ui* members. Layout is in
    /// units of a 430-wide portrait or 1280 × 720 landscape screen, scaled to pixels.
    /// </summary>
    public sealed class MobilePoolHud : MonoBehaviour
    {
        /// <summary>
        /// Height of the top bar in layout units; the play area, dialogs and feed are all placed
        /// below it.
        /// </summary>
        private const float Top = 112f;
        /// <summary>
        /// Marks that no pointer owns a drag; it can never equal the mouse's -1 or a touch id.
        /// </summary>
        private const int NoPointer = int.MinValue;
        private FeltariumGame game;
        private readonly SkeuoGui skin = new SkeuoGui();
        private bool portrait;
        /// <summary>
        /// u is pixels per layout unit; width and height are the screen in layout units, and dock
        /// is the height of the bottom control panel in those units.
        /// </summary>
        private float u = 1f, width, height, dock;
        /// <summary>
        /// All of these are in GUI pixels with the origin at the top left, rebuilt by Place.
        /// </summary>
        private Rect pad, shoot, gauge, slider, rows, info;
        /// <summary>
        /// The pointer that owns the power drag and the one that owns the spin drag.
        /// </summary>
        private int strokeId = NoPointer, spinId = NoPointer;
        private Vector2 strokeStart;
        private string firstId, secondId, newName = "", notice = "";
        private int profileOffset;
        /// <summary>
        /// The u the styles were last built for, so Styles rebuilds them only after a resize.
        /// </summary>
        private float styleScale;
        private GUIStyle text, small, title, big, centered, smallCentered, titleCentered;
        private Texture2D circle, ring;

        /// <summary>
        /// Must run before the first Update or OnGUI; both return early while game is null.
        /// </summary>
        public void Initialize(FeltariumGame game)
        {
            this.game = game;
            PickRememberedProfiles();
        }

        /// <summary>
        /// Unlike the other rectangles, this one is in screen pixels with the origin at the bottom
        /// left: it starts above the dock and stops at the top bar. In 1280 × 720 landscape at u =
        /// 1 it spans y 126 to 608.
        /// </summary>
        public Rect PlayPixels
        {
            get
            {
                Place();
                return new Rect(0f, dock * u, width * u, (height - Top - dock) * u);
            }
        }

        /// <summary>
        /// The screen point has its origin at the bottom left, so y is flipped before testing it
        /// against the GUI rectangles.
        /// </summary>
        public bool IsCueControl(Vector2 screenPoint)
        {
            Place();
            Vector2 point = new Vector2(screenPoint.x, Screen.height - screenPoint.y);
            return gauge.Contains(point) || pad.Contains(point) || slider.Contains(point) || shoot.Contains(point);
        }

        /// <summary>
        /// True while any full-screen dialog (menu, opening, handoff or result) is up; markers and
        /// cue input are off then.
        /// </summary>
        public bool IsModal => game != null && (game.UiPaused || game.UiOpeningPending
            || game.UiLocalHandoffPending || game.UiFinished);

        /// <summary>
        /// Only forgets which pointers own the drags; it does not tell the game to cancel a stroke.
        /// </summary>
        public void CancelStrokeForHandoff() { strokeId = spinId = NoPointer; }

        private bool Aiming => game.UiCanAct && !game.UiPlacing && !IsModal;

        /// <summary>
        /// Player 1 falls back to the solo choice when no pair was remembered; player 2 comes only
        /// from the pair.
        /// </summary>
        private void PickRememberedProfiles()
        {
            firstId = game.UiProfiles.FirstId ?? game.UiProfiles.SoloId;
            secondId = game.UiProfiles.SecondId;
        }

        /// <summary>
        /// Converts a rectangle from layout units to pixels.
        /// </summary>
        private Rect R(float x, float y, float w, float h) => new Rect(x * u, y * u, w * u, h * u);

        // Splits a row into equal cells with a small gap, so rows of two or three buttons line up.
        private Rect Cell(Rect row, int index, int count)
        {
            // For a 360-unit row split three ways: gap 6, cell (360 − 12) / 3 = 116 units.
            float gap = 6f * u, cell = (row.width - gap * (count - 1)) / count;
            return new Rect(row.x + index * (cell + gap), row.y, cell, row.height);
        }

        private Rect Row(int index) => new Rect(rows.x, rows.y + index * 40f * u, rows.width, 34f * u);

        private Rect Line(int index, float h) => new Rect(info.x, info.y + index * 20f * u, info.width, h * u);

        private void Place()
        {
            // Max(1, …) keeps the divisions below from reaching zero on a degenerate screen size.
            float screenWidth = Mathf.Max(1, Screen.width), screenHeight = Mathf.Max(1, Screen.height);
            portrait = screenHeight > screenWidth;
            // Same scale rule as the desktop HUD: width-bound in portrait, 1280 × 720 in landscape.
            u = portrait ? Mathf.Max(.5f, screenWidth / 430f)
                : Mathf.Max(.5f, Mathf.Min(screenHeight / 720f, screenWidth / 1280f));
            // Example: 1920 × 1080 landscape gives u = 1.5, width 1280, height 720, dock 126, so
            // the controls start at y 594. A 1080 × 1920 portrait gives u ≈ 2.51 and width 430.
            width = screenWidth / u; height = screenHeight / u;
            dock = portrait ? 240f : 126f;
            float y = height - dock;
            if (portrait)
            {
                rows = R(12f, y + 6f, width - 140f, 114f);
                info = R(12f, y + 124f, width - 140f, 110f);
                pad = R(width - 104f, y + 6f, 84f, 84f);
                shoot = R(width - 112f, y + 114f, 100f, 120f);
            }
            else
            {
                rows = R(12f, y + 6f, 360f, 114f);
                // In landscape the info column sits between the call rows and the spin pad: 1280 −
                // 634 = 646 units wide at the reference size.
                info = R(384f, y + 6f, width - 634f, 110f);
                pad = R(width - 240f, y + 8f, 84f, 84f);
                shoot = R(width - 144f, y + 8f, 132f, 110f);
            }
            slider = Line(2, 20f);
            gauge = new Rect(info.x, info.y + 84f * u, info.width, 26f * u);
        }

        private void Update()
        {
            if (game == null) { return; }
            Place();
            // A stroke or spin drag never survives a screen that takes the input away.
            if (!Aiming || (strokeId != NoPointer && !game.UiCharging))
            {
                if (strokeId != NoPointer) { game.UiCancelStroke(); }
                strokeId = spinId = NoPointer;
            }
            // With a touchscreen present only touches are read, and the mouse is ignored.
            var touchscreen = Touchscreen.current;
            if (touchscreen != null)
            {
                foreach (var touch in touchscreen.touches)
                {
                    int id = touch.touchId.ReadValue();
                    // The Input System reports id 0 for an unused touch slot.
                    if (id == 0) { continue; }
                    Track(id, touch.position.ReadValue(), touch.press.wasPressedThisFrame,
                        touch.press.isPressed);
                }
                return;
            }
            var mouse = Mouse.current;
            if (mouse != null)
            {
                // The mouse uses id -1, so it never collides with touch ids or NoPointer.
                Track(-1, mouse.position.ReadValue(), mouse.leftButton.wasPressedThisFrame,
                    mouse.leftButton.isPressed);
            }
        }

        private void Track(int id, Vector2 screen, bool pressed, bool held)
        {
            // Flips to GUI coordinates so the point compares directly with the layout rectangles.
            Vector2 point = new Vector2(screen.x, Screen.height - screen.y);
            if (pressed && Aiming)
            {
                // A stroke starts only when no other pointer holds one and the game reports ready;
                // the pointer takes ownership only if the game then reports charging. A press on
                // the gauge that fails those checks can still fall through to the pad test.
                if (gauge.Contains(point) && strokeId == NoPointer && game.UiReady)
                {
                    game.UiBeginStroke();
                    if (game.UiCharging) { strokeId = id; strokeStart = point; }
                }
                else if (pad.Contains(point)) { spinId = id; }
            }
            if (id == spinId)
            {
                float radius = pad.width * .5f;
                // The offset from the pad centre in pad radii, with y flipped so up is positive: a
                // finger on the pad's right edge gives (1, 0). It is not clamped here, so a drag
                // beyond the pad gives a length above 1.
                game.UiSetSpin(new Vector2(point.x - pad.center.x, pad.center.y - point.y) / radius);
                if (!held) { spinId = NoPointer; }
            }
            if (id == strokeId)
            {
                // The pull is the finger's distance from where it pressed; the gauge's length is
                // full power, and letting go back at the start calls the stroke off.
                float pull = Vector2.Distance(point, strokeStart);
                // Example: a 646-unit gauge and a 323-unit pull send 0.5 while held.
                if (held) { game.UiPullStroke(pull / gauge.width); return; }
                strokeId = NoPointer;
                // Ownership is cleared before either outcome; a release within 10 units of the
                // press cancels instead of shooting.
                if (pull < 10f * u) { game.UiCancelStroke(); return; }
                // The final pull is sent before the release so the shot uses where the finger let
                // go.
                game.UiPullStroke(pull / gauge.width);
                game.UiReleaseStroke();
            }
        }

        private void Styles()
        {
            // Styles and fonts scale with u, so they are rebuilt whenever u changes; the disc
            // textures do not depend on u and are made once.
            if (text != null && styleScale == u) { return; }
            styleScale = u;
            Color paper = new Color(.97f, .92f, .79f);
            text = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(15f * u), wordWrap = true, normal = { textColor = paper } };
            small = new GUIStyle(text) { fontSize = Mathf.RoundToInt(12f * u) };
            title = new GUIStyle(text) { fontSize = Mathf.RoundToInt(18f * u), fontStyle = FontStyle.Bold, wordWrap = false };
            centered = new GUIStyle(text) { alignment = TextAnchor.MiddleCenter };
            smallCentered = new GUIStyle(small) { alignment = TextAnchor.MiddleCenter };
            titleCentered = new GUIStyle(title) { alignment = TextAnchor.MiddleCenter };
            big = new GUIStyle(title) { fontSize = Mathf.RoundToInt(26f * u), alignment = TextAnchor.MiddleCenter, wordWrap = true };
            if (circle == null) { circle = Disc(64, false); ring = Disc(64, true); }
        }

        /// <summary>
        /// Builds a white texture whose alpha draws either a soft filled disc or a thin ring;
        /// colour comes from GUI.color at draw time.
        /// </summary>
        private static Texture2D Disc(int size, bool hollow)
        {
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            float center = (size - 1) * .5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // r is the distance from the centre in radii, so corners have r above 1 and
                    // come out transparent.
                    float r = Vector2.Distance(new Vector2(x, y), new Vector2(center, center)) / center;
                    // Filled: fully opaque out to r ≈ 0.92, fading to zero at the edge. Hollow:
                    // alpha peaks at r = 0.8 and is above zero only for r between 0.7 and 0.9.
                    float alpha = hollow ? Mathf.Clamp01(1f - Mathf.Abs(r - .8f) * 10f) : Mathf.Clamp01((1f - r) * 12f);
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }
            texture.Apply(); return texture;
        }

        /// <summary>
        /// Example: 125 gives "02:05"; negative input shows "00:00", and 100 minutes or more print
        /// three digits.
        /// </summary>
        private static string Clock(int seconds)
        {
            seconds = Mathf.Max(0, seconds);
            return (seconds / 60).ToString("00") + ":" + (seconds % 60).ToString("00");
        }

        private void OnGUI()
        {
            if (game == null) { return; }
            // OnGUI can run several times a frame, so layout and styles are refreshed here as well
            // as in Update.
            Place();
            Styles();
            DrawTopBar();
            DrawFeed();
            DrawMarkers();
            // Only the first matching screen is drawn, in this priority: menu, opening, result,
            // handoff, placing, aiming, waiting.
            if (game.UiPaused) { DrawMenu(); }
            else if (game.UiOpeningPending) { DrawOpening(); }
            else if (game.UiFinished) { DrawResult(); }
            else if (game.UiLocalHandoffPending) { DrawHandoff(); }
            else if (game.UiPlacing) { DrawPlacing(); }
            else if (game.UiCanAct) { DrawAiming(); }
            else { DrawWaiting(); }
        }

        private void DrawTopBar()
        {
            skin.WoodPanel(R(0f, 0f, width, Top));
            // Portrait at width 430 gives cards of 151 units; landscape at 1280 caps them at 275
            // instead of 345.6.
            float cardWidth = portrait ? (width - 128f) * .5f : Mathf.Min(275f, width * .27f);
            DrawCard(R(8f, 6f, cardWidth, 62f), 0);
            DrawCard(R(width - 8f - cardWidth, 6f, cardWidth, 62f), 1);
            float middle = width * .5f;
            // Matches other than local ones show the round out of 5.
            GUI.Label(R(middle - 50f, 6f, 100f, 18f), "ПАРТИЯ " + game.UiRound + (game.UiLocalMatch ? "" : "/5"), centered);
            // No clock is shown while balls move or after the match ends.
            bool clock = !game.UiMoving && !game.UiFinished;
            if (game.UiRotationMode)
            {
                if (clock && game.UiRotationShotLimit > 0)
                {
                    skin.Timer(R(middle - 40f, 26f, 80f, 28f), Clock(game.UiSeconds), game.UiSeconds <= 10);
                }
                GUI.Label(R(middle - 50f, 54f, 100f, 16f), "ЦЕЛЬ №" + game.UiRotationTarget, centered);
            }
            else if (clock)
            {
                int seconds = game.UiSeconds;
                skin.Timer(R(middle - 40f, 26f, 80f, 32f), Clock(seconds), seconds <= 10);
                GUI.color = seconds <= 10 ? new Color(.95f, .35f, .24f) : new Color(.88f, .71f, .37f);
                // The bar's length is the remaining share of the classic turn limit; Max(1, …)
                // keeps a zero limit from dividing by zero.
                GUI.DrawTexture(R(0f, Top - 4f, width * Mathf.Clamp01(seconds / (float)Mathf.Max(1, game.UiClassicTurnLimit)), 4f), Texture2D.whiteTexture);
                GUI.color = Color.white;
            }
            skin.LeatherPanel(R(8f, 74f, width - 112f, 32f));
            string status = game.UiStatus;
            if (game.UiRotationKitchen) { status += " · биток в доме"; }
            GUI.Label(R(14f, 76f, width - 124f, 28f), status, text);
            if (!game.UiPaused && skin.Button(R(width - 96f, 74f, 88f, 32f), "МЕНЮ", false, false))
            {
                // Opening the menu ends any drag in progress, clears the old notice and reloads
                // the remembered seats, so the menu starts from the stored choice.
                if (strokeId != NoPointer) { game.UiCancelStroke(); }
                strokeId = spinId = NoPointer;
                notice = ""; PickRememberedProfiles();
                game.UiPaused = true;
            }
        }

        private void DrawCard(Rect card, int seat)
        {
            skin.LeatherPanel(card);
            // The dot marks the seat to act only while the table is still and the match is not
            // over.
            bool active = game.UiPlayer == seat && !game.UiMoving && !game.UiFinished;
            float inset = 6f * u, line = 18f * u;
            GUI.Label(new Rect(card.x + inset, card.y + 3f * u, card.width - inset * 2f, line + 2f * u),
                game.UiPlayerName(seat) + (active ? " •" : ""), title);
            GUI.Label(new Rect(card.x + inset, card.y + 23f * u, card.width - inset * 2f, line), game.UiScore(seat) + " очк.", text);
            GUI.Label(new Rect(card.x + inset, card.y + 41f * u, card.width - inset * 2f, line),
                "Сет " + game.UiSets(seat) + " · Шары " + game.UiPots(seat), small);
            if (game.UiRotationMode)
            {
                int seconds = game.UiRotationPlayerSeconds(seat);
                skin.Timer(new Rect(card.xMax - 64f * u, card.y + 22f * u, 58f * u, 22f * u), Clock(seconds), seconds <= 10);
            }
        }

        private void DrawFeed()
        {
            for (int i = 0; i < game.UiFeedCount; i++)
            {
                var entry = game.UiFeedEntry(i);
                // A positive ball number names that ball, 0 names the cue ball, and a negative
                // number leaves the ball out.
                string ball = entry.Ball > 0 ? "шар " + entry.Ball + " · " : entry.Ball == 0 ? "биток · " : "";
                Rect row = R(8f, Top + 6f + i * 28f, Mathf.Min(340f, width - 16f), 24f);
                skin.LeatherPanel(row);
                GUI.Label(new Rect(row.x + 6f * u, row.y + 2f * u, row.width - 10f * u, row.height - 2f * u),
                    game.UiPlayerName(entry.Shooter) + " · " + ball + entry.Detail, small);
            }
            string effect = game.UiEffect;
            if (!string.IsNullOrEmpty(effect))
            {
                GUI.Label(R(8f, Top + 126f, width - 16f, 40f), effect, big);
            }
        }

        private void DrawMarkers()
        {
            // Markers would show through the dialogs, so they are skipped while a modal screen is
            // up.
            if (IsModal) { return; }
            Marker(game.UiSelectionScreen(false), "ЗАКАЗ", new Color(1f, .85f, .2f), 36f);
            Marker(game.UiSelectionScreen(true), "ЛУЗА", new Color(1f, .85f, .2f), 44f);
            if (game.UiRotationHintVisible)
            {
                Marker(game.UiRotationBallScreen(game.UiRotationTarget), "ЦЕЛЬ", new Color(.42f, .86f, 1f), 40f);
                if (game.UiRotationNextTarget > 0)
                {
                    Marker(game.UiRotationBallScreen(game.UiRotationNextTarget), "ДАЛЕЕ", new Color(.6f, .6f, .9f), 34f);
                }
            }
            if (game.UiAimCueVisible)
            {
                // The 3D cue is hidden in the aim view, so the HUD shows the cue on the cue ball as a
                // ring that widens with the pull.
                float grow = game.UiCharging ? game.UiPower * 24f : 0f;
                Marker(game.UiCueBallScreen, "КИЙ " + Mathf.RoundToInt(game.UiPower * 100f) + "%", new Color(.96f, .78f, .42f), 44f + grow);
            }
        }

        private void Marker(Vector3 screen, string label, Color color, float size)
        {
            // Draws nothing when the point's z is at or below zero or when it lies outside the
            // play area, so markers never sit over the bars or dock.
            if (screen.z <= 0f || !PlayPixels.Contains(new Vector2(screen.x, screen.y))) { return; }
            // screen is bottom-left based, while GUI drawing is top-left based, so y is flipped
            // here.
            float x = screen.x, y = Screen.height - screen.y, s = size * u;
            GUI.color = color;
            GUI.DrawTexture(new Rect(x - s * .5f, y - s * .5f, s, s), ring);
            GUI.color = Color.white;
            GUI.Label(new Rect(x - 40f * u, y + s * .5f, 80f * u, 16f * u), label, smallCentered);
        }

        private void DockPanel() => skin.WoodPanel(R(0f, height - dock, width, dock));

        private void CameraRow(Rect row)
        {
            if (skin.Button(Cell(row, 0, 3), "КАМЕРА: " + game.UiCameraPresentationName, false, false)) { game.UiToggleView(); }
            // Zooming in and then out multiplies by 1.15 and 1 / 1.15, returning to the same zoom.
            if (skin.Button(Cell(row, 1, 3), "БЛИЖЕ", false, false)) { game.UiZoomCamera(1.15f); }
            if (skin.Button(Cell(row, 2, 3), "ДАЛЬШЕ", false, false)) { game.UiZoomCamera(1f / 1.15f); }
        }

        private void DrawPlacing()
        {
            DockPanel();
            skin.LeatherPanel(Row(0));
            GUI.Label(Row(0), "БИТОК С РУКИ", titleCentered);
            GUI.Label(Row(1), "Ведите по столу, чтобы поставить биток" + (game.UiRotationKitchen ? " в доме" : "") + ".", small);
            CameraRow(Row(2));
            GUI.Label(Line(0, 18f), game.UiCameraHint, small);
            GUI.Label(Line(2, 20f), game.UiPlacementValid ? "Место свободно" : "Здесь поставить нельзя", text);
            if (skin.Button(shoot, game.UiPlacementValid ? "ПОСТАВИТЬ" : "МЕСТО ЗАНЯТО", game.UiPlacementValid, false)) { game.UiPlace(); }
        }

        private void DrawAiming()
        {
            DockPanel();
            Rect call = Row(0);
            if (game.UiRotationMode)
            {
                if (skin.Button(Cell(call, 0, 2), "ПОДСКАЗКА", false, game.UiRotationHintVisible)) { game.UiRevealRotationTargets(); }
                int next = game.UiRotationNextTarget;
                GUI.Label(Cell(call, 1, 2), "Цель №" + game.UiRotationTarget + (game.UiRotationHintVisible
                    ? (next > 0 ? " · затем №" + next : " · последний шар") : ""), text);
            }
            else if (game.UiBreak)
            {
                GUI.Label(call, "Разбой: заказ не нужен", text);
            }
            else
            {
                if (skin.Button(Cell(call, 0, 2), "ШАР: " + (game.UiCalledBall >= 0 ? game.UiCalledBall.ToString() : "любой"), false, game.UiCalledBall >= 0)) { game.UiCycleBall(); }
                // The pocket index is shown one-based, and a negative index shows a dash.
                if (skin.Button(Cell(call, 1, 2), "ЛУЗА: " + (game.UiCalledPocket >= 0 ? (game.UiCalledPocket + 1).ToString() : "—"), false, game.UiCalledPocket >= 0)) { game.UiCyclePocket(); }
            }
            Rect fine = Row(1);
            // One tap turns the aim by a degree, a tenth of that with precision on.
            float step = game.UiAimSensitivityPercent / 100f;
            if (skin.Button(Cell(fine, 0, 3), "◀ ЛЕВЕЕ", false, false)) { game.UiAim(-step); }
            if (skin.Button(Cell(fine, 1, 3), "ТОЧНОСТЬ " + game.UiAimSensitivityPercent + "%", false, game.UiPrecisionAiming)) { game.UiTogglePrecision(); }
            if (skin.Button(Cell(fine, 2, 3), "ПРАВЕЕ ▶", false, false)) { game.UiAim(step); }
            CameraRow(Row(2));
            GUI.Label(Line(0, 18f), game.UiCameraHint, small);
            GUI.Label(Line(1, 18f), "Наклон кия " + Mathf.RoundToInt(game.UiElevation) + "°"
                + (game.UiCueBlocked ? " · кий упирается в шар" : ""), small);
            float shown = game.UiElevation;
            // The 0–55° range matches the limit CueClearance.Solve clamps to.
            float elevation = GUI.HorizontalSlider(slider, shown, 0f, 55f);
            // The game is only told when the slider actually moved, not on every GUI pass.
            if (elevation != shown) { game.UiSetElevation(elevation); }
            GUI.Label(Line(3, 18f), "Потяните шкалу силы и отпустите — удар", small);
            skin.PowerTrack(gauge, game.UiPower);
            GUI.Label(gauge, "СИЛА " + Mathf.RoundToInt(game.UiPower * 100f) + "%", centered);
            GUI.DrawTexture(pad, circle);
            float radius = pad.width * .5f, dot = 14f * u;
            GUI.color = new Color(.1f, .34f, .85f);
            // Mirrors the mapping in Track: spin (1, 1) puts the dot at the pad's upper right
            // edge.
            GUI.DrawTexture(new Rect(pad.center.x + game.UiSpin.x * radius - dot * .5f,
                pad.center.y - game.UiSpin.y * radius - dot * .5f, dot, dot), circle);
            GUI.color = Color.white;
            GUI.Label(new Rect(pad.x, pad.yMax, pad.width, 18f * u), "ВИНТ", centered);
            if (skin.Button(shoot, "УДАР", true, game.UiCharging)) { game.UiShoot(); }
        }

        private void DrawWaiting()
        {
            DockPanel();
            skin.LeatherPanel(Row(0));
            GUI.Label(Row(0), game.UiMoving ? "Шары катятся" : "Ход: " + game.UiPlayerName(game.UiPlayer),
                titleCentered);
            CameraRow(Row(2));
        }

        private Rect Dialog(float rowsCount)
        {
            // Height is 20 units plus 40 per row; five rows give 220.
            float w = Mathf.Min(420f, width - 24f), h = 20f + rowsCount * 40f;
            float playTop = Top, playHeight = height - Top - dock;
            // Centred in the space between the top bar and the dock, but never less than 6 units
            // below the bar. Example: landscape 1280 × 720 leaves 482 units, so a 220-unit dialog
            // starts at 112 + 131 = 243.
            Rect panel = R((width - w) * .5f, playTop + Mathf.Max(6f, (playHeight - h) * .5f), w, h);
            // Drawing the dock panel here covers the dock controls while a dialog is up.
            DockPanel();
            skin.LeatherPanel(panel);
            skin.TitleLine(new Rect(panel.x + 12f * u, panel.y + 6f * u, panel.width - 24f * u, 2f * u));
            return panel;
        }

        /// <summary>
        /// Rows start 14 units into the panel on the same 40-unit pitch, so the last of n rows ends
        /// 6 units above the panel's bottom.
        /// </summary>
        private Rect DialogRow(Rect panel, int index) =>
            new Rect(panel.x + 14f * u, panel.y + (14f + index * 40f) * u, panel.width - 28f * u, 34f * u);

        private void DrawOpening()
        {
            Rect panel = Dialog(5);
            // A local match shows both players' names unless the rotation opponent is the bot.
            bool versus = game.UiLocalMatch && !game.UiBotRotationOpponent;
            GUI.Label(DialogRow(panel, 0), versus ? game.UiPlayerName(0) + " — " + game.UiPlayerName(1)
                : game.UiPlayerName(0) + " против бота", titleCentered);
            GUI.Label(DialogRow(panel, 1), game.UiRotationMode ? "Ротация · шары 1–9"
                : game.UiLocalMatch ? "Классика · " + game.UiLocalBallCount + " шаров"
                : "Классика · до трёх выигранных партий", centered);
            GUI.Label(DialogRow(panel, 2), (game.UiRotationMode ? "Автоматическое разбитие: " : "Разбивает: ")
                + game.UiPlayerName(game.UiPlayer), centered);
            GUI.Label(DialogRow(panel, 3), "Партия записывается для плейтеста", smallCentered);
            if (skin.Button(DialogRow(panel, 4), "НАЧАТЬ", true, false)) { game.UiAcceptOpening(); }
        }

        private void DrawHandoff()
        {
            Rect panel = Dialog(4);
            GUI.Label(DialogRow(panel, 0), "Передайте устройство", titleCentered);
            GUI.Label(DialogRow(panel, 1), "Ход: " + game.UiPlayerName(game.UiPlayer), big);
            GUI.Label(DialogRow(panel, 2), game.UiStatus, centered);
            if (skin.Button(DialogRow(panel, 3), "Я ГОТОВ", true, false)) { game.UiAcceptLocalHandoff(); }
        }

        private void DrawResult()
        {
            bool local = game.UiLocalMatch;
            // Local matches need two extra rows for the shot, foul and duration lines.
            Rect panel = Dialog(local ? 7 : 5);
            GUI.Label(DialogRow(panel, 0), game.UiResult, big);
            GUI.Label(DialogRow(panel, 1), game.UiStatus, centered);
            GUI.Label(DialogRow(panel, 2), local ? "Счёт " + game.UiScore(0) + " : " + game.UiScore(1)
                : "Сеты " + game.UiSets(0) + " : " + game.UiSets(1), centered);
            if (!local)
            {
                if (skin.Button(DialogRow(panel, 3), "СЛЕДУЮЩАЯ ПАРТИЯ", true, false)) { game.UiNextRack(); }
                if (skin.Button(DialogRow(panel, 4), "НОВЫЙ МАТЧ", false, false)) { game.UiNewMatch(); }
                return;
            }
            GUI.Label(DialogRow(panel, 3), "Ударов " + game.UiLocalShotCount + " · фолы " + game.UiPlayerName(0) + " "
                + game.UiLocalFouls(0) + ", " + game.UiPlayerName(1) + " " + game.UiLocalFouls(1), centered);
            GUI.Label(DialogRow(panel, 4), "Время партии " + Clock(game.UiLocalDurationSeconds), centered);
            if (skin.Button(DialogRow(panel, 5), "РЕВАНШ", true, false)) { game.UiLocalRematch(); }
            Rect last = DialogRow(panel, 6);
            if (skin.Button(Cell(last, 0, 2), "НОВЫЙ МАТЧ", false, false)) { game.UiNewMatch(); }
            if (skin.Button(Cell(last, 1, 2), "ЗАВЕРШИТЬ", false, false)) { game.UiFinishLocalMatch(); }
        }

        private void DrawMenu()
        {
            Rect panel = R(8f, Top + 4f, width - 16f, height - Top - 12f);
            skin.LeatherPanel(panel);
            // Portrait stacks everything in one column; landscape puts the profiles on the right.
            float columnWidth = portrait ? width - 40f : (width - 52f) * .5f;
            float x = 20f, y = Top + 14f;
            Rect row = R(x, y, columnWidth, 34f);
            bool rotation = game.UiSelectedRotationMode;
            if (skin.Button(row, "ПРОДОЛЖИТЬ", true, false)) { game.UiPaused = false; }
            row.y += 40f * u;
            if (skin.Button(Cell(row, 0, 2), "КЛАССИКА", false, !rotation)) { game.UiSetRotationMode(false); }
            if (skin.Button(Cell(row, 1, 2), "РОТАЦИЯ", false, rotation)) { game.UiSetRotationMode(true); }
            row.y += 40f * u;
            if (skin.Button(Cell(row, 0, 2), "Бот: " + game.UiBotDifficultyName, false, false)) { game.UiCycleBotDifficulty(); }
            if (!rotation && skin.Button(Cell(row, 1, 2), "Шаров: " + game.UiLocalBallCount, false, false)) { game.UiCycleLocalBallCount(); }
            row.y += 40f * u;
            if (rotation)
            {
                RotationConfig config = game.UiRotationConfig;
                if (skin.Button(Cell(row, 0, 2), "Время игрока: " + config.PlayerSeconds / 60 + " мин", false, false)) { game.UiCycleRotationPlayerTime(); }
                if (skin.Button(Cell(row, 1, 2), config.ShotSeconds > 0 ? "На удар: " + config.ShotSeconds + " с" : "На удар: без лимита", false, false)) { game.UiCycleRotationShotTime(); }
                row.y += 40f * u;
                if (skin.Button(Cell(row, 0, 2), config.ScratchPenalty == RotationScratchPenalty.TenSeconds
                    ? "Фол битка: −10 с" : "Фол битка: без возврата", false, false)) { game.UiCycleRotationScratch(); }
                string starter = config.StarterPolicy == RotationStarterPolicy.First ? "первый"
                    : config.StarterPolicy == RotationStarterPolicy.Second ? "второй"
                    : config.StarterPolicy == RotationStarterPolicy.Random ? "жребий" : "по очереди";
                if (skin.Button(Cell(row, 1, 2), "Начинает: " + starter, false, false)) { game.UiCycleRotationStarter(); }
                row.y += 40f * u;
            }
            // leftY is already in pixels, taken after the mode rows, so landscape can return to
            // the left column below them.
            float leftY = row.y;
            if (!portrait) { row = R(32f + columnWidth, y, columnWidth, 34f); }
            // In portrait the start buttons follow the profiles in the same column; in landscape
            // the row returned from DrawProfiles is set aside and the buttons continue the left
            // column.
            row = DrawProfiles(row);
            if (!portrait) { row = new Rect(x * u, leftY, columnWidth * u, 34f * u); }
            if (skin.Button(Cell(row, 0, 2), "ИГРА С БОТОМ", true, false))
            {
                // The bot match starts with player 1's id even when no profile is chosen yet.
                game.UiStartBotMatch(firstId);
                game.UiPaused = false;
            }
            if (skin.Button(Cell(row, 1, 2), "ДВА ИГРОКА", true, false))
            {
                // Two players need both seats filled with different profiles; otherwise only the
                // notice changes.
                if (firstId != null && secondId != null && firstId != secondId)
                {
                    game.UiStartLocalMatch(firstId, secondId);
                    game.UiPaused = false;
                }
                else { notice = "Выберите двух разных игроков"; }
            }
            row.y += 40f * u;
            if (skin.Button(row, "ЭКСПОРТ ДАННЫХ", false, false))
            {
                string data = game.UiExportPlaytestData();
                if (string.IsNullOrEmpty(data)) { notice = "Данных плейтеста пока нет"; }
                else
                {
                    // The exported text goes to the system clipboard; an empty export only sets
                    // the notice.
                    GUIUtility.systemCopyBuffer = data;
                    notice = "Данные плейтеста скопированы в буфер обмена";
                }
            }
            row.y += 40f * u;
            if (notice.Length > 0) { GUI.Label(new Rect(row.x, row.y, row.width, 20f * u), notice, small); row.y += 24f * u; }
            if (game.UiLocalMatch)
            {
                if (skin.Button(Cell(row, 0, 2), "ЗАВЕРШИТЬ МАТЧ", false, false)) { game.UiFinishLocalMatch(); game.UiPaused = false; }
                if (skin.Button(Cell(row, 1, 2), "НАЧАТЬ ЗАНОВО", false, false)) { game.UiRestartLocalMatch(); game.UiPaused = false; }
            }
        }

        private Rect DrawProfiles(Rect row)
        {
            var all = game.UiProfiles.All;
            // Portrait has room for fewer rows; the rest are paged.
            int shown = portrait ? 4 : 6;
            string first = game.UiProfiles.Find(firstId)?.name ?? "—", second = game.UiProfiles.Find(secondId)?.name ?? "—";
            GUI.Label(new Rect(row.x, row.y, row.width, 20f * u), all.Count == 0 ? "Профилей пока нет — добавьте игрока"
                : "Игрок 1: " + first + " · игрок 2: " + second, small);
            row.y += 24f * u;
            // newName is never null after this, so the field always has a string to edit.
            newName = GUI.TextField(Cell(row, 0, 2), newName ?? "");
            if (skin.Button(Cell(row, 1, 2), "ДОБАВИТЬ ИГРОКА", false, false))
            {
                // Add trims the name and returns null for a blank one, which leaves the typed text
                // in place.
                var added = game.UiProfiles.Add(newName);
                if (added != null)
                {
                    newName = "";
                    // A new player fills the first free seat, so two fresh names are ready to play.
                    if (firstId == null) { firstId = added.id; }
                    else if (secondId == null) { secondId = added.id; }
                }
            }
            row.y += 40f * u;
            // Paging wraps: with 9 profiles in landscape the offset goes 0, 6, then 12, which
            // resets to 0 on the next pass. It also resets if profiles shrink below the offset.
            if (profileOffset >= all.Count) { profileOffset = 0; }
            for (int i = profileOffset; i < all.Count && i < profileOffset + shown; i++)
            {
                var profile = all[i];
                // Each profile gets a button per seat, so the same profile can be picked for both;
                // the two-player start refuses that case.
                if (skin.Button(Cell(row, 0, 2), profile.name + " · игрок 1", false, profile.id == firstId)) { firstId = profile.id; }
                if (skin.Button(Cell(row, 1, 2), profile.name + " · игрок 2", false, profile.id == secondId)) { secondId = profile.id; }
                row.y += 40f * u;
            }
            if (all.Count > shown)
            {
                if (skin.Button(row, "ЕЩЁ ПРОФИЛИ", false, false)) { profileOffset += shown; }
                row.y += 40f * u;
            }
            // Returns the row below the last profile control so the caller can keep stacking in
            // portrait.
            return row;
        }
    }
}
