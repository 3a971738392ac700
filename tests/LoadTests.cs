/*
 * Checks plugin startup against the config folder that Load creates for each test. A clean load
 * copies the packaged settings, writes the cfg with its defaults and installs 32 patches. A legacy
 * array file is rewritten into the current object form, and a backup of the old file is kept.
 * Settings that fail validation disable the plugin and leave no patch behind.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

public class LoadTests
{
    [Fact]
    public void LoadCopiesSettingsWritesConfigAndInstallsEveryPatch()
    {
        var plugin = GameHost.Load();
        Assert.Contains("Event system ready.", GameHost.Log.ToString());
        Assert.DoesNotContain("[Error", GameHost.Log.ToString());
        Assert.True(plugin.enabled);
        Assert.Equal(GameHost.Packaged, File.ReadAllText(Path.Combine(GameHost.Config, "ixrira.repo.events.json")));
        var cfg = File.ReadAllText(Path.Combine(GameHost.Config, "ixrira.repo.events.cfg"));
        Assert.Contains("[UI]", cfg);
        Assert.Contains("English = false", cfg);
        Assert.Contains("[Developer]", cfg);
        Assert.Contains("Enabled = false", cfg);
        // Counts only methods whose patch owners include the plugin's Harmony id.
        Assert.Equal(32, GameHost.PatchedMethods);
    }

    [Fact]
    public void LegacyArrayFileIsRewrittenWithBackup()
    {
        var legacy = "[{\"Id\":\"maxHp\",\"DeckCount\":7,\"WeightPerCard\":2.5},{\"Id\":\"heal\",\"DeckCount\":0,\"WeightPerCard\":1}]";
        GameHost.Load(settings: legacy);
        Assert.Contains("Event system ready.", GameHost.Log.ToString());
        var user = Path.Combine(GameHost.Config, "ixrira.repo.events.json");
        // The backup keeps the exact original text, and the rewrite starts from a DebuffPercent of
        // 95.
        Assert.Equal(legacy, File.ReadAllText(user + ".pre-attributes"));
        var rewritten = JObject.Parse(File.ReadAllText(user));
        Assert.Equal(95, (double)rewritten["DebuffPercent"]);
        var cards = (JArray)rewritten["Events"];
        Assert.Equal(18, cards.Count);
        var maxHp = (JObject)cards.First(card => (string)card["Id"] == "maxHp");
        // The legacy DeckCount and WeightPerCard of 7 and 2.5 are kept, while Amount and Permanent
        // come from the packaged maxHp card.
        Assert.Equal((7, 2.5, 2, true), ((int)maxHp["DeckCount"], (double)maxHp["WeightPerCard"], (int)maxHp["Amount"], (bool)maxHp["Permanent"]));
        Assert.Equal(0, (int)cards.First(card => (string)card["Id"] == "heal")["DeckCount"]);
    }

    [Fact]
    public void InvalidSettingsDisableThePluginWithNoPatchLeft()
    {
        var settings = JObject.Parse(GameHost.Packaged);
        // A DebuffPercent of 90 fails validation, and the load must then roll back every patch it
        // installed.
        settings["DebuffPercent"] = 90;
        var plugin = GameHost.Load(settings: settings.ToString());
        Assert.Contains("[Error  :IXRIRA R.E.P.O. Events] System.FormatException: DebuffPercent and BuffPercent must be between 0 and 100 and sum to 100.", GameHost.Log.ToString());
        Assert.DoesNotContain("Event system ready.", GameHost.Log.ToString());
        Assert.False(plugin.enabled);
        Assert.Equal(0, GameHost.PatchedMethods);
    }
}
