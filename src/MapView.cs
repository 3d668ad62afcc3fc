/*
 * Turns the Minimap's own rendered pixels, height map, explored bits and optional forest mask into
 * one downsampled texture per respawn attempt, then draws a pannable, zoomable window of it with
 * markers for the beds, the death spot and the start stones. Prepare builds the texture and must
 * run before Draw. Draw runs on every IMGUI event, reads ListHover and publishes MarkerHover.
 * Invalidate clears the built flag and view state so the next Prepare rebuilds and the next Draw
 * refits. The texture spans _world metres, with world 0 at texture coordinate 0.5.
 */
using System;
using System.Collections;
using UnityEngine;

namespace ChooseYourBed;

// ------------------------------------------------------------------------------------------------------------------
//  The respawn map.  It draws the game's own explored map (the pixels the Minimap has already rendered) and puts
//  your saved beds on it as clickable markers.  Ground nobody has explored stays a dark, unrendered sea.
// ------------------------------------------------------------------------------------------------------------------

public static class MapView
{
    /// <summary>
    /// Set from Build's result in Prepare, and cleared by Invalidate, or by Draw when the texture
    /// has been destroyed, so callers can fall back to the list.
    /// </summary>
    public static bool Ready;                 // the map drew at least once this respawn

    /// <summary>
    /// Destroyed and replaced on every rebuild, so only one map texture is alive at a time.
    /// </summary>
    static Texture2D _tex;                    // the picture, at most 2048x2048
    static float _cx, _cz;                    // world position at the middle of the panel
    /// <summary>
    /// Zero after Fit finds nothing to frame; Draw then clamps it up to the whole-world zoom.
    /// </summary>
    static float _ppm;                        // screen pixels per world metre
    /// <summary>
    /// While false, the next Draw calls Fit once, framing the beds and the death spot before the
    /// player has panned or zoomed.
    /// </summary>
    static bool _viewInit;
    static bool _dragging;
    // Start-stones marker, looked up when the map is built.
    static Vector3 _stones;
    static bool _haveStones;

    static Texture2D _bg, _line;
    static Texture2D _cGold, _cGreen, _cWhite, _cRed, _cGrey, _ring;

    /// <summary>
    /// _tex is left alive here; clearing _built is enough to make the next Prepare call Build,
    /// which destroys the old texture itself. Clearing _dragging stops a drag from the last attempt
    /// carrying over.
    /// </summary>
    public static void Invalidate() { _built = false; Ready = false; _viewInit = false; _dragging = false; }

    public const int ClickedStones = -2;   // Draw() return value: the Thor-stones marker, not a bed
    /// <summary>
    /// Draw only reads ListHover, apart from Prepare's reset; MarkerHover is written by Draw on
    /// repaint events.
    /// </summary>
    public static int ListHover = -1, MarkerHover = -1;   // exactly one is non-negative while the pointer is over a bed; -1/-1 = nothing hovered

    public static Texture2D Background
    {
        get { EnsureSprites(); return _bg; }
    }
    /// <summary>
    /// Lazily creates the 1x1 fills and the 64x64 dot and ring sprites, and recreates them all if
    /// any guarded one has been lost.
    /// </summary>
    static void EnsureSprites()
    {
        // _ring returns to null on a destroy-without-reload, so it guards the draw call and not just "has Draw run".
        if (_bg != null && _cGold != null && _ring != null) return;
        Color edge = new Color(0.10f, 0.07f, 0.04f);
        _bg = Solid(new Color(0.05f, 0.045f, 0.040f, 1f));
        _line = Solid(Color.white);
        _cGold = Circle(new Color(1.00f, 0.80f, 0.35f), edge, hollow: false);
        _cGreen = Circle(new Color(0.55f, 0.90f, 0.45f), edge, hollow: false);
        _cWhite = Circle(Color.white, edge, hollow: false);
        _cRed = Circle(new Color(0.85f, 0.20f, 0.15f), edge, hollow: false);
        _cGrey = Circle(new Color(0.75f, 0.75f, 0.78f), edge, hollow: false);
        _ring = Circle(Color.white, Color.white, hollow: true);
    }
    /// <summary>
    /// A single pixel, stretched by DrawTexture to any size; _line is white so GUI.color can tint
    /// it for bands and frames.
    /// </summary>
    static Texture2D Solid(Color c) { var t = new Texture2D(1, 1, TextureFormat.RGBA32, false); t.SetPixel(0, 0, c); t.Apply(); return t; }
    static Texture2D Circle(Color fill, Color edge, bool hollow)
    {
        const int W = 64; var t = new Texture2D(W, W, TextureFormat.RGBA32, false);
        var px = new Color[W * W];
        // The centre lies between pixels at 31.5 and the outer radius is 31. The fill-to-edge
        // boundary sits at 24 for a dot and 26 for a ring, so a dot has a 7-pixel dark rim and a
        // ring a 5-pixel band.
        float c = (W - 1) / 2f, r = W / 2f - 1f, inner = hollow ? r - 5f : r - 7f;
        for (int y = 0; y < W; y++) for (int x = 0; x < W; x++)
        {
            float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
            // Each term ramps over one pixel for anti-aliasing: a pixel at distance 31 gets alpha
            // 0.5, and a dot pixel at distance 20 has rim 0 (pure fill) while one at 28 has rim 1
            // (pure edge).
            float a = Mathf.Clamp01(r - d + 0.5f), rim = Mathf.Clamp01(d - inner + 0.5f);
            Color col = hollow ? edge : Color.Lerp(fill, edge, rim);
            col.a = hollow ? a * rim : a;
            px[y * W + x] = col;
        }
        t.SetPixels(px); t.Apply();
        return t;
    }

    /// <summary>Builds the picture once per menu opening.</summary>
    public static void Prepare()
    {
        // On the already-built path the view, hovers and stones are left alone, so pan and zoom
        // survive repeated calls within the same attempt.
        if (_built && _tex != null) { Ready = true; return; }
        Ready = Build();
        _built = Ready;
        _viewInit = false;
        ListHover = MarkerHover = -1;
        _haveStones = false;
        // Failure to find the stones only hides their marker; it never fails the map.
        try { if (ZoneSystem.instance != null && Game.instance != null) _haveStones = ZoneSystem.instance.GetLocationIcon(Game.instance.m_StartLocation, out _stones); }
        catch { _haveStones = false; }
    }
    static bool _built;

    /// <summary>
    /// Rounds and clamps to a byte: 300.4 gives 255 and -2 gives 0, so the tilt multiplier can
    /// never wrap a colour channel.
    /// </summary>
    static byte ClampByte(float v) { return (byte)Mathf.Clamp(Mathf.RoundToInt(v), 0, 255); }

    static bool Build()
    {
        try
        {
            Minimap m = Minimap.instance;
            // Any false return leaves Ready false, and the caller shows the list instead.
            if (m == null || !MapAccess.Init()) return false;
            int size = m.m_textureSize;
            Texture2D px = m.m_mapTexture, hm = MapAccess.Height(m);
            BitArray explored = MapAccess.Explored(m), others = MapAccess.ExploredOthers(m);
            if (size <= 0 || px == null || hm == null || explored == null) return false;
            // Every array below is indexed with z * size + x over the full texture size, so
            // mismatched sizes are refused rather than read out of range.
            if (px.width != size || hm.width != size || explored.Length < size * size) return false;
            // A too-short explored-by-others array is ignored rather than failing the whole map.
            if (others != null && others.Length < size * size) others = null;

            Color32[] pix = px.GetPixels32();
            Color32[] forest = null;
            try
            {
                Texture2D ft = MapAccess.Forest(m);
                // The forest mask is optional: a missing or mismatched texture, or an exception,
                // only removes the forest darkening.
                if (ft != null && ft.width == size) forest = ft.GetPixels32();
            }
            catch { forest = null; }

            // At most 2048 display pixels a side.
            int step = Mathf.Max(1, Mathf.CeilToInt(size / 2048f));
            // Examples: size 4096 gives step 2 and disp 2048; size 3000 gives step 2 and disp
            // 1500; size 2048 gives step 1 with no downsampling.
            int disp = size / step;
            var outPix = new Color32[disp * disp];

            // The 30 fallback is used only when ZoneSystem is absent.
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

            // Works in bands of 64 display rows, so only the height rows those rows need are read.
            // With step 2, the band at yd = 0 reads source rows 0 to 127.
            for (int yd = 0; yd < disp; yd += 64)
            {
                int rows = Mathf.Min(64, disp - yd);
                int y0 = yd * step;
                int band = Mathf.Min(rows * step, size - y0);
                // h holds only this band, so it is indexed by the band-local row wy, while i below
                // uses the absolute row z.
                Color[] h = hm.GetPixels(0, y0, size, band);        // one bottom-left-origin rectangle, not 64 loops

                for (int y = 0; y < rows; y++)
                {
                    int wy = y * step;
                    // Guards the last, shorter band so wy never indexes past the rows read into h.
                    if (wy >= band) break;
                    int z = y0 + wy, row = (yd + y) * disp;
                    for (int x = 0; x < disp; x++)
                    {
                        // i indexes the full-size source arrays, while row + x indexes the
                        // downsampled output.
                        int wx = x * step, i = z * size + wx;

                        if (explored[i] || (others != null && others[i]))
                        {
                            // The red channel of the height texture is compared directly with the
                            // water level in metres.
                            float e = h[wy * size + wx].r;
                            // Land: shade by the height difference to the neighbouring sample, darker under forest.
                            float tilt = 1f + Mathf.Clamp((e - h[(wy + step < band ? wy + step : wy) * size + (wx >= step ? wx - step : wx)].r) * 0.03f, -0.3f, 0.3f);
                            // Forest scales the tilt further, so forested land ranges from 0.56 to
                            // 1.04.
                            if (forest != null && forest[i].r > 100) tilt *= 0.80f;
                            if (e < water)
                            {
                                // Seabed: near-shore blue down to deep.
                                float d = Mathf.Clamp01((water - e) / 25f);
                                outPix[row + x] = new Color32(ClampByte(Mathf.Lerp(62, 24, d)), ClampByte(Mathf.Lerp(102, 46, d)), ClampByte(Mathf.Lerp(134, 78, d)), 255);
                                continue;
                            }
                            Color32 c = pix[i];
                            // The game's pixel colour is scaled by tilt, and ClampByte clamps each channel
                            // into 0 to 255.
                            outPix[row + x] = new Color32(ClampByte(c.r * tilt), ClampByte(c.g * tilt), ClampByte(c.b * tilt), 255);

                            continue;
                        }

                        // Unexplored: a dark, slightly uneven sea.  Salt by position so it is a seabed, not a
                        // stipple.
                        int salt = 30 + ((x * 7 ^ (yd + y) * 13) & 7);
                        // The masked term is 0 to 7, so salt runs from 30 to 37 and the channels
                        // stay within 24 to 37, with a faint brown cast.
                        outPix[row + x] = new Color32(ClampByte(salt), ClampByte(salt - 3), ClampByte(salt - 6), 255);
                    }
                }
            }

            // The previous texture is destroyed before the new one is created, so rebuilds do not
            // pile up textures.
            if (_tex != null) UnityEngine.Object.Destroy(_tex);
            _tex = new Texture2D(disp, disp, TextureFormat.RGBA32, false);
            _tex.wrapMode = TextureWrapMode.Clamp;      // a bed marker must never hop to the far edge of the world
            _tex.filterMode = FilterMode.Bilinear;
            // Apply(false, true) skips mipmaps and releases the CPU-side copy, so the picture
            // cannot be read back afterwards.
            _tex.SetPixels32(outPix); _tex.Apply(false, true);

            // The world width in metres the texture covers, centred on the origin; for example,
            // size 1000 at 10 metres per pixel gives 10000.
            _world = size * m.m_pixelSize;
            // Draw divides by _world, so a degenerate width counts as a failed build.
            return _world > 1f;
        }
        catch (Exception e) { ChooseYourBedPlugin.Log.LogWarning("Could not build the respawn map, using the list instead: " + e.Message); return false; }
    }

    /// <summary>
    /// Starts at 1 rather than 0 so divisions by it are defined before any build.
    /// </summary>
    static float _world = 1f;

    /// <summary>
    /// Frames the bounding box of all beds plus the death spot. Beds spanning 2000 m by 1000 m in
    /// an 800x600 rect give w = 3200 and h = 1850, and so a zoom of min(0.25, 0.324) = 0.25 px/m.
    /// </summary>
    static void Fit(Rect r, Vector3 death, bool haveDeath)
    {
        float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
        int n = 0;
        foreach (var b in BedStore.Beds)
        {
            minX = Mathf.Min(minX, b.Pos.x); maxX = Mathf.Max(maxX, b.Pos.x);
            minZ = Mathf.Min(minZ, b.Pos.z); maxZ = Mathf.Max(maxZ, b.Pos.z);
            n++;
        }
        if (haveDeath)
        {
            minX = Mathf.Min(minX, death.x); maxX = Mathf.Max(maxX, death.x);
            minZ = Mathf.Min(minZ, death.z); maxZ = Mathf.Max(maxZ, death.z);
            n++;
        }
        // A zero zoom is raised to the whole-world minimum by Draw's clamp, centred on the origin.
        if (n == 0) { _cx = 0; _cz = 0; _ppm = 0; return; }       // nothing to fit: show the whole ocean instead

        _cx = (minX + maxX) / 2f;
        _cz = (minZ + maxZ) / 2f;
        // Pad both axes and cap the zoom at 0.6 px/m.
        float w = (maxX - minX) * 1.35f + 500f, h = (maxZ - minZ) * 1.35f + 500f;
        // One bed alone gives a 500 m box, and 800/500 = 1.6 is capped to 0.6.
        _ppm = Mathf.Min(Mathf.Min(r.width / w, r.height / h), 0.6f);
    }

    // Every label gets a dark shadow so it stays readable on any ground.
    static void ShadowLabel(Rect r, string text, GUIStyle st, Color col)
    {
        // Saves contentColor so the caller's colour is restored after the three passes.
        Color c = GUI.contentColor;
        GUI.contentColor = Color.black;
        GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), text, st);
        GUI.Label(new Rect(r.x - 1f, r.y + 1f, r.width, r.height), text, st);
        GUI.contentColor = col;
        GUI.Label(r, text, st);
        GUI.contentColor = c;
    }
    /// <summary>
    /// Coordinates are relative to r's own origin, which is group-local inside Draw. World z grows
    /// upwards while screen y grows downwards, hence the minus sign.
    /// </summary>
    static Vector2 ToScreen(Rect r, Vector3 world)
    {
        return new Vector2(r.width / 2f + (world.x - _cx) * _ppm, r.height / 2f - (world.z - _cz) * _ppm);
    }

    /// <summary>Draws the map in mapRect and returns the bed clicked this frame, ClickedStones for the start
    /// stones, or -1.</summary>
    public static int Draw(Rect mapRect, float sc, Vector3 death, bool haveDeath, Vector3 current,
                           GUIStyle nameStyle, GUIStyle numStyle)
    {
        // Called every frame so lost sprites are rebuilt before use.
        EnsureSprites();
        if (_tex == null) { Ready = false; return -1; }
        if (!_viewInit) { Fit(mapRect, death, haveDeath); _viewInit = true; }

        // Clamp the zoom to something the window and the map can both show - scrolling must never lose the beds.
        float minPpm = Mathf.Min(mapRect.width, mapRect.height) / _world;      // the whole world just fits in the shorter axis
        // With an 800x600 rect and a 10000 m world, minPpm is 0.06 px/m; 2 px/m is the maximum
        // zoom.
        _ppm = Mathf.Clamp(_ppm, minPpm, 2f);
        float halfWorld = _world * 0.5f;
        // The centre may reach the world edge. Texture coordinates beyond [0,1] then show the
        // border pixels repeated, because of the Clamp wrap mode set in Build.
        _cx = Mathf.Clamp(_cx, -halfWorld, halfWorld);
        _cz = Mathf.Clamp(_cz, -halfWorld, halfWorld);

        // The visible world window, centred on (_cx,_cz), in [0,1] texture coordinates.
        float Rx = mapRect.width / (_ppm * _world), Ry = mapRect.height / (_ppm * _world);
        var tc = new Rect((_cx - mapRect.width / (2f * _ppm)) / _world + 0.5f,
                          (_cz - mapRect.height / (2f * _ppm)) / _world + 0.5f, Rx, Ry);
        GUI.DrawTextureWithTexCoords(mapRect, _tex, tc, false);

        int clicked = -1;
        Event e = Event.current;
        // Inside the group all rects and e.mousePosition are relative to mapRect's corner, which
        // is why inner starts at 0,0.
        GUI.BeginGroup(mapRect);
        var inner = new Rect(0, 0, mapRect.width, mapRect.height);
        Vector2 p = e.mousePosition;
        // Hovers and clicks count only while the pointer is inside the map.
        bool over = inner.Contains(p);

        if (haveDeath)
        {
            var pos = ToScreen(inner, death);
            float s = 20f * sc;
            GUI.DrawTexture(new Rect(pos.x - s / 2, pos.y - s / 2, s, s), _cRed);
            // Name below the dot.
            ShadowLabel(new Rect(pos.x - 100 * sc, pos.y + s / 2, 200 * sc, 22 * sc), "You died here", nameStyle,
                        new Color(1.0f, 0.55f, 0.50f));
        }

        // Thor's stones: a marker not a bed, so there is no row to click - its hit is its own clicked value.
        if (_haveStones)
        {
            var pos = ToScreen(inner, _stones);
            float s = 26f * sc;
            var hit = new Rect(pos.x - s / 2, pos.y - s / 2, s, s);
            bool stonesHover = over && hit.Contains(p);
            GUI.DrawTexture(hit, stonesHover ? _cWhite : _cGrey);
            // The stones get a fixed 0 label and report the reserved ClickedStones value, which
            // can never collide with a bed index.
            if (GUI.Button(hit, "0", numStyle)) clicked = ClickedStones;
            ShadowLabel(new Rect(pos.x - 100 * sc, pos.y + s / 2, 200 * sc, 22 * sc), "Start stones", nameStyle,
                        new Color(0.85f, 0.85f, 0.88f));
        }

        int hover = -1;
        // The topmost hovered bed is found before any marker is drawn, so a covered bed under it
        // is not drawn hot as well. Off-screen beds (see below) can never become the hover.
        for (int i = 0; i < BedStore.Beds.Count; i++)
        {
            var q = ToScreen(inner, BedStore.Beds[i].Pos);
            if (q.x < -40 || q.y < -40 || q.x > inner.width + 40 || q.y > inner.height + 40) continue;
            if (over && new Rect(q.x - 14f * sc, q.y - 14f * sc, 28f * sc, 28f * sc).Contains(p)) hover = i;
        }
        for (int i = 0; i < BedStore.Beds.Count; i++)
        {
            var b = BedStore.Beds[i];
            var pos = ToScreen(inner, b.Pos);
            // Off-screen beds are skipped with a 40 px margin, so a marker straddling the edge
            // still draws.
            if (pos.x < -40 || pos.y < -40 || pos.x > inner.width + 40 || pos.y > inner.height + 40) continue;

            float s = 28f * sc;
            bool hot = hover == i || ListHover == i;    // a list hover is the SAME hover - one ring, not two

            // A hot marker grows from 28 to 34 scaled pixels inside a 46-pixel ring.
            if (hot) { float H = 46f * sc; GUI.DrawTexture(new Rect(pos.x - H / 2, pos.y - H / 2, H, H), _ring); s = 34f * sc; }
            var drawn = new Rect(pos.x - s / 2, pos.y - s / 2, s, s);
            // A zero current position means there is no current spawn; a bed within 0.75 m of it
            // is drawn green.
            bool here = current != Vector3.zero && Vector3.Distance(current, b.Pos) < 0.75f;
            GUI.DrawTexture(drawn, hot ? _cWhite : here ? _cGreen : _cGold);
            // Labelled by list number; beds past the ninth get no number.
            if (GUI.Button(drawn, i < 9 ? (i + 1).ToString() : "", numStyle)) clicked = i;

            // Name below the dot, outlined.
            ShadowLabel(new Rect(pos.x - 150 * sc, pos.y + s / 2, 300 * sc, 22 * sc), b.Name, nameStyle,
                        hot ? Color.white : new Color(1.0f, 0.90f, 0.60f));
        }
        // Overlapping buttons could report an earlier, covered bed. Any bed click is replaced by
        // the topmost hovered bed, while a stones click (negative) is left alone.
        if (clicked >= 0 && hover >= 0) clicked = hover;          // a click always resolves to the marker it landed on
        // Written only on repaint, so input and layout events with a different pointer state
        // cannot make the list's highlight flicker.
        if (e.type == EventType.Repaint) MarkerHover = hover;     // remembered once per repaint
        // The marker hover beats the list hover. The bounds check covers a stale ListHover after
        // the bed list shrinks.
        int overlayBed = hover >= 0 ? hover : ListHover;
        if (overlayBed >= 0 && overlayBed < BedStore.Beds.Count)              // one overlay, marker and list row alike - never both
        {
            var b = BedStore.Beds[overlayBed];
            string t = b.Name + "   —   " + BedStore.PrettyBiome(b.Pos)
                       + (haveDeath ? "   —   " + BedMenu.FormatDist(Vector3.Distance(death, b.Pos)) + " from where you died" : "")
                       + "   —   click to respawn here";
            // A copy is made so the shared nameStyle keeps its own alignment.
            var st = new GUIStyle(nameStyle) { alignment = TextAnchor.MiddleLeft };
            Color gc = GUI.color;
            GUI.color = new Color(0, 0, 0, 0.60f);
            // The white _line pixel is tinted to 60 percent black by GUI.color for a translucent
            // strip along the bottom.
            GUI.DrawTexture(new Rect(0, inner.height - 28 * sc, inner.width, 28 * sc), _line);   // dimmed band, not a box
            GUI.color = gc;
            ShadowLabel(new Rect(10 * sc, inner.height - 26 * sc, inner.width - 20 * sc, 24 * sc), t, st, Color.white);
        }

        // Zoom / pan.  The wheel keeps the world point under the pointer still.
        if (e.type == EventType.ScrollWheel && over)
        {
            // Finds the world point under the pointer at the old zoom, then re-centres at the new
            // zoom so that point stays put. Pointer 100 px right of centre at 0.5 px/m is 200 m
            // east; at 0.625 the centre becomes that point minus 160 m, and 160 × 0.625 is again
            // 100 px.
            float wx = _cx + (p.x - inner.width * 0.5f) / _ppm, wz = _cz - (p.y - inner.height * 0.5f) / _ppm;
            // Wheel up zooms in by 1.25, anything else zooms out by 0.8, within the same limits as
            // above.
            _ppm = Mathf.Clamp(_ppm * (e.delta.y < 0 ? 1.25f : 0.80f), minPpm, 2f);
            _cx = wx - (p.x - inner.width * 0.5f) / _ppm;
            _cz = wz + (p.y - inner.height * 0.5f) / _ppm;
            e.Use();
        }
        else if (e.type == EventType.MouseDown && e.button == 0 && over) { _dragging = true; e.Use(); }
        else if (e.type == EventType.MouseDrag && _dragging)
        {
            // The view moves opposite to the pointer, so the ground follows it.
            _cx -= e.delta.x / _ppm;
            _cz += e.delta.y / _ppm;                              // screen Y grows downwards, world Z grows upwards
            e.Use();
        }
        else if (e.rawType == EventType.MouseUp) _dragging = false;

        GUI.EndGroup();

        // Thin amber frame around the map.
        Color c = GUI.color;
        GUI.color = new Color(1f, 0.85f, 0.45f, 0.8f);
        // At least one pixel thick at any scale. The four bars sit just outside mapRect and are
        // drawn after EndGroup so they are not clipped.
        float thick = Mathf.Max(1f, 2f * sc);
        GUI.DrawTexture(new Rect(mapRect.x - thick, mapRect.y - thick, mapRect.width + 2 * thick, thick), _line);
        GUI.DrawTexture(new Rect(mapRect.x - thick, mapRect.yMax, mapRect.width + 2 * thick, thick), _line);
        GUI.DrawTexture(new Rect(mapRect.x - thick, mapRect.y, thick, mapRect.height), _line);
        GUI.DrawTexture(new Rect(mapRect.xMax, mapRect.y, thick, mapRect.height), _line);
        GUI.color = c;

        return clicked;
    }
}
