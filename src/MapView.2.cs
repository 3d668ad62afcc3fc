using System;
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace ChooseYourBed
{
// A picture of the world with your beds on it: a snapshot of the game's own
// minimap texture, built once when the menu opens.
public static class MapView
{
	public const int ClickedStones = -2;

	public static bool Ready;
	private static Texture2D _tex;
	private static float _cx, _cz, _ppm;   // camera centre (world XZ), pixels per metre
	private static bool _viewInit;
	private static bool _dragging;
	// Set once the snapshot is built; Invalidate() clears it so the next Prepare() rebuilds.
	private static bool _built;
	private static Vector3 _stones;
	private static bool _haveStones;
	private static Texture2D _bg, _line, _cGold, _cGreen, _cWhite, _cRed, _cGrey, _ring;

	public static Texture2D Background { get { EnsureSprites(); return _bg; } }

	// Forget the snapshot and the camera.
	public static void Invalidate()
	{
		_built = false;
		Ready = false;
		_viewInit = false;
		_dragging = false;
	}

	// Call this when the menu opens.
	public static void Prepare()
	{
		if (_built && _tex != null) { Ready = true; return; }  // see note above _built
		Ready = Build();
		_built = Ready;
		// The camera is fitted again on the next Draw.
		_viewInit = false;
		ListHover = MarkerHover = -1;
		_haveStones = false;
		try
		{
			if (ZoneSystem.instance != null && Game.instance != null)
				_haveStones = ZoneSystem.instance.GetLocationIcon(Game.instance.m_StartLocation, out _stones);
		}
		catch { _haveStones = false; }
	}

	private static float _world = 1f;

	private static byte B(float v) { return (byte)Mathf.Clamp(Mathf.RoundToInt(v), 0, 255); }

	// Reads from (not writes to) the game's minimap; ours is a private,
	// downsampled snapshot.
	private static bool Build()
	{
		try
		{
			Minimap m = Minimap.instance;
			if (m == null || !MapAccess.Init()) return false;

			int size = m.m_textureSize;
			Texture2D colour = m.m_mapTexture;
			Texture2D height = MapAccess.Height(m);
			BitArray explored = MapAccess.Explored(m);
			BitArray others = MapAccess.ExploredOthers(m);
			if (size <= 0 || colour == null || height == null || explored == null) return false;
			if (colour.width != size || height.width != size || explored.Length < size * size) return false;
			if (others != null && others.Length < size * size) others = null;

			Color32[] col = colour.GetPixels32();
			// null where the mask is absent/foreign sized: those pixels keep the colour map.
			Color32[] forest = null;
			try
			{
				Texture2D f = MapAccess.Forest(m);
				if (f != null && f.width == size) forest = f.GetPixels32();
			}
			catch { forest = null; }

			// Scale DOWN, never crop: every step-th texel of the whole map is kept.
			int step = Mathf.Max(1, Mathf.CeilToInt(size / 2048f));
			int dst = size / step;
			Color32[] px = new Color32[dst * dst];

			// Height rows are read in 64-row bands.
			float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
			const int band = 64;

			for (int by = 0; by < dst; by += band)
			{
				int rows = Mathf.Min(band, dst - by);
				int srcRow = by * step;
				int srcRows = Mathf.Min(rows * step, size - srcRow);   // never read past the map's edge
				Color[] hRows = height.GetPixels(0, srcRow, size, srcRows);

				for (int r = 0; r < rows; r++)
				{
					// This band's copy of row (by+r)*step.
					int my = r * step; if (my >= srcRows) break;
					int v = srcRow + my, rowSrc = (by + r) * dst;
					for (int dx = 0; dx < dst; dx++)
					{
						int x = dx * step, i = v * size + x;
						// Never seen: a dim, slightly noisy fill.
						if (!explored[i] && (others == null || !others[i]))
						{
							int n = 30 + ((dx * 7 ^ ((by + r) * 13)) & 7);
							px[rowSrc + dx] = new Color32((byte)n, (byte)(n - 3), (byte)(n - 6), 255);
							continue;
						}
						float hh = hRows[my * size + x].r;
						if (hh < water)
						{
							// Depth tint rather than one flat blue: shallow shelf brighter.
							float sh = Mathf.Clamp01((water - hh) / 25f);
							px[rowSrc + dx] = new Color32(B(Mathf.Lerp(62f, 24f, sh)), B(Mathf.Lerp(102f, 46f, sh)), B(Mathf.Lerp(134f, 78f, sh)), 255);
							continue;
						}
						// Relief: compare with the sample one step left and one step on, clamped at the edges.
						int nx = x >= step ? x - step : x;
						int rNext = my + step < srcRows ? my + step : my;
						float hhS = (float)hRows[rNext * size + nx].r;
						float lt = 1f + Mathf.Clamp((hh - hhS) * 0.03f, -0.3f, 0.3f);
						if (forest != null && forest[i].r > 100) lt *= 0.8f;
						Color32 c = col[i];
						px[rowSrc + dx] = new Color32(B(c.r * lt), B(c.g * lt), B(c.b * lt), 255);
					}
				}
			}

			if (_tex != null) UnityEngine.Object.Destroy(_tex);
			_tex = new Texture2D(dst, dst, TextureFormat.RGBA32, false);
			_tex.wrapMode = TextureWrapMode.Clamp;
			_tex.filterMode = FilterMode.Bilinear;
			_tex.SetPixels32(px);
			_tex.Apply(false, true);
			_world = size * (float)m.m_pixelSize;
			return _world > 1f;
		}
		catch (Exception e)
		{
			ChooseYourBedPlugin.Log.LogWarning("Could not build the respawn map, using the list instead: " + e.Message);
			return false;
		}
	}

	private static Texture2D Solid(Color c)
	{
		var t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
		t.SetPixel(0, 0, c); t.Apply(); return t;
	}

	// A round dot with a rim, or a hollow ring.
	private static Texture2D Circle(Color fill, Color edge, bool hollow)
	{
		const int s = 64;
		var t = new Texture2D(s, s, TextureFormat.RGBA32, false);
		var px = new Color[s * s];
		float c = (s - 1) * 0.5f, r = c - 0.5f, inner = r - (hollow ? 5f : 7f);
		for (int y = 0; y < s; y++)
			for (int x = 0; x < s; x++)
			{
				float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
				float a = Mathf.Clamp01(r - d + 0.5f);            // outer antialias
				float im = Mathf.Clamp01(d - inner + 0.5f);       // inner antialias
				Color col;
				if (hollow) { col = edge; col.a = a * im; }
				else { col = Color.Lerp(fill, edge, im); col.a = a; }
				px[y * s + x] = col;
			}
		t.SetPixels(px); t.Apply(); return t;
	}

	private static void EnsureSprites()
	{
		// The first, a middle and the last sprite are checked, so a partial build is redone.
		if (_bg != null && _cGold != null && _ring != null) return;
		Color rim = new Color(0.10f, 0.07f, 0.04f);
		_bg = Solid(new Color(0.05f, 0.045f, 0.04f, 1f));
		_line = Solid(Color.white);
		_cGold = Circle(new Color(1f, 0.80f, 0.35f), rim, false);
		_cGreen = Circle(new Color(0.55f, 0.90f, 0.45f), rim, false);
		_cWhite = Circle(Color.white, rim, false);
		_cRed = Circle(new Color(0.85f, 0.20f, 0.15f), rim, false);
		_cGrey = Circle(new Color(0.75f, 0.75f, 0.78f), rim, false);
		_ring = Circle(Color.white, Color.white, true);
	}

	// Fit the beds and the death marker into the view.
	private static void Fit(Rect r, Vector3 death, bool haveDeath)
	{
		float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
		int n = 0;
		foreach (var b in BedStore.Beds)
		{
			minX = Mathf.Min(minX, b.Pos.x); maxX = Mathf.Max(maxX, b.Pos.x);
			minZ = Mathf.Min(minZ, b.Pos.z); maxZ = Mathf.Max(maxZ, b.Pos.z); n++;
		}
		// The death marker is part of what must be on screen.
		if (haveDeath)
		{
			minX = Mathf.Min(minX, death.x); maxX = Mathf.Max(maxX, death.x);
			minZ = Mathf.Min(minZ, death.z); maxZ = Mathf.Max(maxZ, death.z); n++;
		}
		if (n == 0) { _cx = 0f; _cz = 0f; _ppm = 0f; return; }
		_cx = (minX + maxX) * 0.5f; _cz = (minZ + maxZ) * 0.5f;
		float spanX = (maxX - minX) * 1.35f + 500f, spanZ = (maxZ - minZ) * 1.35f + 500f;
		_ppm = Mathf.Min(Mathf.Min(r.width / spanX, r.height / spanZ), 0.6f);
	}

	private static void ShadowLabel(Rect r, string text, GUIStyle st, Color col)
	{
		Color prev = GUI.contentColor;
		GUI.contentColor = Color.black;
		GUI.Label(new Rect(r.x + 1, r.y + 1, r.width, r.height), text, st);
		GUI.Label(new Rect(r.x - 1, r.y + 1, r.width, r.height), text, st);
		GUI.contentColor = col;
		GUI.Label(r, text, st);
		GUI.contentColor = prev;
	}

	// World XZ -> screen point inside `r` (north up).
	private static Vector2 ToScreen(Rect r, Vector3 world)
	{
		return new Vector2(r.width * 0.5f + (world.x - _cx) * _ppm, r.height * 0.5f - (world.z - _cz) * _ppm);
	}

	// Draw returns the bed that should now be the respawn point (0-based), or:
	//   -1                       nothing
	//   MapView.ClickedStones    the start stones were clicked
	public static int ListHover = -1;
	public static int MarkerHover = -1;

	public static int Draw(Rect mapRect, float sc, Vector3 death, bool haveDeath, Vector3 current,
	                       GUIStyle nameStyle, GUIStyle numStyle)
	{
		EnsureSprites();
		if (_tex == null) { Ready = false; return -1; }
		if (!_viewInit) { Fit(mapRect, death, haveDeath); _viewInit = true; }
		// Clamp the zoom to the window rather than only on wheel events: the menu is
		// resizable and can shrink below where the last zoom left the camera.
		float minPpm = Mathf.Min(mapRect.width, mapRect.height) / _world;
		_ppm = Mathf.Clamp(_ppm, minPpm, 2f);
		// ...and keep the view centre inside the world.
		float halfWorld = _world * 0.5f;
		_cx = Mathf.Clamp(_cx, -halfWorld, halfWorld);
		_cz = Mathf.Clamp(_cz, -halfWorld, halfWorld);

		// World rectangle visible through `mapRect` (full-map texcoords, y-up).
		Rect uv = new Rect(
			(_cx - (mapRect.width / (2f * _ppm))) / _world + 0.5f,
			(_cz - (mapRect.height / (2f * _ppm))) / _world + 0.5f,
			mapRect.width / (_ppm * _world),
			mapRect.height / (_ppm * _world));
		GUI.DrawTextureWithTexCoords(mapRect, _tex, uv, false);

		int clicked = -1;
		Event e = Event.current;
		// Coordinates below are local to mapRect.
		GUI.BeginGroup(mapRect);
		Rect lr = new Rect(0, 0, mapRect.width, mapRect.height);
		Vector2 m = e.mousePosition;
		bool inside = lr.Contains(m);

		if (haveDeath)
		{
			Vector2 p = ToScreen(lr, death);
			float d = 20f * sc;
			GUI.DrawTexture(new Rect(p.x - d / 2f, p.y - d / 2f, d, d), _cRed);
			ShadowLabel(new Rect(p.x - 100f * sc, p.y + d / 2f, 200f * sc, 22f * sc), "You died here", nameStyle,
				new Color(1f, 0.55f, 0.5f));
		}

		// "0" = leave your bed and start again from the stones.
		if (_haveStones)
		{
			Vector2 p = ToScreen(lr, _stones);
			float d = 26f * sc;
			Rect br = new Rect(p.x - d / 2f, p.y - d / 2f, d, d);
			bool hovered = inside && br.Contains(m);
			GUI.DrawTexture(br, hovered ? _cWhite : _cGrey);
			if (GUI.Button(br, "0", numStyle)) clicked = MapView.ClickedStones;
			ShadowLabel(new Rect(p.x - 100f * sc, p.y + d / 2f, 200f * sc, 22f * sc), "Start stones",
				nameStyle, new Color(0.85f, 0.85f, 0.88f));
		}

		int overIdx = -1;
		for (int i = 0; i < BedStore.Beds.Count; i++)
		{
			SavedBed b = BedStore.Beds[i];
			Vector2 p = ToScreen(lr, b.Pos);
			if (p.x < -40f || p.y < -40f || p.x > lr.width + 40f || p.y > lr.height + 40f) continue;
			float d = 28f * sc;
			Rect br = new Rect(p.x - d / 2f, p.y - d / 2f, d, d);
			bool over = inside && br.Contains(m);
			if (over) overIdx = i;
			// Highlight on hover OR when highlighted from the list below: the mouse is
			// over the list then, and without the stronger cue the marker you asked to
			// find looks like any other and takes a while to spot.
			bool emph = over || ListHover == i;
			if (emph)
			{
				float rs = 46f * sc;
				GUI.DrawTexture(new Rect(p.x - rs / 2f, p.y - rs / 2f, rs, rs), _ring);
				d = 34f * sc;
				br = new Rect(p.x - d / 2f, p.y - d / 2f, d, d);
			}
			// Near the bed you are set from: the same line the list shows as a green row.
			bool near = current != Vector3.zero && Vector3.Distance(current, b.Pos) < 0.75f;
			GUI.DrawTexture(br, emph ? _cWhite : (near ? _cGreen : _cGold));
			if (GUI.Button(br, i < 9 ? (i + 1).ToString() : "", numStyle)) clicked = i;
			ShadowLabel(new Rect(p.x - 150f * sc, p.y + d / 2f, 300f * sc, 22f * sc), b.Name, nameStyle,
				emph ? Color.white : new Color(1f, 0.9f, 0.6f));
		}

		// Written once per frame, on the repaint pass.
		if (e.type == EventType.Repaint) MarkerHover = overIdx;

		// Hover tooltip for the bed you are pointing at. Fixed at the bottom so it
		// appears in one place regardless of how far the bed is from the cursor.
		int tipIdx = overIdx >= 0 ? overIdx : ListHover;
		if (tipIdx >= 0 && tipIdx < BedStore.Beds.Count)
		{
			SavedBed b = BedStore.Beds[tipIdx];
			string tip = b.Name + "   —   " + BedStore.PrettyBiome(b.Pos)
				+ (haveDeath ? "   —   " + BedMenu.FormatDist(Vector3.Distance(death, b.Pos)) + " from where you died" : "")
				+ "   —   click to respawn here";
			GUIStyle left = new GUIStyle(nameStyle) { alignment = TextAnchor.MiddleLeft };
			Color prev = GUI.color; GUI.color = new Color(0, 0, 0, 0.6f);
			GUI.DrawTexture(new Rect(0, lr.height - 28f * sc, lr.width, 28f * sc), _line);
			GUI.color = prev;
			ShadowLabel(new Rect(10f * sc, lr.height - 26f * sc, lr.width - 20f * sc, 24f * sc), tip, left, Color.white);
		}

		// Wheel zooms about the cursor. The minimum zoom shows the whole world.
		if (e.type == EventType.ScrollWheel && inside)
		{
			float wx = _cx + (m.x - lr.width * 0.5f) / _ppm;    // world point under the cursor
			float wz = _cz - (m.y - lr.height * 0.5f) / _ppm;
			_ppm = Mathf.Clamp(_ppm * (e.delta.y < 0 ? 1.25f : 0.8f), minPpm, 2f);
			_cx = wx - (m.x - lr.width * 0.5f) / _ppm;          // keep it under the cursor
			_cz = wz + (m.y - lr.height * 0.5f) / _ppm;
			e.Use();
		}
		else if (e.type == EventType.MouseDown && e.button == 0 && inside) { _dragging = true; e.Use(); }
		else if (e.type == EventType.MouseDrag && _dragging)
		{
			_cx -= e.delta.x / _ppm;
			_cz += e.delta.y / _ppm;
			e.Use();
		}
		else if (e.rawType == EventType.MouseUp) { _dragging = false; }

		GUI.EndGroup();

		// Border drawn outside the group, around the rect the caller reserved.
		Color bc = GUI.color; GUI.color = new Color(1f, 0.85f, 0.45f, 0.8f);
		float bw = Mathf.Max(1f, 2f * sc);
		GUI.DrawTexture(new Rect(mapRect.x - bw, mapRect.y - bw, mapRect.width + 2f * bw, bw), _line);
		GUI.DrawTexture(new Rect(mapRect.x - bw, mapRect.yMax, mapRect.width + 2f * bw, bw), _line);
		GUI.DrawTexture(new Rect(mapRect.x - bw, mapRect.y, bw, mapRect.height), _line);
		GUI.DrawTexture(new Rect(mapRect.xMax, mapRect.y, bw, mapRect.height), _line);
		GUI.color = bc;
		return clicked;
	}
}
}
