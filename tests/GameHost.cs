using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Ixrira.Events;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using Stubs;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The host's part for the tests: loads the plugin into the stand-in game as BepInEx does and
/// plays it through Stubs.Host.
/// </summary>
static class GameHost
{
    public const string Developer = "[Developer]\nEnabled = true\n";
    public static StringWriter Log;
    public static string Config;
    public static Plugin Plugin;

    public static string Packaged => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "events.json"));

    public static int PatchedMethods => Harmony.GetAllPatchedMethods().Count(method => Harmony.GetPatchInfo(method).Owners.Contains("ixrira.repo.events"));

    public static Plugin Load(string cfg = null, string settings = null)
    {
        Host.Reset();
        Chainloader.PluginInfos.Clear();
        PhotonNetwork.LeaveRoom();
        PhotonNetwork.SentEvents.Clear();
        Config = Directory.CreateTempSubdirectory().FullName;
        Paths.ConfigPath = Application.persistentDataPath = Config;
        if (cfg != null)
            File.WriteAllText(Path.Combine(Config, "ixrira.repo.events.cfg"), cfg);
        if (settings != null)
            File.WriteAllText(Path.Combine(Config, "ixrira.repo.events.json"), settings);
        Log = new StringWriter();
        Console.SetOut(Log);
        var game = new GameObject("Game");
        game.AddComponent<GameManager>();
        game.AddComponent<RunManager>();
        game.AddComponent<StatsManager>();
        var loader = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(loader);
        Plugin = loader.AddComponent<Plugin>();
        RunManager.instance.ChangeLevel(LevelKind.MainMenu);
        Host.Step();
        return Plugin;
    }

    /// <summary>
    /// A new single-player run, then a level whose offer is open.
    /// </summary>
    public static void EnterLevel(bool newRun = true)
    {
        if (newRun)
            SemiFunc.MenuActionSingleplayerGame("");
        RunManager.instance.ChangeLevel(LevelKind.Level);
        Host.Step();
    }

    public static string RunCommand(string command)
    {
        if (!Host.Screen.Contains("IXRIRA / Developer (F8)"))
            Host.Press(KeyCode.F8);
        Host.Step();
        Host.Type(command);
        Host.Press(KeyCode.Return);
        Host.Step();
        return Host.Screen;
    }

    /// <summary>
    /// Commits a card through the console's apply, closes the console and steps until the level
    /// is generated and the plugin has applied its effects.
    /// </summary>
    public static void Choose(string id)
    {
        RunCommand("apply " + id);
        Host.Press(KeyCode.F8);
        Finish();
    }

    public static void Finish()
    {
        for (var i = 0; i < 20 && !SemiFunc.LevelGenDone(); i++)
            Host.Step();
        Host.Step();
        Host.Step();
    }

    public static PlayerHealth Health => PlayerController.instance.playerAvatarScript.playerHealth;

    /// <summary>
    /// Loads with the console on, enters a level of a new run and commits the card.
    /// </summary>
    public static void Stage(string id, string settings = null)
    {
        Load(Developer, settings);
        EnterLevel();
        Choose(id);
    }

    /// <summary>
    /// The packaged settings with one card changed.
    /// </summary>
    public static string Edit(string id, Action<JObject> change)
    {
        var settings = JObject.Parse(Packaged);
        change((JObject)settings["Events"].First(card => (string)card["Id"] == id));
        return settings.ToString();
    }

    public static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindFirstObjectByType<T>();

    public static T[] FindAll<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None);
}
