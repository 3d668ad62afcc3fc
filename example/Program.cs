// The start: plays the part of BepInEx and of the game's loop for the plug-in. It builds the game's
// objects, adds the plug-in the way BepInEx does, starts the game, then reads one command a line
// (see the README) and runs frames after each: the game's update, the plug-in's Update, and OnGUI
// for the pending input event and for a repaint.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using ChooseYourBed;
using UnityEngine;
using UnityEngine.Rendering;

public static class Program
{
    public static void Main(string[] args)
    {
        // The host is disposed once Run returns, at end of input or after quit, which destroys the
        // beds, world, player and plug-in objects.
        using var host = new Host(args);
        host.Run(System.Console.In);
    }
}

public sealed class Host : IDisposable
{
    public const float FrameTime = 0.1f;
    /// <summary>
    /// This one id serves as both the ZDOMan session id and the ZRoutedRpc peer id. Every bed's
    /// ZDOID therefore has UserID 1, and a routed call to peer 1 is handled in this process instead
    /// of being printed.
    /// </summary>
    const long PeerId = 1;

    // An input event for one GUI pass, with the button that a click lands on and the typed text.
    sealed class Pending
    {
        public Event Event;
        /// <summary>
        /// -1 means no button is clicked. Otherwise it is an index into the buttons of the last
        /// repaint, in drawing order.
        /// </summary>
        public int Click = -1;
        public string Typed;
    }

    readonly bool m_server;
    /// <summary>
    /// This stays null unless --raft is given. Frame invokes it with the player right after a
    /// respawn.
    /// </summary>
    readonly MethodInfo m_raftMove;
    /// <summary>
    /// m_playerObject, like m_player, stays null in a --server run.
    /// </summary>
    readonly GameObject m_world, m_playerObject, m_manager;
    readonly Player m_player;
    readonly Dictionary<string, Bed> m_beds = new Dictionary<string, Bed>();
    readonly Queue<Pending> m_pending = new Queue<Pending>();
    /// <summary>
    /// These are the items the last repaint drew. Each client frame replaces the list, and both
    /// Click and the screen command read it. In a server run it stays empty.
    /// </summary>
    List<Drawn> m_screen = new List<Drawn>();
    /// <summary>
    /// Set by mouse, scroll, drag and click, then stamped onto every GUI event in Pass.
    /// </summary>
    Vector2 m_pointer;

    public Host(params string[] args)
    {
        string world = "Example", dir = ".";
        long playerId = 1;
        bool raft = false;
        // An option that takes a value consumes the next argument through ++i. If that value is
        // missing, the indexing throws; an unknown option throws ArgumentException.
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--server": m_server = true; break;
                case "--raft": raft = true; break;
                case "--world": world = args[++i]; break;
                case "--player": playerId = long.Parse(args[++i], CultureInfo.InvariantCulture); break;
                case "--dir": dir = args[++i]; break;
                default: throw new ArgumentException("Unknown option " + args[i]);
            }
        }
        // This must be set before the plug-in is added below, because the BaseUnityPlugin
        // constructor builds its config file path from Paths.ConfigPath.
        Paths.ConfigPath = Path.Combine(dir, "BepInEx", "config");
        // A --server run reports the Null graphics device, as a headless process does; a client
        // run reports Direct3D11.
        SystemInfo.graphicsDeviceType = m_server ? GraphicsDeviceType.Null : GraphicsDeviceType.Direct3D11;
        if (raft)
            m_raftMove = Assembly.Load("DynamicLocations").GetType("DynamicLocations.Controllers.PlayerSpawnController").GetMethod("MovePlayerToSpawnPoint");

        // Both constructors set their static instance. They must come before any ZNetView is
        // added, because its Awake asks ZDOMan.instance for a new ZDO.
        new ZDOMan(PeerId);
        new ZRoutedRpc(PeerId);
        m_world = new GameObject();
        // The world name is set before Start, since Game.Start prints it; ZNet.GetWorldUID is also
        // hashed from it.
        m_world.AddComponent<ZNet>().m_worldName = world;
        m_world.AddComponent<Game>().m_playerProfile = new PlayerProfile(playerId);
        m_world.AddComponent<ZoneSystem>();
        // A server run has no minimap, camera or player. Commands that use m_player, such as
        // sleep, die and walk, then fail.
        if (!m_server)
        {
            m_world.AddComponent<Minimap>();
            m_world.AddComponent<GameCamera>();
            m_playerObject = new GameObject();
            // The player starts on the start location's icon, which is (-20, 0, 20) in this world.
            ZoneSystem.instance.GetLocationIcon(Game.instance.m_StartLocation, out m_playerObject.transform.position);
            m_player = m_playerObject.AddComponent<Player>();
        }
        m_manager = new GameObject();
        // The plug-in is added only after the world and player exist. Its constructor reads its
        // config file from Paths.ConfigPath at this point.
        m_manager.AddComponent<ChooseYourBedPlugin>();
        // Start reaches the world's components only after the plug-in has been added.
        m_world.SendMessage("Start");
        // One frame runs now so that m_screen holds a first repaint before any click command is
        // read.
        Frame();
    }

    public void Run(TextReader input)
    {
        string line;
        // The loop stops at end of input or when Command returns false for quit.
        while ((line = input.ReadLine()) != null && Command(line)) { }
    }

    // Runs one command and the frames after it; false once the command is quit.
    public bool Command(string line)
    {
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Blank lines and lines starting with # run no frames at all.
        if (w.Length == 0 || w[0].StartsWith("#")) return true;
        int frames = 3;
        switch (w[0])
        {
            case "quit":
                return false;
            case "bed":
                // The form is "bed NAME X Z [mine] [other] [raft]". The bed stands at height 0.
                AddBed(w[1], new Vector3(Number(w[2]), 0f, Number(w[3])), w.Skip(4).ToArray());
                break;
            case "sleep":
                m_beds[w[1]].Interact(m_player);
                break;
            case "hover":
                Print(m_beds[w[1]].GetHoverText());
                break;
            case "move":
            {
                var bed = m_beds[w[1]];
                bed.transform.position = new Vector3(Number(w[2]), 0f, Number(w[3]));
                // Both the transform and the ZDO are moved. Game.FindSpawnPoint and the raft move
                // read ZDO positions, while Bed.GetSpawnPoint reads the transform.
                bed.GetComponent<ZNetView>().GetZDO().SetPosition(bed.transform.position);
                break;
            }
            case "gone":
                // The bed vanishes without telling the game, so a spawn point set on it survives
                // until FindSpawnPoint misses it.
                m_beds[w[1]].GetComponent<ZNetView>().Destroy();
                m_beds.Remove(w[1]);
                break;
            case "destroy":
                // Unlike gone, this first asks the game to drop a custom spawn point within 1 m of
                // the bed's spawn point.
                m_beds[w[1]].DestroyInView();
                m_beds.Remove(w[1]);
                break;
            case "die":
                m_player.OnDeath();
                break;
            case "walk":
                m_player.transform.position = new Vector3(Number(w[1]), 0f, Number(w[2]));
                break;
            case "key":
                // Key names are matched case-insensitively. Frame puts the key into Input.Pressed
                // for that one frame.
                Queue(new Event(EventType.KeyDown) { keyCode = Enum.Parse<KeyCode>(w[1], true) });
                break;
            case "click":
                // A trailing number selects the N-th match. For example, "click Sleep 2" gives
                // text "Sleep" and n 2, while "click 3" has only two words, so it clicks text "3"
                // with n 1.
                bool counted = w.Length > 2 && int.TryParse(w[^1], out _);
                Click(string.Join(" ", w.Skip(1).Take(w.Length - (counted ? 2 : 1))), counted ? int.Parse(w[^1]) : 1);
                break;
            case "type":
                // Everything after "type " is used: "type hello world" types "hello world", and a
                // bare "type" types "".
                Queue(new Event(EventType.KeyDown), typed: line.Trim().Length > 4 ? line.Trim().Substring(5) : "");
                break;
            case "mouse":
                m_pointer = new Vector2(Number(w[1]), Number(w[2]));
                Queue(new Event(EventType.MouseMove));
                break;
            case "scroll":
                m_pointer = new Vector2(Number(w[1]), Number(w[2]));
                // The word up gives a wheel delta of -1, and any other word gives +1.
                Queue(new Event(EventType.ScrollWheel) { delta = new Vector2(0f, w[3] == "up" ? -1f : 1f) });
                break;
            case "drag":
                var delta = new Vector2(Number(w[1]), Number(w[2]));
                // The three events are queued before any frame runs, so down, drag and up all
                // reach the GUI at the moved pointer. For example, from (100,100), "drag 10 -5"
                // delivers all three at (110,95), with a drag delta of (10,-5).
                Queue(new Event(EventType.MouseDown) { button = 0 });
                m_pointer = new Vector2(m_pointer.x + delta.x, m_pointer.y + delta.y);
                Queue(new Event(EventType.MouseDrag) { delta = delta });
                Queue(new Event(EventType.MouseUp));
                break;
            case "wait":
                // With FrameTime 0.1, "wait 2" runs Math.Round(2 / 0.1) = 20 frames. "wait 0"
                // gives 0, which the line after the switch raises to at least 1.
                frames = (int)Math.Round(Number(w[1]) / FrameTime);
                break;
            case "screen":
                foreach (var d in m_screen) Print(Describe(d));
                break;
            case "pins":
                foreach (var pin in Minimap.instance.Pins) Print(pin.m_type + " pin \"" + pin.m_name + "\" at " + pin.m_pos);
                break;
            case "status":
                Print(Status());
                break;
            case "rpc":
                // Everything after the name is passed as one string parameter. A handler
                // registered with any other parameter type fails its cast.
                ZRoutedRpc.instance.HandleRoutedRPC(long.Parse(w[1], CultureInfo.InvariantCulture), w[2], string.Join(" ", w.Skip(3)));
                break;
            default:
                Print("Unknown command: " + w[0]);
                break;
        }
        // Each frame takes one queued event, so every event gets a frame and one plain frame
        // follows. A drag queues 3 events and so runs at least 4 frames.
        frames = Math.Max(frames, m_pending.Count + 1);
        for (int i = 0; i < frames; i++) Frame();
        return true;
    }

    void AddBed(string name, Vector3 position, string[] options)
    {
        var go = new GameObject();
        go.transform.position = position;
        ZDO zdo = go.AddComponent<ZNetView>().GetZDO();
        long me = Game.instance.GetPlayerProfile().GetPlayerID();
        // With "mine" the owner is this player's id. With "other" it is that id + 1, which Bed
        // treats as someone else's. With neither, the owner stays 0, which means unclaimed.
        if (options.Contains("mine")) zdo.Set("owner", me);
        if (options.Contains("other")) zdo.Set("owner", me + 1);
        // The stable hash of the bed's name becomes its persistent id, which the DynamicLocations
        // move searches ZDOs for.
        if (options.Contains("raft")) zdo.Set("PersistentID", name.GetStableHashCode());
        // The ZNetView is added first so that Bed.Awake finds it. A repeated name replaces the
        // dictionary entry, and the earlier bed stays in the world with no name to reach it.
        m_beds[name] = go.AddComponent<Bed>();
        // The id prints as UserID:ID, for example 1:1 for the first ZDO created.
        Print("Bed " + name + " appears at " + position + ", id " + zdo.m_uid.UserID + ":" + zdo.m_uid.ID + ".");
    }

    // The event reaches the GUI where the pointer is when its frame comes.
    void Queue(Event e, int click = -1, string typed = null)
    {
        m_pending.Enqueue(new Pending { Event = e, Click = click, Typed = typed });
    }

    // A click on the N-th button of the last repaint whose text is the text, or else contains it.
    void Click(string text, int n)
    {
        // An exact text match wins. A substring match is tried only when no button's text equals
        // the text.
        var buttons = m_screen.Where(d => d.Kind == "Button").ToList();
        var hits = buttons.Where(d => d.Text == text).ToList();
        if (hits.Count == 0) hits = buttons.Where(d => d.Text.Contains(text)).ToList();
        // When there are too few matches, nothing is queued, but the command's frames still run.
        if (hits.Count < n)
        {
            Print("No button \"" + text + "\" on the screen.");
            return;
        }
        // The pointer goes to the button's centre: a rect at (10,20) sized 100x30 gives (60,35).
        if (hits[n - 1].Rect is Rect r) m_pointer = new Vector2(r.x + r.width / 2f, r.y + r.height / 2f);
        // The index counts among all buttons of the repaint, not among the matches.
        Queue(new Event(EventType.MouseUp), buttons.IndexOf(hits[n - 1]));
    }

    void Frame()
    {
        // Each frame lasts exactly FrameTime, and unscaledTime adds up across frames.
        Time.deltaTime = FrameTime;
        Time.unscaledTime += FrameTime;
        // With nothing pending, the GUI gets a Layout pass.
        var pending = m_pending.Count > 0 ? m_pending.Dequeue() : new Pending { Event = new Event(EventType.Layout) };
        // Input.Pressed is cleared at the end of the frame, so a typed key reads as pressed in
        // exactly one frame.
        if (pending.Event.type == EventType.KeyDown) Input.Pressed.Add(pending.Event.keyCode);

        // This is read before the game's Update, because that Update is where a requested respawn
        // happens.
        bool wasDead = m_player != null && m_player.IsDead();
        m_world.SendMessage("Update");
        if (m_player != null) m_playerObject.SendMessage("Update");
        // The raft move runs only in the frame in which the player came back to life.
        if (wasDead && !m_player.IsDead() && m_raftMove != null) m_raftMove.Invoke(null, new object[] { m_player });
        // The plug-in's Update runs after the game's and the player's in every frame.
        m_manager.SendMessage("Update");

        if (!m_server)
        {
            GUIPass.Click = pending.Click;
            GUIPass.Typed = pending.Typed;
            Pass(pending.Event);
            // The click and the typed text are cleared before the repaint so that the repaint pass
            // does not act on them a second time.
            GUIPass.Click = -1;
            GUIPass.Typed = null;
            Pass(new Event(EventType.Repaint));
            // The list is copied so that the next GUIPass cannot change the saved screen.
            m_screen = new List<Drawn>(GUIPass.Drawn);
        }
        Input.Pressed.Clear();
    }

    void Pass(Event e)
    {
        // The pointer is read when the pass runs, not when the event was queued.
        e.mousePosition = m_pointer;
        GUIPass.Begin(e);
        m_manager.SendMessage("OnGUI");
    }

    string Status()
    {
        if (m_player == null) return "No local player (dedicated server).";
        var profile = Game.instance.GetPlayerProfile();
        string spawn = "the start stones";
        if (profile.HaveCustomSpawnPoint())
        {
            var p = profile.GetCustomSpawnPoint();
            // This finds a bed whose spawn point lies within 1 m of the custom spawn point. When
            // none does, FirstOrDefault gives a default pair whose Key is null.
            var bed = m_beds.FirstOrDefault(b => Vector3.Distance(b.Value.GetSpawnPoint(), p) < 1f).Key;
            spawn = p + (bed != null ? " at bed " + bed : " (no bed there)");
        }
        // The cursor counts as free only when it is both unlocked and visible.
        return "Player: " + (m_player.IsDead() ? "dead" : "alive") + " at " + m_player.transform.position + "; spawn point: " + spawn
            + "; cursor: " + (ZCursor.LockState == CursorLockMode.None && ZCursor.Visible ? "free" : "locked") + ".";
    }

    static string Describe(Drawn d)
    {
        return d.Kind + (d.Text != null ? " \"" + d.Text.Replace("\n", "\\n") + "\"" : "") + (d.Rect is Rect r ? " at " + r : "")
            + (d.Texture != null ? " texture " + d.Texture.width + "x" + d.Texture.height : "") + (d.TexCoords is Rect t ? " showing " + t : "");
    }

    static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    static void Print(string text) => System.Console.WriteLine(text);

    // The world ends: every object of it is destroyed, as when the game quits.
    public void Dispose()
    {
        // Beds are destroyed first, then the world, the player and the plug-in objects.
        foreach (var bed in m_beds.Values) UnityEngine.Object.Destroy(bed.gameObject);
        UnityEngine.Object.Destroy(m_world);
        UnityEngine.Object.Destroy(m_playerObject);
        UnityEngine.Object.Destroy(m_manager);
    }
}
