// Stand-in for the game, Valheim (assembly_valheim.dll): a small world of beds, one local player
// and a world that this process hosts. Only the members that the plug-in and the example call.
// The methods the plug-in patches are real and are never inlined, so that Harmony can patch them.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Splatform;
using UnityEngine;

public static class StringExtensionMethods
{
    // The same number for the same text in every run (FNV-1a).
    public static int GetStableHashCode(this string str)
    {
        // This stub hashes with FNV-1a, unlike Valheim, whose GetStableHashCode uses another
        // algorithm. The numbers here therefore differ from the game's for the same text.
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str) { hash ^= c; hash *= 16777619; }
            return (int)hash;
        }
    }
}

namespace Splatform
{
    public struct PlatformUserID { }
}

public class MessageHud
{
    public enum MessageType { TopLeft, Center }
}

public class Humanoid : MonoBehaviour { }

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    bool m_dead;

    void Awake() => m_localPlayer = this;

    public bool IsDead() => m_dead;

    /// <summary>
    /// This stub prints the message to the console, unlike the game, which shows it on the message
    /// HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg) => System.Console.WriteLine("[" + type + " message] " + msg);

    // The player's own controls, read through ZInput every frame.
    void Update()
    {
        if (!m_dead && ZInput.GetButtonDown("Jump")) System.Console.WriteLine("The player jumps.");
    }

    public void OnDeath()
    {
        m_dead = true;
        Game.instance.GetPlayerProfile().SetDeathPoint(transform.position);
        System.Console.WriteLine("The player dies at " + transform.position + ".");
        Game.instance.RequestRespawn(10f, true);
    }

    public void Respawn(Vector3 point)
    {
        m_dead = false;
        transform.position = point;
        System.Console.WriteLine("The player respawns at " + point + ".");
    }
}

public class PlayerProfile
{
    readonly long m_playerID;
    bool m_haveCustomSpawnPoint, m_haveDeathPoint;
    Vector3 m_customSpawnPoint, m_deathPoint;

    public PlayerProfile(long playerID) { m_playerID = playerID; }

    public long GetPlayerID() => m_playerID;
    public bool HaveCustomSpawnPoint() => m_haveCustomSpawnPoint;
    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint;
    public void SetCustomSpawnPoint(Vector3 point) { m_customSpawnPoint = point; m_haveCustomSpawnPoint = true; }
    public void ClearCustomSpawnPoint() => m_haveCustomSpawnPoint = false;
    public bool HaveDeathPoint() => m_haveDeathPoint;
    public Vector3 GetDeathPoint() => m_deathPoint;
    public void SetDeathPoint(Vector3 point) { m_deathPoint = point; m_haveDeathPoint = true; }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public string m_StartLocation = "StartTemple";
    public PlayerProfile m_playerProfile;
    bool m_requestRespawn;
    bool m_respawnAfterDeath;

    void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() => System.Console.WriteLine("The game starts in world \"" + ZNet.instance.GetWorldName() + "\".");

    void Update() => UpdateRespawn(Time.deltaTime);

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    // The delay is not kept: the stand-in respawns as soon as it finds a spawn point.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestRespawn(float delay, bool afterDeath)
    {
        m_requestRespawn = true;
        m_respawnAfterDeath = afterDeath;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateRespawn(float dt)
    {
        if (!m_requestRespawn || !FindSpawnPoint(out Vector3 point)) return;
        m_requestRespawn = false;
        if (Player.m_localPlayer != null) Player.m_localPlayer.Respawn(point);
    }

    // The custom spawn point holds while a bed stands within 4 m of it; else it is cleared and the
    // next call, with none, answers the start stones.
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool FindSpawnPoint(out Vector3 point)
    {
        if (!m_playerProfile.HaveCustomSpawnPoint()) return ZoneSystem.instance.GetLocationIcon(m_StartLocation, out point);
        point = m_playerProfile.GetCustomSpawnPoint();
        // Beds are the only networked objects of this world.
        foreach (var zdo in ZDOMan.instance.m_objects.Values)
            if (Vector3.Distance(zdo.GetPosition(), point) < 4f) return true;
        m_playerProfile.ClearCustomSpawnPoint();
        if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Your bed is gone.");
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveCustomSpawnPoint(Vector3 point)
    {
        if (m_playerProfile.HaveCustomSpawnPoint() && Vector3.Distance(m_playerProfile.GetCustomSpawnPoint(), point) < 1f)
            m_playerProfile.ClearCustomSpawnPoint();
    }
}

public class Bed : MonoBehaviour
{
    ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() => m_nview = GetComponent<ZNetView>();

    public Vector3 GetSpawnPoint() => transform.position + Vector3.up * 0.5f;

    long GetOwner() => m_nview.GetZDO().GetLong("owner");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        long owner = GetOwner();
        return "Bed" + (owner == 0 ? " (unclaimed)" : owner == Game.instance.GetPlayerProfile().GetPlayerID() ? " (yours)" : " (someone else's)")
            + "\n[E] Sleep";
    }

    // Claims an unowned or own bed and makes it the player's spawn point.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human)
    {
        var player = (Player)human;
        var profile = Game.instance.GetPlayerProfile();
        long owner = GetOwner();
        if (owner != 0 && owner != profile.GetPlayerID())
        {
            player.Message(MessageHud.MessageType.Center, "This bed belongs to someone else.");
            return false;
        }
        m_nview.GetZDO().Set("owner", profile.GetPlayerID());
        profile.SetCustomSpawnPoint(GetSpawnPoint());
        player.Message(MessageHud.MessageType.Center, "Spawn point set.");
        return true;
    }

    // Destroyed in the player's view: the game drops a spawn point that was there.
    public void DestroyInView()
    {
        Game.instance.RemoveCustomSpawnPoint(GetSpawnPoint());
        m_nview.Destroy();
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public string m_worldName = "";

    void Awake() => instance = this;

    public string GetWorldName() => m_worldName;

    // The example always hosts its world: as a dedicated server, or as a client that is its own server.
    public bool IsServer() => true;

    public long GetWorldUID() => m_worldName.GetStableHashCode();
}

public class ZNetView : MonoBehaviour
{
    ZDO m_zdo;

    void Awake() => m_zdo = ZDOMan.instance.CreateNewZDO(transform.position);

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;

    // The object and its ZDO leave the world.
    public void Destroy()
    {
        ZDOMan.instance.DestroyZDO(m_zdo);
        m_zdo = null;
        UnityEngine.Object.Destroy(gameObject);
    }
}

public readonly record struct ZDOID(long UserID, uint ID);

public class ZDO
{
    public readonly ZDOID m_uid;
    Vector3 m_position;
    readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();

    public ZDO(ZDOID uid, Vector3 position) { m_uid = uid; m_position = position; }

    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public void Set(string name, int value) => m_ints[name.GetStableHashCode()] = value;
    public long GetLong(string name, long defaultValue = 0) => m_longs.TryGetValue(name.GetStableHashCode(), out long v) ? v : defaultValue;
    public void Set(string name, long value) => m_longs[name.GetStableHashCode()] = value;
}

// Every networked object of the world, on the server that this process is.
public class ZDOMan
{
    public static ZDOMan instance;
    public readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();
    readonly long m_sessionID;
    uint m_nextUid = 1;

    public ZDOMan(long sessionID) { instance = this; m_sessionID = sessionID; }

    public ZDO CreateNewZDO(Vector3 position)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position);
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out var zdo) ? zdo : null;
    public void DestroyZDO(ZDO zdo) => m_objects.Remove(zdo.m_uid);
}

// Remote calls by name. This process is the server; a call to another peer is printed.
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    readonly long m_id;
    readonly Dictionary<string, System.Action<long, object[]>> m_functions = new Dictionary<string, System.Action<long, object[]>>();

    public ZRoutedRpc(long id) { instance = this; m_id = id; }

    public void Register<T>(string name, System.Action<long, T> f) => m_functions[name] = (sender, p) => f(sender, (T)p[0]);
    public void Register<T, U, V>(string name, System.Action<long, T, U, V> f) => m_functions[name] = (sender, p) => f(sender, (T)p[0], (U)p[1], (V)p[2]);

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(m_id, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID == m_id) HandleRoutedRPC(m_id, methodName, parameters);
        else System.Console.WriteLine("RPC to peer " + targetPeerID + ": " + methodName + "(" + string.Join(", ", parameters) + ")");
    }

    // A call that arrived from a peer.
    public void HandleRoutedRPC(long sender, string methodName, params object[] parameters)
    {
        if (m_functions.TryGetValue(methodName, out var f)) f(sender, parameters);
    }
}

public class Heightmap
{
    public enum Biome { Meadows, BlackForest, Swamp, Plains, Ocean, DeepNorth, AshLands }

    // Rings around the world's middle.
    public static Biome FindBiome(Vector3 point)
    {
        // Biomes here are fixed rings by distance, unlike Valheim, where they come from the world
        // generator's noise and depend on the seed.
        float d = Vector3.Distance(new Vector3(point.x, 0f, point.z), Vector3.zero);
        if (d < 1500f) return Biome.Meadows;
        if (d < 3000f) return Biome.BlackForest;
        if (d < 4500f) return Biome.Swamp;
        if (d < 6000f) return Biome.Plains;
        if (d < 8000f) return Biome.Ocean;
        return point.z > 0f ? Biome.DeepNorth : Biome.AshLands;
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;

    void Awake() => instance = this;

    public bool GetLocationIcon(string name, out Vector3 pos)
    {
        // This stub gives one fixed point for any name, unlike the game, which looks up where the
        // named location was placed in the world.
        pos = new Vector3(-20f, 0f, 20f);
        return name == "StartTemple";
    }
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Bed }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
    }

    public static Minimap instance;
    public int m_textureSize = 256;
    public float m_pixelSize = 64f;
    public Texture2D m_mapTexture;
    Texture2D m_heightTexture, m_forestMaskTexture;
    BitArray m_explored, m_exploredOthers;
    readonly List<PinData> m_pins = new List<PinData>();

    public IReadOnlyList<PinData> Pins => m_pins;

    // Draws the made-up world: an island whose ground falls from 70 m in the middle to the sea
    // (30 m) 6 km out. The player has explored 3 km around the middle; others shared the east.
    void Awake()
    {
        instance = this;
        int n = m_textureSize;
        m_mapTexture = new Texture2D(n, n);
        m_heightTexture = new Texture2D(n, n);
        m_forestMaskTexture = new Texture2D(n, n);
        m_explored = new BitArray(n * n);
        m_exploredOthers = new BitArray(n * n);
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                var p = new Vector3((x - n / 2f) * m_pixelSize, 0f, (y - n / 2f) * m_pixelSize);
                float d = Vector3.Distance(p, Vector3.zero);
                var biome = Heightmap.FindBiome(p);
                m_mapTexture.SetPixel(x, y, BiomeColor(biome));
                m_heightTexture.SetPixel(x, y, new Color(70f - 40f * d / 6000f, 0f, 0f));
                m_forestMaskTexture.SetPixel(x, y, biome == Heightmap.Biome.BlackForest ? Color.white : Color.black);
                m_explored[y * n + x] = d < 3000f;
                m_exploredOthers[y * n + x] = p.x > 4000f && d < 8000f;
            }
    }

    static Color BiomeColor(Heightmap.Biome biome)
    {
        switch (biome)
        {
            case Heightmap.Biome.Meadows: return new Color(0.45f, 0.62f, 0.25f);
            case Heightmap.Biome.BlackForest: return new Color(0.25f, 0.38f, 0.18f);
            case Heightmap.Biome.Swamp: return new Color(0.40f, 0.33f, 0.22f);
            case Heightmap.Biome.Plains: return new Color(0.78f, 0.72f, 0.40f);
            default: return new Color(0.20f, 0.30f, 0.50f);
        }
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID, PlatformUserID author)
    {
        // This stub ignores save, isChecked, ownerID and author, unlike the game, which keeps them
        // on the pin.
        var pin = new PinData { m_name = name, m_type = type, m_pos = pos };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}

// The game's menu, console and chat are never open in the example.
public static class Menu
{
    public static bool IsVisible() => false;
}

public class Console
{
    public static bool IsVisible() => false;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool HasFocus() => false;
}

// The game's input: a button is a name bound to a key.
public static class ZInput
{
    static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode> { ["Jump"] = KeyCode.Space };

    static bool Button(string name) => s_buttons.TryGetValue(name, out var key) && Input.GetKeyDown(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => Button(name);
    /// <summary>
    /// GetButton and GetButtonUp are true only in the press frame here, unlike the game, where
    /// GetButton holds while the key is down and GetButtonUp fires on release.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => Button(name);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name) => Button(name);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);
    /// <summary>
    /// GetKey, GetKeyUp and GetMouseButton also answer only the press frame here, unlike Unity's
    /// held and released checks.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKey(KeyCode key) => Input.GetKeyDown(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyUp(KeyCode key) => Input.GetKeyDown(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetMouseButtonDown(int button) => Input.GetKeyDown(KeyCode.Mouse0 + button);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetMouseButton(int button) => Input.GetKeyDown(KeyCode.Mouse0 + button);
}

public static class ZCursor
{
    public static CursorLockMode LockState;
    public static bool Visible;
    public static void Show() => Visible = true;
}

public class GameCamera : MonoBehaviour
{
    void Update() => UpdateMouseCapture();

    // Locks and hides the cursor for the game's own controls.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateMouseCapture()
    {
        ZCursor.LockState = CursorLockMode.Locked;
        ZCursor.Visible = false;
    }
}
