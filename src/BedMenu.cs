/*
 * Draws the bed menu with Unity's immediate-mode GUI, either as a full-screen map with a side list
 * or as a centred list window, in two modes: the respawn choice after death and the bed manager
 * while alive. Draw runs on every GUI pass. It returns early unless a menu flag is set, waits for
 * the bed store to load, rebuilds the cached styles if needed and handles number keys. It then
 * hands off to the map or the list layout. Every respawn choice goes through ChooseBed or
 * ChooseStones, which write the profile spawn point, set the RespawnPatches flags and close the
 * death menu. OpenDeathMenu must run first so the layout and map are prepared.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using UnityEngine;

namespace ChooseYourBed
{
    // Immediate-mode window listing saved beds plus the always-available start-stones option,
    // shown on death as the respawn choice and while alive as the bed manager.
    public static class BedMenu
    {
        /// <summary>
        /// Set by OpenDeathMenu and cleared only by ChooseBed or ChooseStones.
        /// </summary>
        public static bool DeathMenuOpen;   // true while the respawn choice is shown

        /// <summary>
        /// Cleared by OpenDeathMenu and by the Close button in the list window.
        /// </summary>
        public static bool ManagerOpen;     // alive manager

        /// <summary>
        /// Reset from the DeathMenuStyle config on every OpenDeathMenu. The map panel's list button
        /// turns it off, and the Map view button turns it back on once MapView is ready.
        /// </summary>
        public static bool UseMap = true;
        /// <summary>
        /// Extra line shown under the header in both layouts. Making a choice empties it.
        /// </summary>
        public static string Notice = "";

        /// <summary>
        /// The list window and the map side panel keep separate scroll positions, and both persist
        /// across frames.
        /// </summary>
        private static Vector2 _scroll;
        private static Vector2 _panelScroll;

        private static GUIStyle _title;
        private static GUIStyle _row;
        private static GUIStyle _small;
        private static GUIStyle _btn;
        private static GUIStyle _box;
        private static GUIStyle _field;
        private static GUIStyle _rowBtn;
        private static GUIStyle _pinName;
        private static GUIStyle _pinNum;
        private static Texture2D _boxTex;
        /// <summary>
        /// Starts at -1, which Scale can never return because the configured value is clamped to at
        /// least 0.6. The first BuildStyles call therefore always builds.
        /// </summary>
        private static float _styleScale = -1;
        /// <summary>
        /// Makes sure the map failure warning is logged once per session, even if every later map
        /// attempt also fails.
        /// </summary>
        private static bool _mapErrorLogged;

        // The configured size, grown for high resolution screens
        public static float Scale
        {
            get
            {
                // For example, MenuScale 1 on a 2160-pixel-high screen gives 1 * 2 = 2. On a
                // 720-pixel screen the factor stays at 1, so the menu never shrinks below the
                // configured size. A configured 3 is clamped to 2.5.
                return Mathf.Clamp(ChooseYourBedPlugin.MenuScale.Value, 0.6f, 2.5f)
                    * Mathf.Max(1f, Screen.height / 1080f);
            }
        }

        /// <summary>
        /// Wants the cursor whenever the manager is open, or when the death menu is open and the
        /// game menu is not covering it. The second case matches when Draw actually draws the death
        /// menu.
        /// </summary>
        public static bool WantsCursor()
        {
            if (ManagerOpen)
                return true;
            if (DeathMenuOpen && !Menu.IsVisible())
                return true;
            return false;
        }

        private static void BuildStyles()
        {
            // Reads GUI.skin below, which Unity only allows during OnGUI. Draw calls this on every
            // pass before any drawing.
            float s = Scale;
            if (_boxTex != null && Mathf.Approximately(s, _styleScale))
                return;   // built, and still the right size (resolution can change mid-game)
            _styleScale = s;

            _title = new GUIStyle(GUI.skin.label);
            _title.fontSize = Mathf.RoundToInt(22f * s);
            _title.fontStyle = FontStyle.Bold;
            _title.alignment = TextAnchor.MiddleCenter;
            _title.normal.textColor = new Color(1f, 0.85f, 0.45f);

            _row = new GUIStyle(GUI.skin.label);
            _row.fontSize = Mathf.RoundToInt(16f * s);
            _row.alignment = TextAnchor.MiddleLeft;
            _row.normal.textColor = Color.white;

            _small = new GUIStyle(GUI.skin.label);
            _small.fontSize = Mathf.RoundToInt(13f * s);
            _small.alignment = TextAnchor.MiddleLeft;
            _small.wordWrap = true;
            _small.normal.textColor = new Color(0.8f, 0.8f, 0.8f);

            _btn = new GUIStyle(GUI.skin.button);
            _btn.fontSize = Mathf.RoundToInt(14f * s);

            _rowBtn = new GUIStyle(GUI.skin.button);
            _rowBtn.fontSize = Mathf.RoundToInt(15f * s);
            _rowBtn.alignment = TextAnchor.MiddleLeft;
            _rowBtn.richText = true;
            // Padding scales with the menu. At s = 2 it is 20 left, 12 right and 8 top and bottom.
            _rowBtn.padding = new RectOffset(Mathf.RoundToInt(10f * s), Mathf.RoundToInt(6f * s),
                Mathf.RoundToInt(4f * s), Mathf.RoundToInt(4f * s));

            _field = new GUIStyle(GUI.skin.textField);
            _field.fontSize = Mathf.RoundToInt(16f * s);

            _pinName = new GUIStyle(GUI.skin.label);
            _pinName.fontSize = Mathf.RoundToInt(13f * s);
            _pinName.fontStyle = FontStyle.Bold;
            _pinName.alignment = TextAnchor.UpperCenter;
            _pinName.wordWrap = false;
            _pinName.normal.textColor = Color.white;

            // Built from GUIStyle.none so the number on a map pin has no background, only dark
            // bold text.
            _pinNum = new GUIStyle(GUIStyle.none);
            _pinNum.fontSize = Mathf.RoundToInt(14f * s);
            _pinNum.fontStyle = FontStyle.Bold;
            _pinNum.alignment = TextAnchor.MiddleCenter;
            _pinNum.normal.textColor = new Color(0.12f, 0.09f, 0.05f);

            _box = new GUIStyle(GUI.skin.box);
            // The one-pixel texture is made once and reused across rebuilds. Only the styles are
            // recreated when the scale changes, and the early return above depends on this texture
            // already existing.
            if (_boxTex == null)
            {
                _boxTex = new Texture2D(1, 1);
                _boxTex.SetPixel(0, 0, new Color(0.08f, 0.07f, 0.06f, 0.95f));
                _boxTex.Apply();
            }
            _box.normal.background = _boxTex;
        }

        // Number keys answer to the menu only while nothing else owns the keyboard
        private static bool TypingElsewhere()
        {
            // Any exception from the console or chat checks counts as not typing, so the number
            // keys keep working.
            try
            {
                if (Console.IsVisible())
                    return true;
                if (Chat.instance != null && Chat.instance.HasFocus())
                    return true;
            }
            catch
            {
            }
            return false;
        }

        // Rename editing state
        private static int _editIndex = -1;
        /// <summary>
        /// An _editIndex of -1 means no rename is in progress. Otherwise it is the index into
        /// BedStore.Beds of the row showing the text field.
        /// </summary>
        private static string _editText = "";

        /// <summary>
        /// Called wherever the bed list or the open menu changes, so a stale index never points at
        /// a different bed.
        /// </summary>
        public static void ResetEdit()
        {
            _editIndex = -1;
            _editText = "";
        }

        /// <summary>
        /// Closes the manager and any rename first. MapView.Prepare runs only when the map layout
        /// is wanted, and BedLookup.AskAll is started for every death menu either way.
        /// </summary>
        public static void OpenDeathMenu()
        {
            ManagerOpen = false;
            ResetEdit();
            DeathMenuOpen = true;
            UseMap = ChooseYourBedPlugin.DeathMenuStyle.Value == MenuStyle.Map;
            if (UseMap)
                MapView.Prepare();
            BedLookup.AskAll();
        }

        public static void Draw()
        {
            // Nothing is drawn unless one of the two menus is open.
            if (!DeathMenuOpen && !ManagerOpen)
                return;

            // While the game menu is visible the death menu draws nothing and ignores keys. It
            // reappears once that menu closes.
            if (DeathMenuOpen && Menu.IsVisible())
                return;

            // Drawing waits until the store reports loaded, and the check is retried on every
            // pass.
            if (!BedStore.EnsureLoaded())
                return;

            BuildStyles();
            int n = BedStore.Beds.Count;

            // Keys 1-9 pick a bed and 0 takes the start stones. Left alone while you are typing
            // a name, or when a chat or the console has focus
            if (DeathMenuOpen && Event.current.type == EventType.KeyDown && _editIndex < 0
                && !TypingElsewhere())
            {
                KeyCode key = Event.current.keyCode;
                if (key >= KeyCode.Alpha1 && key <= KeyCode.Alpha9)
                {
                    // For example, Alpha3 gives digit 2 and picks Beds[2], which the lists label
                    // "3.". Pressing 5 with three beds gives digit 4, which is not below n, so the
                    // key is ignored and the event is left unused.
                    int digit = (int)key - (int)KeyCode.Alpha1;
                    if (digit < n)
                    {
                        ChooseBed(BedStore.Beds[digit]);
                        // Consumes the key so nothing else reacts to it. Returning skips drawing
                        // for this pass, since the death menu is now closed.
                        Event.current.Use();
                        return;
                    }
                }
                else if (key == KeyCode.Alpha0)
                {
                    ChooseStones();
                    Event.current.Use();
                    return;
                }
            }

            // The map is drawn only when MapView reports ready. Otherwise the list window is used.
            if (DeathMenuOpen && UseMap && MapView.Ready)
            {
                try
                {
                    DrawDeathMap();
                }
                catch (Exception e)
                {
                    if (e is ExitGUIException)
                        throw;   // Unity's own way of ending a GUI pass, not a failure
                    // Clearing Ready sends every later pass to the list window. The return below
                    // means this pass draws nothing further.
                    MapView.Ready = false;
                    if (!_mapErrorLogged)
                    {
                        _mapErrorLogged = true;
                        ChooseYourBedPlugin.Log.LogWarning("Map view failed, using the list instead: " + e);
                    }
                }
                return;
            }

            DrawListWindow();
        }

        private static void DrawDeathMap()
        {
            float s = Scale;
            float pad = 20f * s;
            // For example, a 1920-wide screen at s = 1 gives min(380, 652.8) = 380.
            float listW = Mathf.Min(380f * s, Screen.width * 0.34f);
            float headerH = 64f * s;

            // The map background covers the whole screen behind the header, map and panel.
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), MapView.Background);

            Rect header = new Rect(pad, pad * 0.5f, Screen.width - 2f * pad, headerH);
            GUI.Label(new Rect(header.x, header.y, header.width, 34f * s), "Where do you want to respawn?", _title);
            // A fresh copy is made so the shared _small style keeps its left alignment.
            GUIStyle hintStyle = new GUIStyle(_small);
            hintStyle.alignment = TextAnchor.MiddleCenter;
            GUI.Label(new Rect(header.x, header.y + 32f * s, header.width, 24f * s),
                "Click a bed on the map or in the list, or press its number.   "
                + "Scroll = zoom,  drag = move the map.", hintStyle);

            // The map width leaves room for the list and three pads (left, between, right). At
            // 1920 wide and s = 1 that is 1920 - 380 - 60 = 1480.
            Rect mapRect = new Rect(pad, pad * 0.5f + headerH, Screen.width - listW - 3f * pad,
                Screen.height - headerH - 1.5f * pad);
            Rect panelRect = new Rect(mapRect.xMax + pad, mapRect.y, listW, mapRect.height);

            Vector3 playerPos = Vector3.zero;
            bool hasPlayer = false;
            // A zero vector means no custom spawn or a failed lookup. The isCurrent tests treat
            // zero as no spawn at all.
            Vector3 curSpawn = CurrentSpawn();
            // If the profile read fails, hasPlayer stays false and no distances are shown.
            try
            {
                PlayerProfile prof = Game.instance.GetPlayerProfile();
                hasPlayer = prof.HaveDeathPoint();
                if (hasPlayer)
                    playerPos = prof.GetDeathPoint();
            }
            catch
            {
            }

            // The map
            int picked = MapView.Draw(mapRect, s, playerPos, hasPlayer, curSpawn, _pinName, _pinNum);
            // Any picked value inside the bed range selects that bed, MapView.ClickedStones
            // selects the stones, and anything else means no click. Returning skips the side panel
            // for this pass.
            if (picked >= 0 && picked < BedStore.Beds.Count)
            {
                ChooseBed(BedStore.Beds[picked]);
                return;
            }
            if (picked == MapView.ClickedStones)
            {
                ChooseStones();
                return;
            }

            // The list beside it
            GUI.Box(panelRect, GUIContent.none, _box);
            GUILayout.BeginArea(new Rect(panelRect.x + 10f * s, panelRect.y + 8f * s,
                panelRect.width - 20f * s, panelRect.height - 16f * s));
            GUILayout.Label("Saved beds", _title);
            if (!String.IsNullOrEmpty(Notice))
                GUILayout.Label(Notice, _small);

            // Hover is worked out only during Repaint, because GUILayout rectangles hold real
            // positions only in that event.
            bool repainting = Event.current.type == EventType.Repaint;
            int hover = -1;
            int pressed = -1;
            // The scroll area gets what remains after about 150 * s for the title and buttons, and
            // 48 * s more when a Notice is shown, with a floor of 80 * s. For example, a 1000-high
            // panel at s = 1 with no notice gives 1000 - 16 - 150 = 834.
            float listH = Mathf.Max(80f * s, panelRect.height - 16f * s - 150f * s
                - (String.IsNullOrEmpty(Notice) ? 0f : 48f * s));
            _panelScroll = GUILayout.BeginScrollView(_panelScroll, GUILayout.Height(listH));
            for (int i = 0; i < BedStore.Beds.Count; i++)
            {
                SavedBed b = BedStore.Beds[i];
                // A bed within 0.75 m of the custom spawn point counts as the current spawn.
                bool isCurrent = curSpawn != Vector3.zero && Vector3.Distance(curSpawn, b.Pos) < 0.75f;

                string dist = BedStore.PrettyBiome(b.Pos)
                    + (hasPlayer ? "  •  " + FormatDist(Vector3.Distance(playerPos, b.Pos)) : "");
                // Only the first nine beds get a number, matching keys 1 to 9. Markup works
                // because _rowBtn has richText on.
                string label = "<b>" + (i < 9 ? (i + 1) + ". " : "") + b.Name + "</b>"
                    + (isCurrent ? "  (current)" : "")
                    + "\n<size=" + Mathf.RoundToInt(12f * s) + "><color=#c8c8c8>" + dist + "</color></size>";

                Color prev = GUI.backgroundColor;
                // Tints the row whose marker the map reports as hovered. ListHover below feeds the
                // hover in the other direction.
                if (MapView.MarkerHover == i)
                    GUI.backgroundColor = new Color(1f, 0.85f, 0.45f);
                // The press is only recorded here and acted on after EndArea, so the layout groups
                // are closed before the menu state changes.
                if (GUILayout.Button(label, _rowBtn, GUILayout.Height(48f * s)))
                    pressed = i;
                GUI.backgroundColor = prev;

                if (repainting && GUILayoutUtility.GetLastRect().Contains(Event.current.mousePosition))
                    hover = i;
                GUILayout.Space(3f * s);
            }
            GUILayout.EndScrollView();
            // ListHover is written only during Repaint, so other events do not reset it to -1.
            if (repainting)
                MapView.ListHover = hover;

            GUILayout.Space(6f * s);
            bool stones = GUILayout.Button("0. Respawn at the start stones", _btn, GUILayout.Height(32f * s));
            GUILayout.Space(4f * s);
            bool toList = GUILayout.Button("List view (rename / forget beds)", _btn, GUILayout.Height(28f * s));
            GUILayout.EndArea();

            // At most one action runs per pass. A bed press wins over the stones button, which
            // wins over switching to the list.
            if (pressed >= 0 && pressed < BedStore.Beds.Count)
                ChooseBed(BedStore.Beds[pressed]);
            else if (stones)
                ChooseStones();
            else if (toList)
                UseMap = false;
        }

        private static void DrawListWindow()
        {
            float s = Scale;
            float w = 640f * s;
            float rowH = 34f * s;
            // The list box shows between one and nine rows, and more beds scroll. For example,
            // three beds at s = 1 give 3 * 38 + 10 = 124. With no beds, one row is reserved for
            // the empty message.
            float boxH = Mathf.Min(Mathf.Max(BedStore.Beds.Count, 1), 9) * (rowH + 4f * s) + 10f * s;
            float headerH = 150f * s;
            // The death menu footer is taller to fit the stones and map buttons.
            float footerH = DeathMenuOpen ? 60f * s : 40f * s;
            float h = headerH + boxH + footerH;
            Rect r = new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
            GUI.Box(r, GUIContent.none, _box);

            GUILayout.BeginArea(new Rect(r.x + 14f * s, r.y + 10f * s, r.width - 28f * s, r.height - 20f * s));
            GUILayout.Label(DeathMenuOpen ? "Where do you want to respawn?" : "Saved beds", _title);

            // A zero origin means the position is unknown, so the rows leave out distances.
            Vector3 player = Origin();
            GUILayout.Label(DeathMenuOpen
                ? "Press a number key or click a bed. Distance is from where you died."
                : "Rename, forget, or set a bed as your spawn. " + ChooseYourBedPlugin.ManagerKey.Value
                    + " / Esc closes.", _small);
            if (!String.IsNullOrEmpty(Notice))
                GUILayout.Label(Notice, _small);

            GUILayout.Space(6f * s);

            Vector3 curSpawn = CurrentSpawn();
            SavedBed chosen = null;

            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.Height(boxH));
            for (int i = 0; i < BedStore.Beds.Count; i++)
            {
                SavedBed b = BedStore.Beds[i];
                GUILayout.BeginHorizontal(GUILayout.Height(rowH));

                bool isCurrent = curSpawn != Vector3.zero && Vector3.Distance(curSpawn, b.Pos) < 0.75f;

                string prefix = i < 9 ? (i + 1) + ". " : "    ";
                // The row being renamed shows a text field and buttons instead of the normal label
                // and actions.
                if (_editIndex == i)
                {
                    GUI.SetNextControlName("cyb_edit");
                    // Input is limited to 40 characters. The control name lets the focus call
                    // after the list keep the field focused.
                    _editText = GUILayout.TextField(_editText, 40, _field, GUILayout.Width(w * 0.42f));
                    // Pressing Return while the field is shown saves in the same way as clicking
                    // the Save button.
                    if (GUILayout.Button("Save", _btn, GUILayout.Width(70f * s))
                        || (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Return))
                    {
                        string nm = _editText.Trim();
                        // A blank or whitespace-only name keeps the old name but still leaves edit
                        // mode.
                        if (nm.Length > 0)
                        {
                            b.Name = nm;
                            BedStore.Save();
                        }
                        ResetEdit();
                    }
                    if (GUILayout.Button("Cancel", _btn, GUILayout.Width(80f * s)))
                        ResetEdit();
                }
                else
                {
                    GUILayout.Label(prefix + b.Name + (isCurrent ? "  (current)" : ""), _row,
                        GUILayout.Width(w * 0.42f));

                    float dist = player == Vector3.zero ? -1f : Vector3.Distance(player, b.Pos);
                    string sub = BedStore.PrettyBiome(b.Pos) + (dist >= 0f ? "  •  " + FormatDist(dist) : "");
                    GUIStyle subStyle = new GUIStyle(_small);
                    subStyle.wordWrap = false;
                    GUILayout.Label(sub, subStyle, GUILayout.Width(w * 0.25f));

                    if (DeathMenuOpen)
                    {
                        if (GUILayout.Button("Respawn", _btn, GUILayout.Width(90f * s)))
                            chosen = b;
                    }
                    else
                    {
                        // Uses the same 0.75 m test as isCurrent above.
                        bool isSpawn = curSpawn != Vector3.zero && Vector3.Distance(curSpawn, b.Pos) < 0.75f;
                        if (GUILayout.Button(isSpawn ? "Spawn ✓"
                                : "Set spawn", _btn, GUILayout.Width(90f * s)))
                        {
                            // The manager writes the profile spawn point directly and does not
                            // touch the RespawnPatches flags.
                            Game.instance.GetPlayerProfile().SetCustomSpawnPoint(b.Pos);
                            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_spawnpointset");
                        }
                    }
                    if (GUILayout.Button("Rename", _btn, GUILayout.Width(75f * s)))
                    {
                        _editIndex = i;
                        _editText = b.Name;
                    }
                    if (GUILayout.Button("Forget", _btn, GUILayout.Width(70f * s)))
                    {
                        // The store changes during the loop, so the horizontal group is closed
                        // here before the break. This keeps every GUILayout Begin matched with its
                        // End.
                        BedStore.Forget(b);
                        ResetEdit();
                        GUILayout.EndHorizontal();
                        break; // list changed — re-draw next frame with the new contents
                    }
                }

                GUILayout.EndHorizontal();
                GUILayout.Space(4f * s);
            }

            // Sits inside the scroll view, in the one row boxH keeps for an empty list.
            if (BedStore.Beds.Count == 0)
                GUILayout.Label("No beds saved yet. Claim a bed (interact with it) to add it.", _row);

            GUILayout.EndScrollView();

            GUILayout.Space(8f * s);
            bool gotStones = false;
            bool toMap = false;
            GUILayout.BeginHorizontal();
            if (DeathMenuOpen)
            {
                // The footer buttons appear only in the death menu; the manager shows a single
                // Close button instead.
                gotStones = GUILayout.Button("0. Respawn at the start stones", _btn, GUILayout.Height(30f * s));
                toMap = GUILayout.Button("Map view", _btn, GUILayout.Width(110f * s), GUILayout.Height(30f * s));
            }
            else
            {
                if (GUILayout.Button("Close", _btn, GUILayout.Width(100f * s), GUILayout.Height(30f * s)))
                {
                    ManagerOpen = false;
                    ResetEdit();
                }
            }
            GUILayout.EndHorizontal();

            GUILayout.EndArea();

            // Keep any edit field stable while the list redraws above it
            if (_editIndex >= 0)
                GUI.FocusControl("cyb_edit");

            // Actions run after EndArea, in the order bed, then stones, then map.
            if (chosen != null)
            {
                ChooseBed(chosen);
            }
            else if (gotStones)
            {
                ChooseStones();
            }
            else if (toMap)
            {
                ResetEdit();
                // Tries to prepare the map once more. If it is still not ready, the list stays and
                // the Notice explains why.
                if (!MapView.Ready)
                    MapView.Prepare();
                if (MapView.Ready)
                    UseMap = true;
                else
                    Notice = "The map isn't available right now, so the list is shown instead.";
            }
        }

        /// <summary>
        /// Whole metres below 1000 m, otherwise kilometres to one decimal. For example, 999.6
        /// rounds to "1000 m", and 1234 gives "1.2 km". The invariant culture always uses a dot as
        /// the decimal point.
        /// </summary>
        public static string FormatDist(float d)
        {
            if (d < 1000f)
                return Mathf.RoundToInt(d) + " m";
            return (d / 1000f).ToString("0.0", CultureInfo.InvariantCulture) + " km";
        }

        // Measured from where you will be: where you died while the death menu is up, else here
        private static Vector3 Origin()
        {
            // Any failure, or no death point or no local player, gives zero, which callers read as
            // "no distance".
            try
            {
                if (DeathMenuOpen)
                {
                    PlayerProfile prof = Game.instance.GetPlayerProfile();
                    return prof.HaveDeathPoint() ? prof.GetDeathPoint() : Vector3.zero;
                }
                return Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            }
            catch
            {
                return Vector3.zero;
            }
        }

        private static Vector3 CurrentSpawn()
        {
            // Returns zero when there is no custom spawn or the profile cannot be read.
            try
            {
                PlayerProfile prof = Game.instance.GetPlayerProfile();
                return prof.HaveCustomSpawnPoint() ? prof.GetCustomSpawnPoint() : Vector3.zero;
            }
            catch
            {
                return Vector3.zero;
            }
        }

        // ---- Actions ---------------------------------------------------------

        private static void ChooseBed(SavedBed bed)
        {
            // Saves the bed as the profile spawn and marks in RespawnPatches that the menu made a
            // choice. The menu then closes, and the notice and any rename are cleared.
            Game.instance.GetPlayerProfile().SetCustomSpawnPoint(bed.Pos);
            RespawnPatches.ChoiceMade = true;
            RespawnPatches.MenuChoice = true;
            RespawnPatches.LastChoice = bed;
            DeathMenuOpen = false;
            Notice = "";
            ResetEdit();
        }

        private static void ChooseStones()
        {
            // Clearing the custom spawn sends the respawn to the start stones. A null LastChoice
            // records that the stones, not a bed, were chosen.
            Game.instance.GetPlayerProfile().ClearCustomSpawnPoint();
            RespawnPatches.ChoiceMade = true;
            RespawnPatches.MenuChoice = true;
            RespawnPatches.LastChoice = null;
            DeathMenuOpen = false;
            Notice = "";
            ResetEdit();
        }
    }
}
