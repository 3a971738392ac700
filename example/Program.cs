// The host's part: sets the config folder, loads the plugin as BepInEx does, and plays one
// single-player level of the stand-in game, printing what the plugin draws and changes.
using System;
using System.IO;
using System.Linq;
using Ixrira.Events;
using Stubs;
using UnityEngine;

// With an argument that folder is created if missing and reused across runs; without one each run
// gets a fresh temporary folder, so no earlier .cfg is read.
var config = args.Length > 0 ? Directory.CreateDirectory(args[0]).FullName : Directory.CreateTempSubdirectory("ixrira-events-").FullName;
// Must come before the plugin is added: BaseUnityPlugin's constructor builds its config path from
// ConfigPath, and StatsManager saves under persistentDataPath.
BepInEx.Paths.ConfigPath = Application.persistentDataPath = config;
Console.WriteLine("Config folder: " + config);

var game = new GameObject("Game");
game.AddComponent<GameManager>();
game.AddComponent<RunManager>();
game.AddComponent<StatsManager>();
var loader = new GameObject("BepInEx_Manager");
// Kept so that the scene loads in ChangeLevel do not destroy the plugin; RunManager's Awake keeps
// the Game object the same way.
UnityEngine.Object.DontDestroyOnLoad(loader);
loader.AddComponent<Plugin>();
RunManager.instance.ChangeLevel(LevelKind.MainMenu);
Host.Step();

SemiFunc.MenuActionSingleplayerGame("");
RunManager.instance.ChangeLevel(LevelKind.Level);
// AddComponent already ran LevelGenerator's Awake, but its Generate coroutine first advances in
// this Step: it builds the player, valuables and enemy director, plans the enemies and stops
// before spawning any.
Host.Step();
Console.WriteLine("\n--- Offer window ---\n" + Host.Screen + "\n");

// With no levels completed, AmountSetup lists Snatcher, Spinny Pair, Spinny (the list count modulo
// the tier's size picks each setup); this Step spawns the Snatcher.
Host.Step();
var player = PlayerController.instance;
var health = player.playerAvatarScript.playerHealth;
var valuables = UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsInactive.Include, FindObjectsSortMode.None);
string Player() => $"max HP {health.maxHealth}, HP {health.health}, stamina {player.EnergyStart}, speed {player.speedCurrent}";
string Valuables() => string.Join("; ", valuables.Select(item => $"{item.name} ${item.dollarValueCurrent} mass {item.GetComponent<Rigidbody>().mass}"));
var playerBefore = Player();
var valuablesBefore = Valuables();

Console.WriteLine("Pressing 1");
Host.Press(KeyCode.Alpha1);
// Keys are cleared after each Step, so the first loop step delivers the 1; the next steps spawn
// the remaining setups until Generate sets Generated, with 20 steps as a cap.
for (var i = 0; i < 20 && !SemiFunc.LevelGenDone(); i++)
    Host.Step();
// StartRound yields once before it sets the extraction goal, so one Step is not enough.
Host.Step();
foreach (var vision in UnityEngine.Object.FindObjectsByType<EnemyVision>(FindObjectsInactive.Include, FindObjectsSortMode.None))
    vision.playerDistance = 15f;
// Runs StartRoundLogic and each EnemyVision coroutine against the 15 m just set; with an unchanged
// 12 m vision distance, seesPlayer comes out false.
Host.Step();

Console.WriteLine("\n--- What the card changed ---");
Console.WriteLine("Player before: " + playerBefore);
Console.WriteLine("Player after:  " + Player());
Console.WriteLine("Valuables before: " + valuablesBefore);
Console.WriteLine("Valuables after:  " + Valuables());
foreach (var enemy in UnityEngine.Object.FindObjectsByType<EnemyParent>(FindObjectsInactive.Include, FindObjectsSortMode.None))
{
    var vision = enemy.GetComponent<EnemyVision>();
    Console.WriteLine($"Enemy {enemy.name}: HP {enemy.GetComponent<EnemyHealth>().health}/100, speed {enemy.GetComponent<UnityEngine.AI.NavMeshAgent>().speed}/{enemy.GetComponent<EnemyNavMeshAgent>().DefaultSpeed}, vision {vision.VisionDistance}, sees the player at 15 m: {vision.seesPlayer}");
}
var snatcher = UnityEngine.Object.FindFirstObjectByType<EnemySnatcher>();
if (snatcher)
{
    var before = health.health;
    // Applies the damage directly through PlayerHealth.Hurt, floored at 0: an unchanged 20 damage
    // takes 100 HP to 80.
    snatcher.BackKickHitApply();
    Console.WriteLine($"A snatcher's back kick (damage {snatcher.damage}): HP {before} -> {health.health}");
}
// Three 1000-dollar valuables give a haulGoalMax of 3000 and, if nothing changed them, a goal of
// 2100 (70 %, truncated).
Console.WriteLine($"Extraction goal {RoundDirector.instance.extractionGoal} of {RoundDirector.instance.haulGoalMax}");

Host.Press(KeyCode.Tab);
Host.Step();
Console.WriteLine($"\n--- Map tool out (map shown: {Map.Instance.ActiveParent.activeSelf}) ---\n" + Host.Screen);

Host.Press(KeyCode.F8);
Host.Step();
if (Host.Screen.Contains("Developer"))
{
    foreach (var command in new[] { "help", "stacks", "spawns" })
    {
        // Each command needs its own Step: the typed text and the Return press are consumed by
        // that Step's KeyDown and Repaint passes and then cleared.
        Host.Type(command);
        Host.Press(KeyCode.Return);
        Host.Step();
    }
    Console.WriteLine("\n--- Developer console ---\n" + Host.Screen);
}
else
    Console.WriteLine("\nF8: the developer console is off (Enabled = true under [Developer] in the .cfg turns it on).");

// Leaving the level raises levelsCompleted to 1 and destroys every root object not kept by
// DontDestroyOnLoad, the player and enemies included.
RunManager.instance.ChangeLevel(LevelKind.MainMenu);
Host.Step();
Console.WriteLine("\n--- Main menu ---\n" + Host.Screen);
