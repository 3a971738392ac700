/*
 * Runs the mod inside the GameHost stubs and checks run-level behaviour: saved permanent
 * selections, the main-menu odds panel, and the developer console. GameHost helpers such as Load,
 * Stage, Choose, EnterLevel and Finish move the stubbed game between scenes. Results are read from
 * Host.Screen, the log, the save file and player health.
 */
using System;
using System.IO;
using System.Linq;
using Stubs;
using UnityEngine;
using Xunit;
using static GameHost;

public class RunTests
{
    /// <summary>
    /// Enters a new level and picks heal, which is only used here to close the selection without
    /// adding a permanent stack.
    /// </summary>
    static void NextLevel()
    {
        RunManager.instance.ChangeLevel(LevelKind.Level);
        Host.Step();
        Choose("heal");
    }

    [Fact]
    public void SavedSelectionsComeBackAfterLoadingAndANewRunClearsThem()
    {
        Stage("maxHp");
        StatsManager.instance.SaveGame("slot");
        // The save file stores the permanent counts as JSON under their own key.
        Assert.Contains("\"ixriraEventSelectionsV1\":{\"maxHp\":1}", File.ReadAllText(Path.Combine(Config, "slot.es3")));
        RunManager.instance.ChangeLevel(LevelKind.MainMenu);
        Host.Step();
        SemiFunc.MenuActionSingleplayerGame("slot");
        Host.Step();
        NextLevel();
        Assert.Contains("Restored event selections: {\"maxHp\":1}", Log.ToString());
        // The base health of 100 plus one maxHp stack of 2 gives 102.
        Assert.Equal(102, Health.maxHealth);

        RunManager.instance.ChangeLevel(LevelKind.MainMenu);
        // Starting a run from an empty slot name clears the restored stacks.
        SemiFunc.MenuActionSingleplayerGame("");
        NextLevel();
        Assert.Equal(100, Health.maxHealth);

        StatsManager.instance.LoadGame("slot");
        Assert.ThrowsAny<Exception>(() => StatsManager.instance.LoadGame("missing"));
        // The test expects no stacks to be restored after loading the slot and then failing to
        // load a missing one.
        NextLevel();
        Assert.Equal(100, Health.maxHealth);
    }

    [Fact]
    public void EventsPanelListsOddsOnTheMainMenuOnly()
    {
        // Turns on English and sets heal's DeckCount to 0, so First Aid shows as disabled.
        Load("[UI]\nEnglish = true\n", Edit("heal", card => card["DeckCount"] = 0));
        Assert.Equal("[Events]", Host.Screen);
        Host.Click("Events");
        Host.Step();
        Host.Step();
        var lines = Host.Screen.Split('\n');
        // The 95/5 split here comes from the settings loaded by Load.
        Assert.Equal(new[] { "[Close]", "Events", "Per draw: debuff 95% / buff 5%" }, lines.Take(3));
        Assert.Equal(17, lines.Count(line => line.StartsWith("First slot ") && line.Contains("   Appears among three ")));
        // The status line sits two lines below the card's title.
        Assert.Equal("Disabled · 0%", lines[Array.IndexOf(lines, "First Aid  [Buff・Single stage]") + 2]);
        Assert.Contains("Sturdy Body  [Buff・Permanent]", lines);
        Host.Click("Close");
        Host.Step();
        Host.Step();
        Assert.Equal("[Events]", Host.Screen);
        EnterLevel();
        // The Events button appears only on the main menu and is gone once a level starts.
        Assert.DoesNotContain("[Events]", Host.Screen);
    }

    [Fact]
    public void F8OpensTheConsoleOnlyWhenEnabled()
    {
        // Loads without the Developer setting, so F8 must not open the console.
        Load();
        EnterLevel();
        Host.Press(KeyCode.F8);
        Host.Step();
        Assert.DoesNotContain("Developer", Host.Screen);
    }

    [Fact]
    public void ConsoleCommandsDoWhatTheySay()
    {
        Load(Developer);
        // Commands that change state are refused until a single-player stage is running.
        Assert.Contains("State-changing commands require a single-player stage.", RunCommand("draw"));
        EnterLevel();
        Assert.Contains("draw | apply ID | clear | stacks | add ID | reset | ranks | spawns | apex | odds", RunCommand("help"));
        Assert.Contains("Event odds written to BepInEx log.", RunCommand("odds"));
        Assert.Contains("maxHp (buff): first ", Log.ToString());
        Assert.Contains("Enemy tiers written to BepInEx log.", RunCommand("ranks"));
        Assert.Contains("Tier 3: Hunter", Log.ToString());
        Assert.Contains("Invalid arguments. Type help.", RunCommand("add"));
        // add accepts only permanent events, and heal is not one.
        Assert.Contains("Unknown permanent event.", RunCommand("add heal"));
        Assert.Contains("Unknown event ID.", RunCommand("apply nothing"));
        Assert.Contains("Unknown command. Type help.", RunCommand("jump"));
        Assert.Contains("Offer: ", RunCommand("draw"));
        Assert.Contains("Added maxHp", RunCommand("add maxHp"));
        // Runs stacks through the typed field and button rather than RunCommand.
        Host.Type("stacks");
        Host.Click("Run command");
        Host.Step();
        Assert.Contains("Permanent stacks written to BepInEx log.", Host.Screen);
        Assert.Contains("{\"maxHp\":1}", Log.ToString());
        Assert.Contains("Permanent stacks reset.", RunCommand("reset"));
        Assert.Contains("Selected apex", RunCommand("apex"));
        // After apex has been selected, no selection is open to force.
        Assert.Contains("Forced selection requires an open selection.", RunCommand("apply heal"));
        Finish();
        Assert.Contains("Apex replacements: 4/4.", RunCommand("spawns"));
        Assert.Contains("Enemy roster: Hunter x4", Log.ToString());
        Assert.Contains("Single-stage effect cleared.", RunCommand("clear"));
        Assert.Contains("No single-stage effect is active.", RunCommand("clear"));
        Assert.Contains("Permanent stacks written to BepInEx log.", RunCommand("stacks"));
        // After reset, the maxHp key stays in the stacks with a count of 0.
        Assert.Contains("{\"maxHp\":0}", Log.ToString());
    }
}
