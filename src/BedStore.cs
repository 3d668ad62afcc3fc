/*
 * Keeps a per-world, per-character list of saved beds and of forgotten bed positions, in memory
 * and in a text file under the BepInEx config folder. EnsureLoaded swaps the lists whenever the
 * world/character key changes. Every call that changes the lists (Seen, Register, Forget, Remove,
 * MoveTo) ends in Save, which also marks the map pins for redraw. A bed is matched first by sector
 * point id, then by a game id handed out this session, then by position within 0.75 units, so a
 * bed on a moving boat stays the same entry as it drifts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace ChooseYourBed
{
    /// <summary>
    /// One bed entry. Pos is the live position and can follow a boat, and Name is free text whose
    /// '|' characters are replaced on save.
    /// </summary>
    public class SavedBed
    {
        public string Name;
        public Vector3 Pos;
        // Where Pos was when the bed was last saved to disk. If Pos has moved
        // far from it, the save file is stale and gets rewritten.
        public Vector3 SavedPos;
        // Game spawn point id this bed is linked to. Old files without it
        // re-find the bed by position.
        public string Id = "";
        /// <summary>
        /// 0 means no sector point id. It is written after '#' in the id field only when it is
        /// nonzero.
        /// </summary>
        public int Pid; // sector point id the game tracks
    }

    public static class BedStore
    {
        // Each saved bed keeps the spawn point id the game gave it, so a bed
        // can be recognized by that id before its position.
        public static readonly List<SavedBed> Beds = new List<SavedBed>();
        /// <summary>
        /// Positions of beds the player chose to forget, capped at 200 with the oldest dropped
        /// first. Implicit finds within 0.75 units of one of these are ignored.
        /// </summary>
        public static readonly List<Vector3> Forgotten = new List<Vector3>();
        // ids of beds the game handed us this session.
        public static readonly HashSet<string> SessionIds = new HashSet<string>();

        /// <summary>
        /// Stays null until the first successful EnsureLoaded, and Save does nothing while it is
        /// null.
        /// </summary>
        private static string _loadedKey; // "world_playerid" currently loaded

        /// <summary>
        /// Builds the file key from the world name and player id, so world "My World" and id 42
        /// give "My World_42". It returns null while there is no game, network or profile, or if
        /// any lookup throws.
        /// </summary>
        private static string CurrentKey()
        {
            try
            {
                var game = Game.instance;
                if (game == null || ZNet.instance == null) return null;
                var profile = game.GetPlayerProfile();
                if (profile == null) return null;
                var world = ZNet.instance.GetWorldName();
                if (string.IsNullOrEmpty(world)) world = "unknown";
                return Sanitize(world) + "_" + profile.GetPlayerID().ToString(CultureInfo.InvariantCulture);
            }
            catch { return null; }
        }

        private static string Sanitize(string s)
        {
            // Every character the file system rejects as part of a file name becomes '_', so a
            // world name cannot add directory separators to the path.
            foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s;
        }

        private static string FilePath(string key)
        {
            var dir = Path.Combine(BepInEx.Paths.ConfigPath, "ChooseYourBed");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return Path.Combine(dir, key + ".txt");
        }

        // Loads the bed list for the current world/character. Returns false if not in a world yet.
        public static bool EnsureLoaded()
        {
            var key = CurrentKey();
            if (key == null) return false;
            // The key is the same as last time, so the lists already hold this world's data and
            // nothing is reread.
            if (key == _loadedKey) return true;

            // All three lists are cleared before reading, so beds and session ids from another
            // world or character never carry over. A file that fails to load leaves _loadedKey
            // null, so nothing is saved over it and the next call reads it again.
            Beds.Clear();
            Forgotten.Clear();
            SessionIds.Clear();
            _loadedKey = key;
            try
            {
                var path = FilePath(key);
                if (File.Exists(path))
                {
                    foreach (var raw in File.ReadAllLines(path))
                    {
                        var line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        // Lines of the form "!x|y|z" are forgotten positions. Lines that fail to
                        // parse are skipped without a warning.
                        if (line.StartsWith("!"))
                        {
                            var p = line.Substring(1).Split('|');
                            if (p.Length >= 3 &&
                                float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var fx) &&
                                float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var fy) &&
                                float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var fz))
                            {
                                Forgotten.Add(new Vector3(fx, fy, fz));
                            }
                            continue;
                        }
                        if (line.StartsWith("B|"))
                        {
                            // The split makes at most 6 parts so a name keeps any '|' it contains.
                            // For example, "B|abc#7|1|2|3|My bed" gives id "abc", pid 7, position
                            // (1,2,3) and name "My bed".
                            var p = line.Split(new[] { '|' }, 6);
                            if (p.Length >= 6 &&
                                float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var bx) &&
                                float.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var by) &&
                                float.TryParse(p[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var bz))
                            {
                                var idPart = p[1];
                                int pid = 0;
                                var cut = idPart.IndexOf('#');
                                if (cut >= 0)
                                {
                                    // A pid that fails to parse stays 0, which means the bed is
                                    // not linked to a sector point.
                                    int.TryParse(idPart.Substring(cut + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out pid);
                                    idPart = idPart.Substring(0, cut);
                                }
                                Beds.Add(new SavedBed
                                {
                                    Name = p[5],
                                    Pos = new Vector3(bx, by, bz),
                                    SavedPos = new Vector3(bx, by, bz),
                                    Id = idPart,
                                    Pid = pid,
                                });
                            }
                            continue;
                        }
                        // This handles the older "x|y|z|name" lines, which have no id. Such beds
                        // get an empty Id and Pid 0, and their SavedPos stays at the origin, so
                        // the first MoveTo rewrites the file in the new format.
                        var parts = line.Split(new[] { '|' }, 4);
                        if (parts.Length >= 4 &&
                            float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) &&
                            float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y) &&
                            float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
                        {
                            Beds.Add(new SavedBed { Name = parts[3], Pos = new Vector3(x, y, z) });
                        }
                    }
                }
            }
            catch (Exception e) { _loadedKey = null; ChooseYourBedPlugin.Log.LogWarning("Failed to load saved beds: " + e.Message); return false; }
            return true;
        }

        public static void Save()
        {
            if (_loadedKey == null) return;
            try
            {
                // The whole file is rewritten each time: a header, one B line per bed, then one
                // "!" line per forgotten position.
                var lines = new List<string> { "# B|id#raftid|x|y|z|name  (Choose Your Bed saved spawn beds)" };
                foreach (var b in Beds)
                {
                    lines.Add(string.Format(CultureInfo.InvariantCulture, "B|{0}|{1}|{2}|{3}|{4}",
                        b.Id + (b.Pid != 0 ? "#" + b.Pid.ToString(CultureInfo.InvariantCulture) : ""),
                        b.Pos.x, b.Pos.y, b.Pos.z, b.Name.Replace("|", "/")));
                    // SavedPos records what is now on disk, and MoveTo measures drift against it.
                    b.SavedPos = b.Pos;
                }
                foreach (var f in Forgotten)
                {
                    lines.Add(string.Format(CultureInfo.InvariantCulture, "!{0}|{1}|{2}", f.x, f.y, f.z));
                }
                File.WriteAllLines(FilePath(_loadedKey), lines.ToArray());
                MapPins.Dirty = true;
            }
            catch (Exception e) { ChooseYourBedPlugin.Log.LogWarning("Failed to save beds: " + e.Message); }
        }

        public static SavedBed Find(Vector3 pos)
        {
            // Small tolerance so sleeping can't create a duplicate.
            foreach (var b in Beds)
            {
                // Returns the first bed in list order that lies within 0.75 units.
                if (Vector3.Distance(b.Pos, pos) < 0.75f) return b;
            }
            return null;
        }

        // The bed linked to this exact game spawn point id. Used when pid is unknown.
        public static SavedBed FindById(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // Only honour the link if the game handed out this id this
            // session; an id from an older session may belong to another bed.
            if (!SessionIds.Contains(id)) return null;
            foreach (var b in Beds)
            {
                if (b.Id == id) return b;
            }
            return null;
        }

        // A sector point's exact id on top of its position and game id.
        public static SavedBed FindByPid(int pid)
        {
            // Pid 0 means unlinked, so it must not match the many beds that also have Pid 0.
            if (pid == 0) return null;
            foreach (var b in Beds)
            {
                if (b.Pid == pid) return b;
            }
            return null;
        }

        /// <summary>
        /// Called when the game reports a bed spawn point. It links the point to a saved bed,
        /// moving that bed along if it drifted, or registers a new bed. explicitClaim decides
        /// whether a forgotten or over-cap bed may still be added.
        /// </summary>
        public static void Seen(string id, Vector3 spawnPoint, bool explicitClaim, int pid = 0)
        {
            if (!EnsureLoaded()) return;
            // Identify by the exact sector point id or the game id first, then
            // fall back to position.
            var saved = FindByPid(pid) ?? FindById(id);
            if (saved == null)
            {
                // Neither id matched, so the position decides. A new bed is registered and then
                // looked up again, and if Register refused it (forgotten or over the cap on an
                // implicit find), nothing more happens.
                saved = Find(spawnPoint);
                if (saved == null)
                {
                    Register(spawnPoint, explicitClaim);
                    saved = Find(spawnPoint);
                    if (saved == null) return;
                }
            }
            else
            {
                // The bed was matched by id and may have moved with a boat, so its position
                // follows the reported point.
                MoveTo(saved, spawnPoint);
            }

            bool dirty = false;
            if (!string.IsNullOrEmpty(id))
            {
                SessionIds.Add(id);
                // Beds keep the latest id the game gave them.
                if (saved.Id != id) { saved.Id = id; dirty = true; }
            }
            if (pid != 0 && saved.Pid != pid)
            {
                saved.Pid = pid;
                dirty = true;
            }
            // The bed being followed was found: set its spawn point once more.
            if (DynamicSpawn.Following == saved)
            {
                // Following is cleared after this one match, so the custom spawn point is set
                // once, and any error from the profile is ignored.
                DynamicSpawn.Following = null;
                try { Game.instance.GetPlayerProfile().SetCustomSpawnPoint(saved.Pos); } catch {}
            }
            // Saves only when an id link changed, because MoveTo already saves or marks the pins
            // itself.
            if (dirty) Save();
        }

        // Boats drift a little from session to session, so follow the bed and
        // rewrite the saved file once it has moved far enough.
        public static void MoveTo(SavedBed b, Vector3 spawnPoint)
        {
            // Moves shorter than 0.05 units are ignored.
            if (Vector3.Distance(b.Pos, spawnPoint) < 0.05f) return;
            var old = b.Pos;
            b.Pos = spawnPoint;
            try
            {
                var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
                // The custom spawn point moves along only if it was within 1 unit of the bed's old
                // position, which means this bed was the chosen spawn.
                if (profile != null && profile.HaveCustomSpawnPoint() &&
                    Vector3.Distance(profile.GetCustomSpawnPoint(), old) < 1f)
                {
                    profile.SetCustomSpawnPoint(spawnPoint);
                }
            }
            catch { }
            // The file is rewritten only once the bed is more than 2 units from its last saved
            // position. For example, with SavedPos at (0,0,0), a bed at (1.5,0,0) only redraws the
            // pins, while a bed at (2.5,0,0) triggers a save.
            if (Vector3.Distance(b.SavedPos, spawnPoint) > 2f)
            {
                Save();
            }
            else
            {
                MapPins.Dirty = true;
            }
        }

        public static bool IsForgotten(Vector3 pos)
        {
            foreach (var f in Forgotten)
            {
                if (Vector3.Distance(f, pos) < 0.75f) return true;
            }
            return false;
        }

        // Removes a saved bed and remembers its position, so finding it again
        // does not re-add it.
        public static void Forget(SavedBed bed)
        {
            Beds.Remove(bed);
            if (!IsForgotten(bed.Pos))
            {
                Forgotten.Add(bed.Pos);
            }
            while (Forgotten.Count > 200) Forgotten.RemoveAt(0);
            Save();
        }

        public static void Register(Vector3 spawnPoint, bool explicitClaim = true)
        {
            if (!EnsureLoaded()) return;
            // A bed that already lies within 0.75 units is never added a second time.
            if (Find(spawnPoint) != null) return;
            // The cap is at least 1, even when the setting is 0 or negative.
            var cap = Mathf.Max(1, ChooseYourBedPlugin.MaxBeds.Value);
            // An implicit find must never resurrect a bed the player forgot,
            // and must not exceed the cap. A claim always wins.
            if (!explicitClaim && (IsForgotten(spawnPoint) || Beds.Count >= cap)) return;
            // Reached by an explicit claim or by a permitted implicit find. Nearby forgotten
            // entries are cleared so that this spot is not blocked later.
            Forgotten.RemoveAll(f => Vector3.Distance(f, spawnPoint) < 0.75f);
            var biome = PrettyBiome(spawnPoint);
            // The default name is numbered by counting existing names that start with "<biome>
            // bed". For example, two "Meadows bed" entries make the new one "Meadows bed 3".
            int n = 1;
            foreach (var b in Beds)
            {
                if (b.Name.StartsWith(biome + " bed")) n++;
            }
            Beds.Add(new SavedBed { Name = biome + " bed " + n, Pos = spawnPoint });
            while (Beds.Count > cap) Beds.RemoveAt(0);
            Save();
            ChooseYourBedPlugin.Log.LogInfo("Saved bed \"" + Beds[Beds.Count - 1].Name + "\" at " + spawnPoint.ToString("F0") + (explicitClaim ? " (claimed)" : " (found: already yours)") + ". " + Beds.Count + " saved.");
            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "Bed saved as \"" + Beds[Beds.Count - 1].Name + "\" (" + Beds.Count + " saved)");
            }
        }

        /// <summary>
        /// Unlike Forget, this also clears nearby forgotten entries, so the spot can be found again
        /// later. It returns false when not in a world or when no bed lies within 0.75 units.
        /// </summary>
        public static bool Remove(Vector3 pos)
        {
            if (!EnsureLoaded()) return false;
            var b = Find(pos);
            if (b == null) return false;
            Beds.Remove(b);
            Forgotten.RemoveAll(f => Vector3.Distance(f, pos) < 0.75f);
            Save();
            return true;
        }

        public static string PrettyBiome(Vector3 pos)
        {
            try
            {
                // Turns the biome enum name into display text by splitting the known compound
                // names. Other names pass through unchanged, and any error gives "Unknown".
                var b = Heightmap.FindBiome(pos).ToString();
                switch (b)
                {
                    case "BlackForest": return "Black Forest";
                    case "DeepNorth": return "Deep North";
                    case "AshLands": return "Ashlands";
                    default: return b;
                }
            }
            catch
            {
                return "Unknown";
            }
        }
    }
}
