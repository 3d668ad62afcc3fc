using System;
using System.IO;
using System.Linq;
using ChooseYourBed;
using HarmonyLib;
using Xunit;

// Harmony patches and the plug-in's statics live for the whole process: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The example's host in this process, in a folder of its own, with a player of its own; its
// printed lines are kept. Each starts with no patches, no menu open and no edit under way.
public sealed class Play : IDisposable
{
    static long s_players = 1000;
    readonly StringWriter m_out = new StringWriter();
    readonly TextWriter m_console = System.Console.Out;
    public readonly Host Host;
    public readonly string Dir;
    public readonly long Player;

    public Play(string config = null, string dir = null, long player = 0, params string[] args)
    {
        Dir = dir ?? Directory.CreateTempSubdirectory("cyb").FullName;
        Player = player != 0 ? player : ++s_players;
        if (config != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            File.WriteAllText(ConfigFile, "[General]\n" + config + "\n");
        }
        new Harmony(ChooseYourBedPlugin.GUID).UnpatchAll(ChooseYourBedPlugin.GUID);
        BedMenu.ManagerOpen = BedMenu.DeathMenuOpen = false;
        BedMenu.ResetEdit();
        System.Console.SetOut(m_out);
        Host = new Host(args.Concat(new[] { "--dir", Dir, "--player", Player.ToString() }).ToArray());
    }

    public string ConfigFile => Path.Combine(Dir, "BepInEx", "config", ChooseYourBedPlugin.GUID + ".cfg");
    public string BedFile => Path.Combine(Dir, "BepInEx", "config", "ChooseYourBed", "Example_" + Player + ".txt");
    public string Output => m_out.ToString();

    // Runs the commands, one a line, and answers what they printed.
    public string Run(string commands)
    {
        int from = m_out.GetStringBuilder().Length;
        foreach (var line in commands.Split('\n')) Host.Command(line);
        return m_out.ToString().Substring(from);
    }

    public void Dispose()
    {
        Host.Dispose();
        System.Console.SetOut(m_console);
    }
}
