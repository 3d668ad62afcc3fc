using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using UnityEngine;

namespace ChooseYourBed
{
    public class SavedBed
    {
        public string Name;
        public Vector3 Pos;
    }

    public static class BedStore
    {
        public static readonly List<SavedBed> Beds = new List<SavedBed>();
        private static string _loadedKey;

        private static string CurrentKey()
        {
            try
            {
                Game game = Game.instance;
                if (game == null || ZNet.instance == null)
                    return null;
                PlayerProfile profile = game.GetPlayerProfile();
                if (profile == null)
                    return null;
                string world = ZNet.instance.GetWorldName();
                if (String.IsNullOrEmpty(world))
                    world = "unknown";
                return Sanitize(world) + "_" + profile.GetPlayerID().ToString(CultureInfo.InvariantCulture);
            }
            catch
            {
                return null;
            }
        }

        private static string Sanitize(string s)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
                s = s.Replace(c, '_');
            return s;
        }

        private static string FilePath(string key)
        {
            string dir = Path.Combine(Paths.ConfigPath, "ChooseYourBed");
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            return Path.Combine(dir, key + ".txt");
        }

        public static bool EnsureLoaded()
        {
            string key = CurrentKey();
            if (key == null)
                return false;
            if (key == _loadedKey)
                return true;

            Beds.Clear();
            _loadedKey = key;
            try
            {
                string path = FilePath(key);
                if (File.Exists(path))
                {
                    foreach (string line in File.ReadAllLines(path))
                    {
                        string t = line.Trim();
                        if (t.Length == 0 || t.StartsWith("#"))
                            continue;
                        string[] parts = t.Split(new char[] { '|' }, 4);
                        if (parts.Length < 4)
                            continue;
                        float x, y, z;
                        if (!Single.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)) continue;
                        if (!Single.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y)) continue;
                        if (!Single.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z)) continue;
                        Beds.Add(new SavedBed { Name = parts[3], Pos = new Vector3(x, y, z) });
                    }
                }
            }
            catch (Exception e)
            {
                ChooseYourBedPlugin.Log.LogWarning("Failed to load saved beds: " + e.Message);
            }
            return true;
        }

        public static void Save()
        {
            if (_loadedKey == null)
                return;
            try
            {
                List<string> lines = new List<string>();
                lines.Add("# x|y|z|name  (Choose Your Bed saved spawn beds)");
                foreach (SavedBed b in Beds)
                    lines.Add(String.Format(CultureInfo.InvariantCulture, "{0}|{1}|{2}|{3}",
                        b.Pos.x, b.Pos.y, b.Pos.z, b.Name.Replace("|", "/")));
                File.WriteAllLines(FilePath(_loadedKey), lines.ToArray());
                MapPins.Dirty = true;
            }
            catch (Exception e)
            {
                ChooseYourBedPlugin.Log.LogWarning("Failed to save beds: " + e.Message);
            }
        }

        public static SavedBed Find(Vector3 pos)
        {
            foreach (SavedBed b in Beds)
                if (Vector3.Distance(b.Pos, pos) < 0.75f)
                    return b;
            return null;
        }

        public static void Register(Vector3 spawnPoint)
        {
            if (!EnsureLoaded())
                return;
            if (Find(spawnPoint) != null)
                return; // already saved (e.g. you respawn at the same bed)

            string biome = PrettyBiome(spawnPoint);
            int n = 1;
            foreach (SavedBed b in Beds)
                if (b.Name.StartsWith(biome + " bed"))
                    n++;

            Beds.Add(new SavedBed { Name = biome + " bed " + n, Pos = spawnPoint });

            int max = Mathf.Max(1, ChooseYourBedPlugin.MaxBeds.Value);
            while (Beds.Count > max)
                Beds.RemoveAt(0);

            Save();
            if (Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                    "Bed saved as \"" + Beds[Beds.Count - 1].Name + "\" (" + Beds.Count + " saved)");
        }

        public static bool Remove(Vector3 pos)
        {
            if (!EnsureLoaded())
                return false;
            SavedBed b = Find(pos);
            if (b == null)
                return false;
            Beds.Remove(b);
            Save();
            return true;
        }

        public static string PrettyBiome(Vector3 pos)
        {
            try
            {
                string b = Heightmap.FindBiome(pos).ToString();
                switch (b)
                {
                    case "BlackForest":
                        return "Black Forest";
                    case "DeepNorth":
                        return "Deep North";
                    case "AshLands":
                        return "Ashlands";
                    default:
                        return b;
                }
            }
            catch
            {
                return "Unknown";
            }
        }
    }
}
