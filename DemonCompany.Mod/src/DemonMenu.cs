/*
 * Draws a team command console with Unity's immediate-mode GUI, rebuilding it from a MenuState
 * snapshot on every OnGUI event. Draw saves the GUI globals, scales a fixed 1120×754 canvas to fit
 * the screen, and draws the sidebar and close button. It then draws the header and one page,
 * chosen by practice mode, the selected tab and the match phase, and finishes with the footer
 * before restoring the globals. The font, skin, textures and styles are created on the first Draw
 * and cached until Dispose. Clicks become text commands sent through the state, and a short busy
 * window plus a timed message limit repeat sends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DemonCompany.Shared;
using DemonCompany.Shared.Contracts;
using UnityEngine;

namespace DemonCompany.Mod;

/// <summary>
/// Holds two kinds of state that persist between IMGUI passes: Unity objects (font, skin, textures)
/// that Dispose destroys, and UI choices (page, tab, scroll positions, target, practice input). The
/// UI choices must live in fields because every event redraws the whole menu from scratch.
/// </summary>
internal sealed class DemonMenu : IDisposable
{
    /// <summary>
    /// Canvas units before scaling, since Draw applies one matrix to everything. Content starts at
    /// Left and spans ContentWidth, so 240 + 848 leaves 32 units before the right edge at 1120.
    /// </summary>
    private const float Width = 1120, Height = 754, Side = 208, Left = 240, ContentWidth = 848;
    /// <summary>
    /// ControlOverlay builds a (2·7+1) = 15-pixel square texture from this radius, and
    /// ControlBorder uses the same radius as a nine-slice border so corners keep their shape when
    /// stretched.
    /// </summary>
    private const int ControlRadius = 7;
    private static readonly Color Ink = Rgb(12, 16, 17), Rail = Rgb(18, 23, 24), Card = Rgb(25, 32, 33), Edge = Rgb(43, 53, 53), White = Rgb(237, 241, 231), Muted = Rgb(148, 164, 158), Green = Rgb(167, 244, 187), Orange = Rgb(255, 153, 120);
    /// <summary>
    /// _page is the sidebar tab (0 arsenal, 1 crew, 2 journal; practice mode shows only index 0).
    /// _category is the shop filter: 0 summons, 1 support, 2 everything.
    /// </summary>
    private Font? _font; private GUISkin? _skin; private Texture2D? _scrollTrack, _scrollThumb, _scrollThumbHover, _controlHover, _controlActive; private GUIStyle? _buttonStyle, _practiceInput, _priceText; private int _page; private int _category;
    /// <summary>
    /// _target is the player id that support purchases are aimed at, rechecked by TargetPicker on
    /// every draw. The practice value is kept as raw text so partial typing survives between
    /// frames.
    /// </summary>
    private ulong? _target; private string _message = ""; private string _practiceItemValue = "100"; private Vector2 _shopScroll, _historyScroll, _crewScroll, _moonScroll;
    /// <summary>
    /// Both deadlines are compared with Time.unscaledTime, so game pause or time scaling does not
    /// stretch them.
    /// </summary>
    private float _busyUntil, _messageUntil;
    /// <summary>
    /// Assigned at the top of every Draw, so helpers that read it are only valid while Draw is
    /// running.
    /// </summary>
    private MenuState _state = null!;
    private TeamView? View => _state.View;
    /// <summary>
    /// Counts Repaint events only, so the layout and input passes of the same frame do not inflate
    /// the count.
    /// </summary>
    internal int DrawnFrames { get; private set; }
    /// <summary>
    /// Sets the tab and filter directly with no range check. Any page other than 1 or 2 falls
    /// through to the phase-driven pages in Draw.
    /// </summary>
    internal void PreviewPage(int page, int category = 0) { _page = page; _category = category; _shopScroll = Vector2.zero; }

    /// <summary>
    /// Must be called from OnGUI. A single frame calls it several times (layout, input, repaint),
    /// and button clicks are only reported during those passes.
    /// </summary>
    internal void Draw(MenuState state)
    {
        _state = state;
        EnsureStyles();
        // The matrix, color, enabled flag, depth and skin are global IMGUI state, so they are
        // restored in finally to keep other GUI code from inheriting the scaled canvas or custom
        // skin after an exception.
        var previousMatrix = GUI.matrix;
        var previousColor = GUI.color;
        var previousEnabled = GUI.enabled;
        var previousDepth = GUI.depth;
        var previousSkin = GUI.skin;
        GUI.skin = _skin;
        // A lower depth draws this menu above other OnGUI scripts with higher depths.
        GUI.depth = -100;
        try
        {
            GUI.color = Color.white;
            GUI.enabled = true;
            // Drawn before the matrix changes, so this dim layer covers the real screen in raw
            // pixels.
            Fill(new(0, 0, Screen.width, Screen.height), new(.015f, .025f, .025f, .82f), 0);
            // Keeps a 16-pixel margin on each side. At 1920×1080, min(1888/1120, 1048/754) =
            // min(1.686, 1.390) = 1.390, so the canvas becomes about 1557×1048 with offsets 181.6
            // and 16. The .25 floor stops tiny windows from collapsing the menu.
            var scale = Math.Max(.25f, Math.Min((Screen.width - 32) / Width, (Screen.height - 32) / Height));
            GUI.matrix = Matrix4x4.TRS(new((Screen.width - Width * scale) / 2, (Screen.height - Height * scale) / 2, 0), Quaternion.identity, new(scale, scale, 1));
            // A frame one unit larger on every side, painted under the panel, shows as a thin
            // outline.
            Fill(new(-1, -1, Width + 2, Height + 2), Edge, 18);
            Fill(new(0, 0, Width, Height), Ink, 17);
            // The rail's radius rounds all four of its corners. The square 14-unit strip at x 194
            // covers the right-hand rounding so the rail meets the 1-unit divider at x 208 with a
            // straight edge.
            Fill(new(0, 0, Side, Height), Rail, 17); Fill(new(194, 0, 14, Height), Rail, 0); Fill(new(Side, 0, 1, Height), Edge, 0);
            Sidebar();
            if (Button(new(Width - 64, 24, 36, 36), "×", Card, White, true, 22)) state.Close();
            // Sidebar and Footer still run without a view, so they reach View only through
            // null-conditional access.
            if (state.View == null) EmptyState();
            else
            {
                Header();
                // Practice mode overrides tabs, and tabs 1 and 2 override the phase. Otherwise,
                // Finished with results shows the verdict, Selection shows moons, and any other
                // phase shows the arsenal. Header picks its heading in the same order.
                if (state.Practice) Practice();
                else if (_page == 1) Crew(); else if (_page == 2) Journal();
                else if (View!.Phase == MatchPhase.Finished && View.Results != null) Results();
                else if (View.Phase == MatchPhase.Selection) Moons();
                else Arsenal();
            }
            Footer();
            // Counted inside try so a throwing page skips the increment but still restores the
            // globals.
            if (Event.current.type == EventType.Repaint) DrawnFrames++;
        }
        finally
        {
            GUI.matrix = previousMatrix;
            GUI.color = previousColor;
            GUI.enabled = previousEnabled;
            GUI.depth = previousDepth;
            GUI.skin = previousSkin;
        }
    }

    /// <summary>
    /// _font is the sentinel for the whole group. Dispose clears it, so the next Draw rebuilds the
    /// font, skin, textures and button style.
    /// </summary>
    private void EnsureStyles()
    {
        if (_font != null) return;
        // Asks the OS for the listed font names, and Unity uses the first one installed.
        _font = Font.CreateDynamicFontFromOSFont(new[] { "Segoe UI", "Arial" }, 18);
        // Edits a copy, so the scrollbar changes below never alter the skin that other GUI code is
        // using.
        _skin = UnityEngine.Object.Instantiate(GUI.skin);
        _skin.font = _font;
        _scrollTrack = Pixel(Rail);
        _scrollThumb = Pixel(Edge);
        _scrollThumbHover = Pixel(Color.Lerp(Edge, Muted, .45f));
        // Makes a 6-unit scrollbar with no margins. The zero-height arrow buttons further down
        // remove the arrows entirely.
        _skin.verticalScrollbar.fixedWidth = 6;
        _skin.verticalScrollbar.margin = new RectOffset();
        _skin.verticalScrollbar.padding = new RectOffset();
        _skin.verticalScrollbar.normal.background = _scrollTrack;
        _skin.verticalScrollbarThumb.normal.background = _scrollThumb;
        _skin.verticalScrollbarThumb.hover.background = _scrollThumbHover;
        _skin.verticalScrollbarThumb.active.background = _scrollThumbHover;
        _skin.verticalScrollbarThumb.border = new RectOffset();
        _skin.verticalScrollbarThumb.padding = new RectOffset();
        _skin.verticalScrollbarUpButton.fixedHeight = _skin.verticalScrollbarDownButton.fixedHeight = 0;
        // The hover and pressed overlays differ only in the alpha of their fill and outline, so
        // pressing reads as stronger than hovering.
        _controlHover = ControlOverlay(.16f, .56f);
        _controlActive = ControlOverlay(.28f, .78f);
        // No normal or focused background is set because Button paints its own rounded fill first.
        // The style then adds only the hover and active overlays, stretched through the nine-slice
        // border.
        _buttonStyle = new GUIStyle(GUI.skin.button) { font = _font, fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, border = ControlBorder(), padding = new(), margin = new(), normal = { background = null }, focused = { background = null } };
    }

    /// <summary>
    /// Returns one cached style per distinct combination of size, color, weight, anchor and wrap,
    /// so per-frame label calls allocate nothing after the first use. The cache lives until Dispose
    /// clears it.
    /// </summary>
    private GUIStyle Style(int size, Color color, bool bold, TextAnchor anchor, bool wrap)
    {
        var key = (size, color, bold, anchor, wrap);
        if (_styles.TryGetValue(key, out var existing)) return existing;
        // Zero padding and clipping make the rect the exact text box, which the fixed layout
        // coordinates throughout the class depend on.
        var style = new GUIStyle(GUI.skin.label) { font = _font, fontSize = size, fontStyle = bold ? FontStyle.Bold : FontStyle.Normal, alignment = anchor, wordWrap = wrap, clipping = TextClipping.Clip, padding = new(), margin = new() };
        // The font's ascent makes glyphs ink high inside their paint
        // rectangle; shifting rendering only keeps every label on its button's
        // optical center without changing its layout footprint.
        if (anchor is TextAnchor.MiddleLeft or TextAnchor.MiddleCenter or TextAnchor.MiddleRight) style.contentOffset = OpticalCenter(size);
        style.normal.textColor = color;
        _styles.Add(key, style);
        return style;
    }
    private void Text(Rect rect, string text, int size = 16, Color? color = null, bool bold = false, TextAnchor anchor = TextAnchor.UpperLeft, bool wrap = false) => GUI.Label(rect, text, Style(size, color ?? White, bold, anchor, wrap));
    private void RowText(Rect row, string text, int size = 16, Color? color = null, bool bold = false, TextAnchor anchor = TextAnchor.MiddleLeft) => Text(row, text, size, color, bold, anchor);
    private void Price(Rect row, int amount)
    {
        // Derived once from the cached 25-point bold label with rich text enabled, so the size and
        // color tags in the price string are interpreted rather than printed.
        if (_priceText == null) _priceText = new(Style(25, White, true, TextAnchor.MiddleLeft, false)) { richText = true };
        // N0 groups digits using the current culture and drops decimals. For example, 1250 prints
        // as 1,250 under an English culture, followed by a small muted currency tag.
        GUI.Label(row, amount.ToString("N0") + " <size=10><color=#94A49E>CR</color></size>", _priceText);
    }
    private static Color Rgb(int r, int g, int b) => new(r / 255f, g / 255f, b / 255f, 1);
    /// <summary>
    /// Blends from the background toward the color: 0 gives Ink, 1 gives the full color. Fills use
    /// .09 to .17 to get faint accent washes.
    /// </summary>
    private static Color Tint(Color color, float amount) => Color.Lerp(Ink, color, amount);
    /// <summary>
    /// Moves text up by a fifth of its size. A 15-point button label moves up 3 units.
    /// </summary>
    private static Vector2 OpticalCenter(int size) => new(0, -size * .2f);
    /// <summary>
    /// A 1×1 texture that the skin stretches as a flat scrollbar background.
    /// </summary>
    private static Texture2D Pixel(Color color) { var result = new Texture2D(1, 1); result.SetPixel(0, 0, color); result.Apply(); return result; }
    private static RectOffset ControlBorder() => new(ControlRadius, ControlRadius, ControlRadius, ControlRadius);
    /// <summary>
    /// Builds a white, antialiased rounded square with a brighter rim, tinted later through
    /// GUI.backgroundColor. At the center pixel (7,7), distance is 7, so alpha equals fill. At the
    /// edge pixel (0,7), dx = 6.5 and distance = .5, giving the outline alpha at full coverage. At
    /// the corner (0,0), distance is about −2.19, so coverage clamps to 0 and the pixel is
    /// transparent.
    /// </summary>
    private static Texture2D ControlOverlay(float fill, float outline)
    {
        const int size = ControlRadius * 2 + 1;
        var result = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        var pixels = new Color[size * size];
        for (var y = 0; y < size; y++) for (var x = 0; x < size; x++)
        {
            var dx = Mathf.Max(0, Mathf.Abs(x - ControlRadius) - .5f);
            var dy = Mathf.Max(0, Mathf.Abs(y - ControlRadius) - .5f);
            var distance = ControlRadius - Mathf.Sqrt(dx * dx + dy * dy);
            var alpha = Mathf.Lerp(outline, fill, Mathf.Clamp01(distance - .5f)) * Mathf.Clamp01(distance + .5f);
            pixels[y * size + x] = new(1, 1, 1, alpha);
        }
        result.SetPixels(pixels);
        // Builds no mipmaps and makes the texture non-readable, which releases its CPU-side pixel
        // copy after upload.
        result.Apply(false, true);
        return result;
    }
    /// <summary>
    /// Uses the DrawTexture overload with a tint and a corner radius. A radius of 0 gives a sharp
    /// rectangle.
    /// </summary>
    private static void Fill(Rect rect, Color color, float radius = 10) => GUI.DrawTexture(rect, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, color, 0, radius);
    private static void Line(float x, float y, float width) => Fill(new(x, y, width, 1), Edge, 0);
    /// <summary>
    /// A button is active only when both the surrounding GUI.enabled and the argument are true.
    /// Inactive buttons get a fill pulled 45% toward Ink, muted text and no overlays. The single
    /// shared style is rewritten field by field on each call, so no setting from a previous button
    /// carries over.
    /// </summary>
    private bool Button(Rect rect, string text, Color background, Color foreground, bool enabled, int size = 15)
    {
        var previousEnabled = GUI.enabled;
        var previousBackground = GUI.backgroundColor;
        var active = previousEnabled && enabled;
        Fill(rect, active ? background : Tint(background, .45f), 7);
        GUI.enabled = active;
        // Tints the white hover and pressed overlay textures with the button's accent color.
        GUI.backgroundColor = foreground;
        _buttonStyle!.fontSize = size;
        _buttonStyle.contentOffset = OpticalCenter(size);
        _buttonStyle.normal.textColor = _buttonStyle.focused.textColor = active ? foreground : Muted;
        _buttonStyle.hover.textColor = _buttonStyle.active.textColor = active ? Color.Lerp(foreground, White, .3f) : Muted;
        _buttonStyle.hover.background = active ? _controlHover : null;
        _buttonStyle.active.background = active ? _controlActive : null;
        var clicked = GUI.Button(rect, text, _buttonStyle);
        GUI.backgroundColor = previousBackground;
        GUI.enabled = previousEnabled;
        return clicked;
    }
    private void Badge(Rect rect, string text, Color color) { Fill(rect, Tint(color, .12f), 5); Text(rect, text, 11, color, true, TextAnchor.MiddleCenter); }
    /// <summary>
    /// A command may be sent only by the demon, while connected, with no fault, and after the busy
    /// window has passed.
    /// </summary>
    private bool CanAct => _state.IsDemon && _state.Connected && !_state.Faulted && Time.unscaledTime >= _busyUntil;
    /// <summary>
    /// Drops the command silently when CanAct is false. A send at t = 10 blocks further sends until
    /// 10.7 and shows its message until 15.
    /// </summary>
    private void Send(string command, string message) { if (!CanAct) return; _state.Send(command); _busyUntil = Time.unscaledTime + .7f; _message = message; _messageUntil = Time.unscaledTime + 5; }

    private void Sidebar()
    {
        Fill(new(24, 36, 30, 30), Green, 7);
        RowText(new(24, 36, 30, 30), "D", 23, Ink, true, TextAnchor.MiddleCenter);
        RowText(new(66, 26, 124, 30), "DEMON", 24, White, true); RowText(new(67, 56, 124, 20), "COMPANY", 13, Muted, true);
        Text(new(24, 99, 160, 20), "POSTE DE COMMANDE", 10, Muted, true);
        Line(24, 132, 160);
        // Rows are laid out 54 units apart, starting at y 157, so three tabs sit at 157, 211 and
        // 265.
        var labels = _state.Practice ? new[] { "Test solo" } : new[] { "Arsenal", "Équipage", "Journal" };
        for (var i = 0; i < labels.Length; i++)
        {
            var row = new Rect(16, 157 + i * 54, 176, 46);
            if (_page == i) { Fill(row, Tint(Green, .09f), 7); Fill(new(16, row.y + 12, 3, 22), Green, 2); }
            RowText(new(29, row.y, 30, row.height), (i + 1).ToString("00"), 11, _page == i ? Green : Muted, true);
            if (Button(new(60, row.y, 123, 46), labels[i], _page == i ? Tint(Green, .09f) : Rail, _page == i ? Green : Muted, true)) _page = i;
        }
        // Shows a dash when there is no view.
        var team = _state.View?.Team ?? "—";
        Fill(new(16, 449, 176, 114), Card, 9);
        Text(new(30, 463, 140, 18), "VOTRE ÉQUIPE", 10, Muted, true);
        RowText(new(29, 487, 46, 56), team, 38, Green, true);
        RowText(new(83, 487, 100, 28), _state.IsDemon ? "DÉMON" : "CREWMATE", 12, White, true);
        // Practice counts one member; otherwise the count is the player count, or zero without a
        // view.
        var count = _state.Practice ? 1 : _state.View?.Players.Count ?? 0;
        RowText(new(83, 515, 100, 28), count + (count == 1 ? " membre" : " membres"), 12, Muted);
        var status = new Rect(27, 582, 158, 24);
        Fill(new(status.x, status.center.y - 3.5f, 7, 7), _state.Connected ? Green : Orange, 4);
        RowText(new(43, status.y, 142, status.height), _state.Practice ? "Local · hors ligne" : _state.Connected ? "Liaison établie" : "Liaison en attente", 12, Muted);
        Text(new(24, 615, 164, 38), _state.Practice ? "Réceptacle et cloison" : Phase(), 14, White, true, TextAnchor.UpperLeft, true);
        // Warns only in the lobby when fewer than two players are present, matching the ready rule
        // below.
        if (View is { Phase: MatchPhase.Lobby } && count < 2) Text(new(24, 640, 164, 18), "Attendez votre Crewmate", 10, Orange);
        // An empty label means no primary button, as in Selection, Finished, practice or with no
        // view.
        var primaryLabel = ""; var primaryCommand = ""; var primaryEnabled = false;
        if (View != null && !_state.Practice)
        {
            if (View.Phase == MatchPhase.Lobby)
            {
                // The team can only validate once at least two players are present.
                primaryLabel = "Valider mon équipe"; primaryCommand = "dvd ready"; primaryEnabled = View.Players.Count >= 2;
            }
            else if (View.Phase == MatchPhase.Loading)
            {
                primaryLabel = View.CanLaunch ? "Lancer la manche" : "Préparation en cours";
                primaryCommand = "dvd launch"; primaryEnabled = View.CanLaunch;
            }
            else if (View.Phase == MatchPhase.Playing)
            {
                primaryLabel = View.FinishedOwnRound ? "Manche terminée" : "Faire décoller le vaisseau";
                primaryCommand = "dvd leave"; primaryEnabled = !View.FinishedOwnRound;
            }
        }
        // Also gated by CanAct so the button greys out during the busy window. Send rechecks it
        // anyway.
        if (primaryLabel.Length > 0 && Button(new(16, 661, 176, 42), primaryLabel, Tint(Green, .13f), Green, primaryEnabled && CanAct, 12)) Send(primaryCommand, "Demande envoyée.");
        Text(new(24, 721, 160, 17), "F6  ·  Fermer la console", 11, Muted);
    }
    /// <summary>
    /// A fault overrides every phase. A null view makes the switch subject null, which only the
    /// discard arm matches.
    /// </summary>
    private string Phase() => _state.Faulted ? "Match interrompu" : View?.Phase switch { MatchPhase.Lobby => "Rassemblement", MatchPhase.Selection => "Sélection de lune", MatchPhase.Loading => "Préparation du départ", MatchPhase.Playing => View!.FinishedOwnRound ? "Manche terminée" : "Manche en cours", MatchPhase.Finished => "Match terminé", _ => "Connexion en cours" };

    /// <summary>
    /// Reads View without a check, so Draw calls it only when a view exists.
    /// </summary>
    private void Header()
    {
        var heading = _state.Practice ? "Votre terrain de test" : _page == 1 ? "Votre équipage" : _page == 2 ? "Le journal des opérations" : View!.Phase == MatchPhase.Finished ? "Le verdict" : View.Phase == MatchPhase.Selection ? "Choisissez votre terrain" : "L’arsenal du démon";
        Text(new(Left, 28, 700, 42), heading, 31, White, true);
        Text(new(Left, 77, 760, 24), _state.Practice ? "Un joueur, deux rôles, sans coordinateur." : _page == 1 ? "Un même objectif. Chacun son rôle." : _page == 2 ? "Vos dépenses, sans les résultats des attaques adverses." : View!.Phase == MatchPhase.Finished ? "Trois manches. Le score complet est révélé." : View.Phase == MatchPhase.Selection ? "Bannissez, choisissez, puis préparez votre descente." : "Transformez vos offrandes en avantage.", 15, Muted);
        Fill(new(Left, 119, ContentWidth, 78), Card, 10);
        RowText(new(260, 130, 190, 18), "CRÉDITS DISPONIBLES", 10, Muted, true);
        RowText(new(259, 149, 190, 40), View!.Credits.ToString("N0"), 30, Green, true);
        Fill(new(486, 137, 1, 42), Edge, 0);
        // Once the results list contains the viewer's team, the label switches to the final score.
        // Before that, the server's visible score is shown.
        var result = View.Results?.FirstOrDefault(result => result.Team == View.Team);
        RowText(new(508, 130, 210, 18), result == null ? "SCORE PROVISOIRE" : "SCORE FINAL", 10, Muted, true);
        RowText(new(507, 149, 210, 40), (result?.Score ?? View.VisibleScore).ToString("N0"), 30, White, true);
        Fill(new(776, 137, 1, 42), Edge, 0);
        RowText(new(798, 130, 250, 18), _state.Practice ? "MODE" : "MANCHE", 10, Muted, true);
        // Pads the round to two digits, so round 2 reads "02 / 03".
        RowText(new(798, 149, 250, 40), _state.Practice ? "TEST SOLO" : View.Round.ToString("00") + " / 03", _state.Practice ? 24 : 30, White, true);
        if (!_state.Practice)
            for (var round = 1; round <= 3; round++) Fill(new(916 + (round - 1) * 46, 166.5f, 35, 5), round <= View.Round ? Green : Edge, 3);
    }

    private void EmptyState()
    {
        Text(new(Left, 180, ContentWidth, 54), "Votre poste vous attend.", 35, White, true);
        Text(new(Left, 253, 620, 74), "Créez ou rejoignez votre lobby pour accéder à la console de votre équipe.", 21, Muted, false, TextAnchor.UpperLeft, true);
        Badge(new(Left, 359, 240, 34), "EN ATTENTE DE CONNEXION", Orange);
    }

    private void Arsenal()
    {
        string[] categories = { "Invocations", "Soutien", "Tout le catalogue" };
        for (var i = 0; i < categories.Length; i++)
            if (Button(new(Left + i * 164, 215, 152, 36), categories[i], _category == i ? Tint(Green, .15f) : Card, _category == i ? Green : Muted, true, 13)) { _category = i; _shopScroll = Vector2.zero; }
        // Category 0 keeps Supplies products (summons), 1 keeps everything else, and 2 keeps all.
        var shop = View!.Shop.Where(product => _category == 2 || (_category == 0 ? product.Kind == ProductKind.Supplies : product.Kind != ProductKind.Supplies)).ToList();
        var top = 270f;
        // Every category except summons needs an ally, so the picker is drawn and the grid moves
        // down 50 units.
        if (_category != 0) { TargetPicker(top); top += 50; }
        // Two columns, rounded up: 5 products give 3 rows.
        var rows = (shop.Count + 1) / 2;
        var viewport = new Rect(Left, top, ContentWidth, 682 - top);
        // The content height is at least the viewport height minus one, so no scrollbar appears
        // when the cards fit. Three rows need 3·186 − 16 = 542 units against a viewport of 412 or
        // 362.
        _shopScroll = GUI.BeginScrollView(viewport, _shopScroll, new(0, 0, 828, Math.Max(viewport.height - 1, rows * 186 - 16)));
        // Card i sits in column i % 2 and row i / 2. Card 3 lands at (422, 186).
        for (var i = 0; i < shop.Count; i++) Product(new(i % 2 * 422, i / 2 * 186, 406, 170), shop[i]);
        if (shop.Count == 0) Text(new(20, 30, 700, 60), "Le catalogue apparaîtra lorsque la liaison sera établie.", 18, Muted);
        // With one or two summons only the first row exists, ending at 170, so this notice at y
        // 204 fills the empty space beneath it.
        if (_category == 0 && shop.Count is > 0 and <= 2)
        {
            Fill(new(0, 204, 828, 116), Tint(Orange, .035f), 9);
            Text(new(20, 220, 785, 30), "Aucun retour sur vos invocations", 21, White, true);
            Text(new(20, 261, 785, 45), "Vos achats sont confirmés. Les dégâts, les morts et l’effet de surprise restent secrets jusqu’au bilan final.", 15, Muted, false, TextAnchor.UpperLeft, true);
        }
        GUI.EndScrollView();
        Text(new(Left, 688, ContentWidth, 17), _state.IsDemon ? "Dépenser des crédits ne réduit jamais votre score." : "Seul votre démon peut acheter. Déposez vos trouvailles au réceptacle de la cloison.", 11, Muted);
    }

    /// <summary>
    /// These buttons call the state directly rather than Send. They skip the demon, connection and
    /// busy checks and set no footer message, which keeps the offline test usable from either side.
    /// </summary>
    private void Practice()
    {
        Fill(new(Left, 215, ContentWidth, 420), Card, 12);
        Badge(new(264, 237, 204, 28), "TEST SOLO · HORS LIGNE", Green);
        Text(new(264, 286, 780, 40), "Le vaisseau est votre terrain de test.", 26, White, true);
        Text(new(264, 342, 780, 74), "Créez du butin côté Crewmate, ramassez-le, puis déposez-le sur le réceptacle. L’offrande remplit le solde du démon et celui du terminal du vaisseau.", 18, Muted, false, TextAnchor.UpperLeft, true);
        if (Button(new(264, 440, 370, 52), _state.IsDemon ? "Passer côté Crewmate · F7" : "Passer côté démon · F7", Tint(Green, .15f), Green, true)) _state.Send("dvd test switch");
        // Valid only for an integer from 1 to 10 000, so empty text, "0" or letters disable the
        // create button.
        var validItemValue = int.TryParse(_practiceItemValue, out var parsed) && parsed is >= 1 and <= 10_000;
        // Loot can only be created while playing the crewmate side.
        if (Button(new(654, 440, 410, 52), "Créer du butin", Tint(Green, .15f), Green, !_state.IsDemon && validItemValue)) _state.Send("dvd test item " + _practiceItemValue);
        RowText(new(264, 507, 170, 36), "VALEUR DU BUTIN", 12, Muted, true);
        var field = new Rect(438, 507, 120, 36);
        Fill(field, Ink, 7);
        // Created once from the cached 18-point label, with the hover and focus overlays marking
        // the field.
        _practiceInput ??= new(Style(18, White, false, TextAnchor.MiddleLeft, false)) { border = ControlBorder(), padding = new(12, 10, 0, 0), hover = { background = _controlHover }, focused = { background = _controlActive } };
        _practiceInput.hover.textColor = _practiceInput.focused.textColor = White;
        var previousBackground = GUI.backgroundColor;
        GUI.backgroundColor = Green;
        // Caps input at five characters, so "10000" fits. "99999" can be typed but fails the range
        // check above.
        _practiceItemValue = GUI.TextField(field, _practiceItemValue, 5, _practiceInput);
        GUI.backgroundColor = previousBackground;
        RowText(new(578, 507, 480, 36), "1 à 10 000 · F8 crée toujours un objet de 100", 13, Muted);
        Text(new(264, 555, 780, 32), "Posez votre objet avant de changer de côté. Relancez le test pour remettre le solde à zéro.", 14, Muted, false, TextAnchor.UpperLeft, true);
        Text(new(264, 592, 780, 24), "Le matériel se commande au terminal du vaisseau.", 13, Orange);
    }

    /// <summary>
    /// Candidates are every player except the demon. A target that is missing or no longer present
    /// is replaced by the first candidate, or null when no one qualifies.
    /// </summary>
    private void TargetPicker(float y)
    {
        var candidates = View!.Players.Where(player => player.Id != View.Demon).ToList();
        if (_target == null || candidates.All(player => player.Id != _target)) _target = candidates.FirstOrDefault()?.Id;
        RowText(new(Left, y, 132, 42), "ALLIÉ À SOUTENIR", 10, Muted, true);
        if (candidates.Count == 0) RowText(new(386, y, 650, 42), "En attente de votre Crewmate", 15, Muted);
        for (var i = 0; i < candidates.Count; i++)
        {
            var player = candidates[i]; var selected = _target == player.Id;
            // Buttons sit 225 units apart, with names truncated to 23 characters.
            if (Button(new(384 + i * 225, y, 213, 42), Short(player.Name, 23), selected ? Tint(Green, .14f) : Card, selected ? Green : Muted, true, 14)) _target = player.Id;
        }
    }
    private void Product(Rect card, ProductDefinition product)
    {
        // Supplies products are the summons sent against the other team. Teleporter retention is
        // the one-off team upgrade. Everything else is a support item aimed at an ally.
        var summon = product.Kind == ProductKind.Supplies;
        var permanent = product.Kind == ProductKind.TeleporterRetention;
        var accent = summon ? Orange : Green;
        Fill(card, Card, 10); Fill(new(card.x, card.y + 18, 3, 32), accent, 2);
        // Summon titles are narrower to leave room for the inside/outside badge.
        var titleRow = new Rect(card.x + 19, card.y + 12, summon ? 263 : 368, 34);
        RowText(titleRow, ProductName(product), 21, White, true);
        if (summon) Badge(new(card.x + 294, titleRow.center.y - 11.5f, 94, 23), product.Outside ? "EXTÉRIEUR" : "INTÉRIEUR", accent);
        Text(new(card.x + 19, card.y + 51, 365, 43), Description(product), 15, Muted, false, TextAnchor.UpperLeft, true);
        // Counts this product's purchases in the current round only, which is what the per-round
        // limit and its label use.
        var bought = View!.Purchases.Count(p => p.Round == View.Round && p.ProductId == product.Id);
        RowText(new(card.x + 19, card.y + 98, 365, 18), permanent ? "Toute l’équipe · Achat unique par match" : $"{product.CooldownSeconds}s de recharge   ·   {bought}/{product.LimitPerRound} cette manche", 11, Muted);
        var footer = new Rect(card.x + 19, card.y + 126, 369, 32);
        Price(new(footer.x, footer.y, 132, footer.height), product.Price);
        var blocked = BlockReason(product, bought);
        // A blocked button shows its reason as the label. Only support products append the chosen
        // ally, producing "dvd buy <id> <target>".
        if (Button(new(card.x + 157, footer.y, 231, footer.height), blocked ?? (summon ? "Invoquer" : permanent ? "Améliorer" : "Acheter pour l’allié"), Tint(accent, .17f), accent, blocked == null, 14)) Send("dvd buy " + product.Id + (summon || permanent ? "" : " " + _target), "Demande d’achat envoyée : " + ProductName(product));
    }
    /// <summary>
    /// Checks run in order and the first match wins. A crewmate sees "reserved for the demon"
    /// before any credit or cooldown message. An owned teleporter upgrade is reported even to
    /// crewmates.
    /// </summary>
    private string? BlockReason(ProductDefinition product, int bought)
    {
        if (product.Kind == ProductKind.TeleporterRetention && View!.TeleporterRetention) return "Amélioration acquise";
        if (!_state.IsDemon) return "Réservé au démon";
        if (_state.Faulted) return "Match interrompu";
        if (!_state.Connected) return "Connexion en attente";
        if (View!.Phase != MatchPhase.Playing) return "Disponible en manche";
        if (View.FinishedOwnRound) return "Manche terminée";
        if (Time.unscaledTime < _busyUntil) return "Demande envoyée…";
        if (bought >= product.LimitPerRound) return "Limite atteinte";
        // The cooldown runs from the latest purchase of this product in any round. With a 30 s
        // cooldown bought 12.3 s ago, 17.7 s remain, shown as 18s.
        var last = View.Purchases.Where(p => p.ProductId == product.Id).OrderByDescending(p => p.At).FirstOrDefault();
        var unavailable = last == null ? 0 : (last.At.AddSeconds(product.CooldownSeconds) - DateTimeOffset.UtcNow).TotalSeconds;
        if (unavailable > 0) return "Recharge · " + Math.Ceiling(unavailable) + "s";
        // Reports the shortfall. A price of 300 with 120 credits shows 180 missing.
        if (View.Credits < product.Price) return (product.Price - View.Credits) + " CR manquants";
        if (product.Kind is not (ProductKind.Supplies or ProductKind.TeleporterRetention) && _target == null) return "Choisir un allié";
        // Revive requires the ally to be known dead. A result of false or null (unknown) both
        // block it.
        if (product.Kind == ProductKind.Revive && _state.IsDead(_target!.Value) != true) return "Allié vivant ou indisponible";
        return null;
    }
    /// <summary>
    /// Known ids get fixed display names. Any other id falls back to the name from the product
    /// definition.
    /// </summary>
    private static string ProductName(ProductDefinition product) => product.Id switch { "crawler" => "Thumper", "dog" => "Eyeless Dog", "stamina" => "Endurance", "boost" => "Montée d’adrénaline", "revive" => "Seconde chance", MatchOptions.TeleporterUpgradeId => "Téléporteur amélioré", _ => product.Name };
    /// <summary>
    /// Magnitude is read as a multiplier, so 1.25 is described as +25 %.
    /// </summary>
    private static string Description(ProductDefinition product) => product.Kind switch
    {
        ProductKind.Supplies => product.Outside ? "Une invocation envoyée à l’extérieur, dans la partie adverse." : "Une invocation envoyée dans l’installation adverse.",
        ProductKind.PermanentStamina => $"+{Math.Round((product.Magnitude - 1) * 100)} % d’endurance. Amélioration conservée entre les manches.",
        ProductKind.TemporaryStamina => $"+{Math.Round((product.Magnitude - 1) * 100)} % d’endurance pendant {product.DurationSeconds} secondes.",
        ProductKind.Revive => "Réanime un allié mort et le ramène au vaisseau.",
        ProductKind.TeleporterRetention => "Conserve les objets transportés lors du retour au vaisseau.",
        _ => product.Name
    };

    private void Crew()
    {
        Text(new(Left, 218, ContentWidth, 25), "Votre équipe uniquement. Les activités adverses restent confidentielles.", 14, Muted);
        var rows = (View!.Players.Count + 1) / 2;
        // Cards are 184 units apart in two columns. The content is at least 410 tall, one unit
        // less than the 411 viewport, so short lists show no scrollbar.
        _crewScroll = GUI.BeginScrollView(new(Left, 260, ContentWidth, 411), _crewScroll, new(0, 0, 828, Math.Max(410, rows * 184)));
        for (var index = 0; index < View.Players.Count; index++)
        {
            var player = View.Players[index]; var demon = player.Id == View.Demon;
            var x = (index % 2) * 422f; var y = index / 2 * 184f;
            Fill(new(x, y, 406, 168), Card, 10);
            var identityRow = new Rect(x + 18, y + 18, 370, 60);
            var avatar = new Rect(identityRow.x, identityRow.center.y - 21, 42, 42);
            Fill(avatar, Tint(demon ? Orange : Green, .16f), 10);
            RowText(avatar, demon ? "D" : "C", 23, demon ? Orange : Green, true, TextAnchor.MiddleCenter);
            RowText(new(x + 75, identityRow.y, 310, 36), Short(player.Name, 25), 22, White, true);
            RowText(new(x + 76, identityRow.y + 36, 310, 24), demon ? "DÉMON · POSTE DE COMMANDE" : "CREWMATE · EXPLORATION", 10, Muted, true);
            // IsDead has three states: true shows knocked out, false shows alive, and null shows
            // pending.
            var dead = _state.IsDead(player.Id);
            Badge(new(x + 18, y + 94, 125, 25), dead == true ? "HORS COMBAT" : dead == false ? "EN VIE" : "EN ATTENTE", dead == true ? Orange : Green);
            var upgrades = View.Upgrades.Where(upgrade => upgrade.Target == player.Id).ToList();
            // Any upgrade other than permanent stamina is labelled as active adrenaline.
            Text(new(x + 18, y + 136, 370, 19), upgrades.Count == 0 ? "Aucune amélioration active" : string.Join("  ·  ", upgrades.Select(upgrade => upgrade.Kind == ProductKind.PermanentStamina ? "Endurance permanente" : "Adrénaline active")), 12, Muted);
        }
        GUI.EndScrollView();
    }

    private void Journal()
    {
        Text(new(Left, 220, ContentWidth, 26), View!.Purchases.Count + (View.Purchases.Count == 1 ? " achat enregistré. " : " achats enregistrés. ") + "Dépenser des crédits ne réduit jamais votre score.", 14, Muted);
        // Newest purchases come first, with each row 78 units tall.
        var history = View.Purchases.OrderByDescending(p => p.At).ToList();
        _historyScroll = GUI.BeginScrollView(new(Left, 264, ContentWidth, 407), _historyScroll, new(0, 0, 828, Math.Max(406, history.Count * 78)));
        if (history.Count == 0) Text(new(24, 75, 760, 90), "Votre premier achat apparaîtra ici.\nLes résultats des invocations restent secrets.", 22, Muted, false, TextAnchor.UpperLeft, true);
        for (var i = 0; i < history.Count; i++)
        {
            // A purchase whose product is no longer in the shop falls back to its raw id, and its
            // detail line falls back to the ally branch.
            var purchase = history[i]; var product = View.Shop.FirstOrDefault(p => p.Id == purchase.ProductId);
            var y = i * 78f;
            Fill(new(0, y, 828, 66), Card, 8);
            // The round number is prefixed with M, so round 2 shows "M2".
            RowText(new(16, y, 50, 66), "M" + purchase.Round, 14, Green, true);
            RowText(new(76, y + 8, 450, 28), product == null ? purchase.ProductId : ProductName(product), 18, White, true);
            var detail = product?.Kind switch
            {
                ProductKind.Supplies => "Invocation adverse · résultat confidentiel",
                ProductKind.TeleporterRetention => "Téléporteur du vaisseau · Toute l’équipe",
                _ => View.Players.FirstOrDefault(p => p.Id == purchase.Target)?.Name ?? "Allié"
            };
            RowText(new(76, y + 36, 500, 24), detail, 12, Muted);
            RowText(new(638, y, 168, 66), "− " + purchase.Price + " CR", 19, White, true, TextAnchor.MiddleRight);
        }
        GUI.EndScrollView();
    }

    private void Moons()
    {
        // It is this team's turn when the selecting team matches its own. Any action other than
        // "ban" is treated as a pick.
        var mine = View!.SelectionTeam == View.Team; var ban = View.SelectionAction == "ban";
        Badge(new(Left, 218, 272, 30), mine ? ban ? "À VOUS DE BANNIR UNE LUNE" : "À VOUS DE CHOISIR UNE LUNE" : "SÉLECTION DE L’AUTRE ÉQUIPE", mine ? Green : Orange);
        // Three columns, rounded up: 7 moons give 3 rows.
        var rows = (View.AvailableMoons.Count + 2) / 3;
        _moonScroll = GUI.BeginScrollView(new(Left, 267, ContentWidth, 415), _moonScroll, new(0, 0, 828, Math.Max(414, rows * 122)));
        for (var i = 0; i < View.AvailableMoons.Count; i++)
        {
            var moon = View.AvailableMoons[i];
            var rect = new Rect((i % 3) * 280, (i / 3) * 122, 268, 106);
            Fill(rect, Card, 9);
            Text(new(rect.x + 16, rect.y + 16, 237, 28), _state.MoonName(moon), 19, White, true);
            // Buttons are enabled only on this team's turn and while CanAct allows sending.
            if (Button(new(rect.x + 16, rect.y + 61, 237, 29), mine ? ban ? "Bannir" : "Choisir" : "En attente…", Tint(ban ? Orange : Green, .14f), ban ? Orange : Green, mine && CanAct, 12)) Send("dvd moon " + moon, "Sélection envoyée.");
        }
        GUI.EndScrollView();
    }

    private void Results()
    {
        // The first entry is treated as the winner. A tie is declared only when the first two
        // scores match, and only the first two teams get cards.
        var results = View!.Results!; var tie = results.Count > 1 && results[0].Score == results[1].Score;
        Text(new(Left, 217, ContentWidth, 30), tie ? "Égalité. Le duel reste entier." : "Victoire de l’équipe " + results[0].Team + ".", 23, Green, true);
        for (var i = 0; i < Math.Min(2, results.Count); i++)
        {
            var result = results[i]; var x = Left + i * 430;
            Fill(new(x, 267, 418, 290), Card, 12);
            Badge(new(x + 20, 288, 142, 26), "ÉQUIPE " + result.Team, i == 0 ? Green : Muted);
            Text(new(x + 20, 337, 360, 72), result.Score.ToString("N0"), 58, i == 0 ? Green : White, true);
            Text(new(x + 23, 413, 360, 22), "POINTS AU TOTAL", 11, Muted, true);
            Line(x + 20, 458, 378);
            // Offerings, kills and deaths are summed over every round of that team's results.
            Text(new(x + 20, 479, 378, 52), $"Offrandes  {result.Rounds.Sum(r => r.Offerings):N0}\nKills  {result.Rounds.Sum(r => r.Kills)}     ·     Morts  {result.Rounds.Sum(r => r.Deaths)}", 16, Muted, false, TextAnchor.UpperLeft, true);
        }
        Text(new(Left, 590, ContentWidth, 55), "Les bonus d’invocation sont désormais inclus dans le score.\nLe journal conserve les achats de votre équipe.", 16, Muted, false, TextAnchor.UpperLeft, true);
    }

    /// <summary>
    /// Message priority, from lowest to highest: the local send message within its 5 s window,
    /// otherwise the state notice. A blank notice or "Commande acceptee." is replaced by a role or
    /// phase hint. A lost connection overrides those, and preview mode overrides everything.
    /// </summary>
    private void Footer()
    {
        Line(Left, 705, ContentWidth);
        var message = Time.unscaledTime < _messageUntil ? _message : _state.Notice;
        if (string.IsNullOrWhiteSpace(message) || message == "Commande acceptee.") message = View?.Phase == MatchPhase.Lobby ? "Rassemblez votre équipe, puis validez sa participation." : _state.IsDemon ? "Votre terminal natif reste disponible à tout moment." : "Rapportez vos offrandes au poste de votre démon.";
        if (!_state.Connected) message = string.IsNullOrWhiteSpace(_state.Notice) ? "En attente de la liaison avec votre poste de commande…" : _state.Notice!;
        if (_state.Preview) message = "APERÇU DE L’INTERFACE · Données de démonstration";
        // Newlines are flattened and the text is cut to 112 characters so it stays on one row. A
        // fault turns it orange.
        Text(new(Left, 720, 768, 21), Short(message!.Replace('\n', ' '), 112), 12, _state.Faulted ? Orange : Muted);
        Text(new(1042, 720, 45, 20), "F6", 11, Muted, true, TextAnchor.MiddleRight);
    }
    /// <summary>
    /// Keeps length − 1 UTF-16 characters and adds an ellipsis, so Short("abcdef", 4) gives "abc…".
    /// </summary>
    private static string Short(string value, int length) => value.Length <= length ? value : value[..(length - 1)] + "…";
    /// <summary>
    /// Destroys the Unity objects this menu created and empties the style cache. Clearing _font
    /// makes a later Draw rebuild everything through EnsureStyles.
    /// </summary>
    public void Dispose() { if (_font != null) UnityEngine.Object.Destroy(_font); if (_skin != null) UnityEngine.Object.Destroy(_skin); if (_scrollTrack != null) UnityEngine.Object.Destroy(_scrollTrack); if (_scrollThumb != null) UnityEngine.Object.Destroy(_scrollThumb); if (_scrollThumbHover != null) UnityEngine.Object.Destroy(_scrollThumbHover); if (_controlHover != null) UnityEngine.Object.Destroy(_controlHover); if (_controlActive != null) UnityEngine.Object.Destroy(_controlActive); _font = null; _skin = null; _practiceInput = _priceText = _buttonStyle = null; _styles.Clear(); }
    /// <summary>
    /// Initialised with the instance, so it exists before the first Draw calls Style.
    /// </summary>
    private readonly Dictionary<(int size, Color color, bool bold, TextAnchor anchor, bool wrap), GUIStyle> _styles = new();
}
