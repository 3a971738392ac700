/*
 * Tests each card effect end to end: Stage loads the plugin with the console on, enters a level of
 * a new run and commits one card, and then the test reads the stubbed game objects the effect
 * should have changed. Several tests also run the console's clear command and step once to check
 * that native values come back. Expected numbers follow from the packaged settings, except where
 * Edit rewrites one card before loading. Tests share GameHost's static state, which Load resets.
 */
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Stubs;
using UnityEngine;
using UnityEngine.AI;
using Xunit;
using static GameHost;

public class EffectTests
{
    [Fact]
    public void MaxHpLowersMaximumAndCurrentAndTellsTheStatsStore()
    {
        // The card is edited to a non-permanent debuff of -30, so the expected maximum is 100 - 30
        // = 70, and current health is pulled down with it.
        Stage("maxHp", Edit("maxHp", card => { card["Attribute"] = "debuff"; card["Amount"] = -30; card["Permanent"] = false; }));
        Assert.Equal((70, 70), (Health.maxHealth, Health.health));
        // Saving and reading back the save file shows the stats store holds the lowered 70 as well
        // as the live component.
        StatsManager.instance.SaveGame("check");
        Assert.Contains("\"playerHealth\":{\"local\":70}", System.IO.File.ReadAllText(System.IO.Path.Combine(Config, "check.es3")));
        // A health update asking for 90 of 100 must not undo the effect, so both values stay at
        // 70.
        Health.UpdateHealthRPC(90, 100, false, false, default);
        Assert.Equal((70, 70), (Health.maxHealth, Health.health));
    }

    [Fact]
    public void MaxStaminaRaisesEnergyStart()
    {
        Stage("maxStamina");
        // Only the starting energy is raised, so the expected current energy of 40 differs from
        // the new start of 60.
        Assert.Equal((60f, 40f), (PlayerController.instance.EnergyStart, PlayerController.instance.EnergyCurrent));
    }

    [Fact]
    public void MoveSpeedScalesTheSpeedsFixedUpdateReads()
    {
        Stage("moveSpeed");
        // Sprinting is set before the step so the effect is checked on the speed that the fixed
        // update reads while sprinting.
        PlayerController.instance.sprinting = true;
        Host.Step();
        Assert.Equal(6f, PlayerController.instance.speedCurrent, 4);
    }

    [Fact]
    public void HealHealsOnceCappedAtMaximum()
    {
        // Steps three frames in the level before choosing, so the heal is applied once at commit
        // time and not as part of level entry.
        Load(Developer);
        EnterLevel();
        for (var i = 0; i < 3; i++)
            Host.Step();
        Health.health = 90;
        Choose("heal");
        Assert.Equal(100, Health.health);
        // Lowering health and stepping again checks that the heal does not repeat on later frames:
        // health stays at 50.
        Health.health = 50;
        Host.Step();
        Assert.Equal(50, Health.health);
    }

    [Fact]
    public void HealScaleScalesHeals()
    {
        Stage("healScale");
        Health.health = 10;
        // A heal of 10 from 10 health ends at 25, so the card scales this heal to 15, which is 1.5
        // times.
        Health.Heal(10, true);
        Assert.Equal(25, Health.health);
    }

    [Fact]
    public void EnemyHpRaisesSpawnedEnemiesAndClampsWhenCleared()
    {
        Stage("enemyHp");
        var enemies = FindAll<EnemyHealth>();
        Assert.NotEmpty(enemies);
        // Every spawned enemy gets both fields at 150, which is 1.5 times the 100 restored after
        // clear.
        Assert.All(enemies, enemy => Assert.Equal((150, 150), (enemy.health, enemy.healthCurrent)));
        Assert.Contains("Single-stage effect cleared.", RunCommand("clear"));
        Host.Step();
        Assert.All(enemies, enemy => Assert.Equal((100, 100), (enemy.health, enemy.healthCurrent)));
    }

    [Fact]
    public void EnemySpeedScalesAgentSpeedAndKeepsNativeForRestore()
    {
        Stage("enemySpeed");
        var enemy = Find<EnemyNavMeshAgent>();
        // The agent speed is 3.9 at first, and a later UpdateAgent of 5 gives 6.5, so the factor
        // is 1.3. After clear, the agent's speed becomes the 5 last passed in.
        Assert.Equal(3.9f, enemy.Agent.speed, 4);
        enemy.UpdateAgent(5f, 1f);
        Assert.Equal(6.5f, enemy.Agent.speed, 4);
        enemy.enabled = false;
        RunCommand("clear");
        Host.Step();
        Assert.Equal(5f, enemy.Agent.speed, 4);
    }

    [Fact]
    public void EnemyVisionWidensTheDistancesVisionReads()
    {
        Stage("enemyVision");
        var vision = Find<EnemyVision>();
        // A player at distance 17 is seen with the card on, but crouching at that same distance is
        // not.
        vision.playerDistance = 17f;
        Host.Step();
        Assert.True(vision.seesPlayer);
        vision.playerCrouching = true;
        Host.Step();
        Assert.False(vision.seesPlayer);
    }

    [Fact]
    public void ApexReplacesPlannedEnemiesKeepingGroupSizes()
    {
        Stage("apex");
        var enemies = FindAll<EnemyParent>();
        Assert.Equal(4, enemies.Length);
        Assert.All(enemies, enemy => Assert.NotNull(enemy.GetComponent<EnemyHunter>()));
        // The log line confirms each of the 4 planned enemies was replaced while group sizes
        // stayed the same, giving four parents that all carry a hunter component.
        Assert.Contains("Enemy slots: 4 replaced of 4 planned enemies", Log.ToString());
    }

    [Fact]
    public void ApexIsSkippedWithASpawnConfigPlugin()
    {
        Load(Developer);
        // Registers a plugin whose id names a spawn configuration, so the card must log its skip
        // message and add no hunter.
        Chainloader.PluginInfos["someone.SpawnConfig"] = new PluginInfo { Metadata = new BepInPlugin("someone.SpawnConfig", "Spawn Config", "1.0") };
        EnterLevel();
        Choose("apex");
        Assert.Contains("Apex skipped: another spawn configuration plugin is active.", Log.ToString());
        Assert.Empty(FindAll<EnemyHunter>());
    }

    [Fact]
    public void EnemyAttackScalesEnemyDamageButNotPlayerHazards()
    {
        Stage("enemyAttack");
        Find<EnemySnatcher>().BackKickHitApply();
        // Health drops by 30, then 15, then 15 for the three enemy sources. A collider with
        // playerCausingHurt set then costs 10, and the card does not scale that hurt.
        Assert.Equal(70, Health.health);
        Find<EnemySpinny>().touching = true;
        Host.Step();
        Assert.Equal(55, Health.health);
        var avatar = PlayerController.instance.playerAvatarScript;
        Find<EnemyParent>().GetComponent<HurtCollider>().PlayerHurt(avatar);
        Assert.Equal(40, Health.health);
        var hazard = new GameObject("Grenade").AddComponent<HurtCollider>();
        hazard.playerCausingHurt = avatar;
        hazard.PlayerHurt(avatar);
        Assert.Equal(30, Health.health);
    }

    [Fact]
    public void MapJamKeepsTheMapHiddenUntilCleared()
    {
        Stage("mapJam");
        Host.Press(KeyCode.Tab);
        Host.Step();
        // After Tab the map counts as active, but its parent object stays hidden until the effect
        // is cleared.
        Assert.True(Map.Instance.Active);
        Assert.False(Map.Instance.ActiveParent.activeSelf);
        RunCommand("clear");
        Host.Step();
        Assert.True(Map.Instance.ActiveParent.activeSelf);
    }

    [Fact]
    public void HunterAimRunsTheAimClockFaster()
    {
        Stage("hunterAim");
        var director = Find<EnemyDirector>();
        director.Spawn(director.enemiesDifficulty3[0]);
        var hunter = Find<EnemyHunter>();
        Host.Step(0.25f);
        // A quarter second of stepping brings the aim timer to 0.5, so the clock runs at twice
        // real time.
        Assert.Equal(0.5f, hunter.aimTimer, 4);
    }

    [Fact]
    public void QuotaRaisesTheGoalCappedAtTheHaul()
    {
        // Amount 50 raises the goal, and the result is capped at the haul maximum, so both the
        // goal and the maximum read 3000.
        Stage("quota", Edit("quota", card => card["Amount"] = 50));
        Assert.Equal(3000, RoundDirector.instance.haulGoalMax);
        Assert.Equal(3000, RoundDirector.instance.extractionGoal);
    }

    [Fact]
    public void EnemyAudioQuietsEnemyOneShotsAndLoops()
    {
        Stage("enemyAudio");
        var enemy = Find<Enemy>();
        Assert.Equal(0.25f, enemy.soundHurt.Play(default, 1f, 1f, 1f, 1f).volume, 4);
        enemy.soundLoop.PlayLoop(true, 1f, 1f, 1f);
        Assert.Equal(0.25f, enemy.soundLoop.Source.volume, 4);
        var other = new Sound { Source = new GameObject("Radio").AddComponent<AudioSource>() };
        // Enemy sounds play at 0.25 while a non-enemy sound with the same arguments plays at 0.5,
        // so only enemy one-shots and loops are halved.
        Assert.Equal(0.5f, other.Play(default, 1f, 1f, 1f, 1f).volume, 4);
    }

    [Fact]
    public void TreasureMassScalesValuablesAndRestoresNative()
    {
        Stage("treasureMass");
        var item = Find<PhysGrabObject>();
        Assert.Equal(3f, item.rb.mass, 4);
        // ResetMass keeps the scaled 3, so the native mass of 2 is held apart from the Rigidbody
        // and comes back only on clear.
        item.ResetMass();
        Assert.Equal(3f, item.rb.mass, 4);
        RunCommand("clear");
        Host.Step();
        Assert.Equal(2f, item.rb.mass, 4);
    }

    [Fact]
    public void TreasureValueLowersAppraisedAndNewValuablesAndTheHaul()
    {
        Stage("treasureValue");
        Assert.All(FindAll<ValuableObject>(), item => Assert.Equal((700f, 700f), (item.dollarValueOriginal, item.dollarValueCurrent)));
        Assert.Equal(2100, RoundDirector.instance.haulGoalMax);
        var fresh = new GameObject("New valuable");
        fresh.AddComponent<Rigidbody>();
        fresh.AddComponent<PhysGrabObject>();
        var valuable = fresh.AddComponent<ValuableObject>();
        // A valuable created after the card is committed gets the same lowered 700 from its own
        // value setup.
        valuable.DollarValueSetLogic();
        Assert.Equal(700f, valuable.dollarValueCurrent);
    }

    [Fact]
    public void DurabilityMakesValuablesBreakMore()
    {
        Stage("durability");
        var detector = Find<PhysGrabObjectImpactDetector>();
        detector.BreakHeavy();
        // One heavy break leaves 775 in value, so the card makes breaking take more than it would
        // without it.
        Assert.Equal(775f, detector.GetComponent<ValuableObject>().dollarValueCurrent, 2);
    }

    [Fact]
    public void ExtraSlotsAddTierOneEnemies()
    {
        Stage("extraSlots");
        // The first-tier curve value is 3, and the level ends up with 6 enemy parents in all.
        Assert.Equal(3, Find<EnemyDirector>().amountCurve1Value);
        Assert.Equal(6, FindAll<EnemyParent>().Length);
    }
}
