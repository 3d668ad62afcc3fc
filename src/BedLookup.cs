/*
 * Lets a client ask the server, over routed RPCs, whether each bed it has seen this session still
 * exists and where it is, then applies the answers. AskAll sends one RpcWhere request for each
 * stored bed whose ID is in BedStore.SessionIds. Server_Where parses the "user:id" string, looks
 * up that ZDO and replies to the sender with RpcAt, giving the position and whether the ZDO was
 * found. Client_At adds the ID to Gone or removes it, and moves the stored bed when it is more
 * than 4 units off. The Game.Start postfix resets this shared state and registers both handlers,
 * so it must run before any request is sent.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ChooseYourBed;

// Answers a question the client cannot answer for itself: is this bed still
// standing, and has it moved?
//
// The server looks in its own ZDOMan, which is authoritative and current.
public static class BedLookup
{
    public const string RpcWhere = "obdenia_bed_where";
    public const string RpcAt = "obdenia_bed_at";

    // Proof that the mod is running on the server and understands the request.
    public static bool ServerAnswered;

    // Asked for the beds you have seen THIS session only.
    //
    // Asking about every recorded bed would add one round trip per bed you have
    // ever seen, including beds from other worlds. Each request gets an answer
    // whether or not anything is wrong.
    public static void AskAll()
    {
        try
        {
            if (ZRoutedRpc.instance == null || !BedStore.EnsureLoaded()) return;
            foreach (var b in BedStore.Beds)
                if (!string.IsNullOrEmpty(b.Id) && BedStore.SessionIds.Contains(b.Id))
                    ZRoutedRpc.instance.InvokeRoutedRPC(RpcWhere, b.Id);
        }
        catch (Exception e)
        {
            ChooseYourBedPlugin.Log.LogWarning("Bed lookup request failed: " + e.Message);
        }
    }

    // Runs on the dedicated server, where ZDOMan holds the whole world.
    static void Server_Where(long sender, string id)
    {
        try
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
            // A null ID counts as empty. Anything that is not exactly two parts, a long and a
            // uint, gets no reply, so Gone stays unchanged for that ID.
            var parts = (id ?? "").Split(':');
            if (parts.Length == 2
                && long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long user)
                && uint.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out uint zid))
            {
                var zdo = ZDOMan.instance.GetZDO(new ZDOID(user, zid));
                // A missing ZDO still gets a reply, with Vector3.zero and found false, and the
                // client then marks the bed as gone.
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcAt, id,
                    zdo?.GetPosition() ?? Vector3.zero, zdo != null);
            }
        }
        catch (Exception e)
        {
            ChooseYourBedPlugin.Log.LogWarning("Bed lookup failed: " + e.Message);
        }
    }

    public static readonly HashSet<string> Gone = new();

    static void Client_At(long sender, string id, Vector3 pos, bool found)
    {
        try
        {
            // This is set before the stored bed is looked up, so an answer counts as proof even
            // when its ID is no longer stored.
            ServerAnswered = true;
            var b = BedStore.FindById(id);
            if (b == null) return;

            if (!found) { Gone.Add(id); return; }
            Gone.Remove(id);

            // Correct a stale saved position.
            if (Vector3.Distance(b.Pos, pos) > 4f)
            {
                // Only a shift of more than 4 units counts as a move. A bed saved at (0,0,0) and
                // reported at (10,0,0) logs 10 m and is stored at (10,0.5,0), while one reported
                // at (3,0,0) is left alone.
                ChooseYourBedPlugin.Log.LogInfo($"\"{b.Name}\" has moved " +
                    $"{Mathf.RoundToInt(Vector3.Distance(b.Pos, pos))} m since you last saw it.");
                BedStore.MoveTo(b, pos + Vector3.up * 0.5f);
                MapView.Invalidate();
                // If the respawn chooser is open, lay it out again.
                if (BedMenu.DeathMenuOpen) MapView.Prepare();
            }
        }
        catch (Exception e)
        {
            ChooseYourBedPlugin.Log.LogWarning("Bed lookup answer failed: " + e.Message);
        }
    }

    [HarmonyPatch(typeof(Game), "Start")]
    public static class RegisterPatch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            try
            {
                // Clearing this at every game start keeps the answer flag, gone marks and session
                // IDs from one world out of the next.
                BedLookup.ServerAnswered = false;
                BedLookup.Gone.Clear();
                BedStore.SessionIds.Clear();
                ZRoutedRpc.instance.Register<string>(RpcWhere, BedLookup.Server_Where);
                ZRoutedRpc.instance.Register<string, Vector3, bool>(RpcAt, BedLookup.Client_At);
            }
            catch (Exception e)
            {
                ChooseYourBedPlugin.Log.LogWarning("Could not set up bed lookups: " + e.Message);
            }
        }
    }
}
