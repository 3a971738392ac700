// Stand-in for the game's own classes (global namespace), which cannot run here. Each member is
// one the plugin uses or patches, with a small body doing the plain thing its name says; a level
// builds a player, valuables, the map and HUD, and its EnemySetup coroutine spawns enemies.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

public enum LevelKind { MainMenu, Lobby, Shop, Arena, Level }

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    public int gameMode;

    void Awake() => instance = this;
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public LevelKind levelCurrent;
    public int levelsCompleted;

    void Awake()
    {
        instance = this;
        DontDestroyOnLoad(gameObject);
    }

    /// <summary>
    /// Leaving a level counts it as completed; the new level's scene is loaded and built.
    /// </summary>
    public void ChangeLevel(LevelKind level)
    {
        if (levelCurrent == LevelKind.Level)
            levelsCompleted++;
        levelCurrent = level;
        SceneManager.LoadScene(level.ToString());
        if (level == LevelKind.MainMenu)
            new GameObject("Menu").AddComponent<MenuManager>();
        else
            new GameObject("Level Generator").AddComponent<LevelGenerator>();
    }
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    SortedDictionary<string, Dictionary<string, int>> dictionaryOfDictionaries = new SortedDictionary<string, Dictionary<string, int>>
    {
        ["playerHealth"] = new Dictionary<string, int>()
    };

    void Awake() => instance = this;

    static string SavePath(string fileName) => Path.Combine(Application.persistentDataPath, fileName + ".es3");

    public void SaveGame(string fileName) => File.WriteAllText(SavePath(fileName), JsonConvert.SerializeObject(dictionaryOfDictionaries));

    /// <summary>
    /// Fills the dictionaries already held with the saved entries of the same keys.
    /// </summary>
    public void LoadGame(string fileName)
    {
        var saved = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, int>>>(File.ReadAllText(SavePath(fileName)));
        foreach (var pair in dictionaryOfDictionaries)
            if (saved.TryGetValue(pair.Key, out var values))
                foreach (var value in values)
                    pair.Value[value.Key] = value.Value;
    }

    public void SetPlayerHealth(string steamId, int health, bool setInShop) => dictionaryOfDictionaries["playerHealth"][steamId] = health;
}

public static class SemiFunc
{
    public static bool IsMultiplayer() => GameManager.instance.gameMode == 1;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static bool RunIsLevel() => RunManager.instance.levelCurrent == LevelKind.Level;
    public static bool RunIsShop() => RunManager.instance.levelCurrent == LevelKind.Shop;
    public static bool RunIsLobby() => RunManager.instance.levelCurrent == LevelKind.Lobby;
    public static bool RunIsArena() => RunManager.instance.levelCurrent == LevelKind.Arena;
    public static bool MenuLevel() => RunManager.instance.levelCurrent == LevelKind.MainMenu;
    public static bool LevelGenDone() => LevelGenerator.Instance && LevelGenerator.Instance.Generated;
    public static int RunGetLevelsCompleted() => RunManager.instance.levelsCompleted;
    public static void CursorUnlock(float time) => Cursor.lockState = CursorLockMode.None;
    public static bool MasterAndOwnerOnlyRPC(PhotonMessageInfo info, PhotonView photonView) => info.Sender != null && (info.Sender == PhotonNetwork.MasterClient || info.Sender == photonView.Owner);
    public static string PlayerGetSteamID(PlayerAvatar player) => player.steamID;

    public static void MenuActionSingleplayerGame(string saveFileName) => StartRun(0, saveFileName);
    public static void MenuActionHostGame(string saveFileName) => StartRun(1, saveFileName);

    static void StartRun(int gameMode, string saveFileName)
    {
        GameManager.instance.gameMode = gameMode;
        RunManager.instance.levelsCompleted = 0;
        if (!string.IsNullOrEmpty(saveFileName))
            StatsManager.instance.LoadGame(saveFileName);
        RunManager.instance.ChangeLevel(LevelKind.Lobby);
    }
}

public class PlayerAvatar : MonoBehaviour
{
    public PlayerHealth playerHealth;
    public string steamID = "local";
}

public class PlayerHealth : MonoBehaviour
{
    public int maxHealth = 100;
    public int health = 100;
    public bool healthSet;
    public PhotonView photonView;

    public void Heal(int healAmount, bool effect) => health = Mathf.Min(maxHealth, health + healAmount);

    public void Hurt(int damage, bool allowDeath, int enemyIndex, bool hurtFreeze) => health = Mathf.Max(0, health - damage);

    public void UpdateHealthRPC(int healthNew, int healthMax, bool effect, bool hurt, PhotonMessageInfo info)
    {
        health = healthNew;
        maxHealth = healthMax;
    }
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public PlayerAvatar playerAvatarScript;
    public float EnergyStart = 40f;
    public float EnergyCurrent = 40f;
    public float MoveSpeed = 2f, SprintSpeed = 5f, CrouchSpeed = 1f;
    public bool sprinting, crouching;
    public float speedCurrent;

    void Awake() => instance = this;

    void FixedUpdate() => speedCurrent = sprinting ? SprintSpeed : crouching ? CrouchSpeed : MoveSpeed;
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;

    void Awake()
    {
        Instance = this;
        StartCoroutine(Generate());
    }

    IEnumerator Generate()
    {
        var player = new GameObject("Player");
        var avatar = player.AddComponent<PlayerAvatar>();
        avatar.playerHealth = player.AddComponent<PlayerHealth>();
        avatar.playerHealth.photonView = player.AddComponent<PhotonView>();
        avatar.playerHealth.healthSet = true;
        player.AddComponent<PlayerController>().playerAvatarScript = avatar;
        var map = new GameObject("Map").AddComponent<Map>();
        map.ActiveParent = map.gameObject.AddChild("Map Parent");
        map.ActiveParent.SetActive(false);
        new GameObject("Map Tool").AddComponent<MapToolController>();
        var hud = new GameObject("HUD");
        hud.AddComponent<Canvas>();
        var levelUI = hud.AddComponent<LevelUI>();
        levelUI.textNumber = hud.AddChild("Level Number").AddComponent<TextMeshProUGUI>();
        levelUI.textMoon = hud.AddChild("Level Moon").AddComponent<TextMeshProUGUI>();
        if (RunManager.instance.levelCurrent == LevelKind.Level)
        {
            var round = new GameObject("Round Director").AddComponent<RoundDirector>();
            for (var i = 0; i < 3; i++)
            {
                var item = new GameObject("Valuable " + i);
                item.AddComponent<Rigidbody>().mass = 2f + i;
                item.AddComponent<PhysGrabObject>();
                item.AddComponent<PhysGrabObjectImpactDetector>().isValuable = true;
                item.AddComponent<ValuableObject>().DollarValueSetLogic();
            }
            new GameObject("Enemy Director").AddComponent<EnemyDirector>();
            var setup = EnemySetup();
            while (setup.MoveNext())
                yield return setup.Current;
            round.StartCoroutine(round.StartRound());
        }
        Generated = true;
    }

    IEnumerator EnemySetup()
    {
        var director = FindFirstObjectByType<EnemyDirector>();
        director.AmountSetup();
        yield return null;
        foreach (var setup in director.enemyList)
        {
            director.Spawn(setup);
            yield return null;
        }
    }
}

public class EnemySetup : ScriptableObject
{
    public List<PrefabRef> spawnObjects;
}

public class PrefabRef
{
    public GameObject Prefab;
}

public class EnemyDirector : MonoBehaviour
{
    static readonly GameObject Spinny = Enemy.Prefab("Spinny", typeof(EnemySpinny));
    static readonly GameObject Snatcher = Enemy.Prefab("Snatcher", typeof(EnemySnatcher));
    static readonly GameObject Hunter = Enemy.Prefab("Hunter", typeof(EnemyHunter));
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup> { Setup("Spinny", Spinny), Setup("Spinny Pair", Spinny, Spinny) };
    public List<EnemySetup> enemiesDifficulty2 = new List<EnemySetup> { Setup("Snatcher", Snatcher) };
    public List<EnemySetup> enemiesDifficulty3 = new List<EnemySetup> { Setup("Hunter", Hunter) };
    public EnemySetup[] debugEnemy;
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    public List<EnemySetup> enemyList = new List<EnemySetup>();
    public int amountCurve1Value, amountCurve2Value, amountCurve3Value;

    static EnemySetup Setup(string name, params GameObject[] prefabs)
        => new EnemySetup { name = name, spawnObjects = prefabs.Select(prefab => new PrefabRef { Prefab = prefab }).ToList() };

    /// <summary>
    /// Plans the enemies of a level: a number for each tier, then a setup for each slot.
    /// </summary>
    public void AmountSetup()
    {
        amountCurve3Value = RunManager.instance.levelsCompleted / 2;
        amountCurve2Value = 1;
        amountCurve1Value = 2;
        enemyList.Clear();
        foreach (var (tier, amount) in new[] { (enemiesDifficulty3, amountCurve3Value), (enemiesDifficulty2, amountCurve2Value), (enemiesDifficulty1, amountCurve1Value) })
            for (var i = 0; i < amount; i++)
                enemyList.Add(GetEnemy(tier));
    }

    public EnemySetup GetEnemy(List<EnemySetup> tier) => tier[enemyList.Count % tier.Count];

    public void Spawn(EnemySetup setup)
    {
        foreach (var entry in setup.spawnObjects)
        {
            var enemy = Instantiate(entry.Prefab).GetComponent<EnemyParent>();
            enemy.SpawnRPC();
            enemiesSpawned.Add(enemy);
        }
    }
}

public class EnemyParent : MonoBehaviour
{
    public void SpawnRPC() => GetComponent<EnemyHealth>().OnSpawn();
}

public class Enemy : MonoBehaviour
{
    public Sound soundHurt = new Sound(), soundLoop = new Sound();

    internal static GameObject Prefab(string name, System.Type kind)
        => GameObject.Prefab(name, typeof(EnemyParent), typeof(Enemy), typeof(EnemyHealth), typeof(NavMeshAgent), typeof(EnemyNavMeshAgent), typeof(EnemyVision), typeof(HurtCollider), kind);

    void Awake()
    {
        soundHurt.Source = gameObject.AddComponent<AudioSource>();
        soundLoop.Source = gameObject.AddComponent<AudioSource>();
        soundLoop.Source.loop = true;
    }
}

public class EnemyGnomeDirector : MonoBehaviour
{
}

public class EnemyBangDirector : MonoBehaviour
{
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    public int healthCurrent;

    void Awake() => healthCurrent = health;

    public void OnSpawn() => healthCurrent = health;
}

public class EnemyNavMeshAgent : MonoBehaviour
{
    public NavMeshAgent Agent;
    public float DefaultSpeed = 3f;

    void Awake() => Agent = GetComponent<NavMeshAgent>();

    void Update() => Agent.speed = DefaultSpeed;

    public void UpdateAgent(float speed, float acceleration) => Agent.speed = speed;

    public void OverrideAgent(float speed, float acceleration, float time) => Agent.speed = speed;
}

public class EnemyVision : MonoBehaviour
{
    public float VisionDistance = 12f, VisionDistanceClose = 4f, VisionDistanceCloseCrouch = 2f;
    public float playerDistance;
    public bool playerCrouching, seesPlayer;

    void Awake() => StartCoroutine(Vision());

    public IEnumerator Vision()
    {
        while (true)
        {
            seesPlayer = playerDistance <= (playerCrouching ? VisionDistanceCloseCrouch : Mathf.Max(VisionDistance, VisionDistanceClose));
            yield return null;
        }
    }
}

public class EnemyHunter : MonoBehaviour
{
    public float aimTimer;

    void Update() => StateAim();

    void StateAim() => aimTimer += Time.deltaTime;
}

public class EnemySnatcher : MonoBehaviour
{
    public int damage = 20;

    public void BackKickHitApply() => PlayerController.instance.playerAvatarScript.playerHealth.Hurt(damage, true, -1, false);

    public void FrontPunchHitApply() => PlayerController.instance.playerAvatarScript.playerHealth.Hurt(damage * 2, true, -1, false);
}

public class EnemySpinny : MonoBehaviour
{
    public int damage = 10;
    public bool touching;

    void Update()
    {
        if (!touching)
            return;
        touching = false;
        PlayerController.instance.playerAvatarScript.playerHealth.Hurt(damage, true, -1, false);
    }
}

public class HurtCollider : MonoBehaviour
{
    public int playerDamage = 10;
    public Enemy enemyHost;
    public PlayerAvatar playerCausingHurt;

    public void PlayerHurt(PlayerAvatar player) => player.playerHealth.Hurt(playerDamage, true, -1, false);
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public int haulGoalMax;
    public int extractionGoal;

    void Awake() => instance = this;

    public IEnumerator StartRound()
    {
        yield return null;
        StartRoundLogic((int)(haulGoalMax * 0.7f));
    }

    public void StartRoundLogic(int goal) => extractionGoal = goal;
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public float durability = 50f;
    public bool isValuable;

    public void BreakLight() => Break(0.05f * (100f - durability) / 100f);
    public void BreakMedium() => Break(0.15f * (100f - durability) / 100f);
    public void BreakHeavy() => Break(0.3f * (100f - durability) / 100f);

    void Break(float fraction)
    {
        var valuable = GetComponent<ValuableObject>();
        valuable.dollarValueCurrent -= valuable.dollarValueOriginal * fraction;
    }
}

public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public float massOriginal;
    public float massOverrideTimer;

    void Awake() => rb = GetComponent<Rigidbody>();

    public void OverrideTimersTick()
    {
        if (massOverrideTimer > 0f && (massOverrideTimer -= Time.deltaTime) <= 0f)
            rb.mass = massOriginal;
    }

    public void ResetMass() => rb.mass = massOriginal;
}

public class ValuableObject : MonoBehaviour
{
    public float dollarValueBase = 1000f;
    public bool dollarValueSet;
    public float dollarValueOriginal, dollarValueCurrent;
    public PhotonView photonView;

    public void DollarValueSetLogic()
    {
        if (dollarValueSet)
            return;
        dollarValueOriginal = dollarValueCurrent = dollarValueBase;
        dollarValueSet = true;
        GetComponent<PhysGrabObject>().massOriginal = GetComponent<Rigidbody>().mass;
        RoundDirector.instance.haulGoalMax += (int)dollarValueCurrent;
    }
}

public class Sound
{
    public AudioSource Source;
    public AudioLowPassLogic LowPassLogic;
    public float Volume = 0.5f;

    public AudioSource Play(Vector3 position, float volumeMultiplier, float falloffMultiplier, float offscreenVolumeMultiplier, float offscreenFalloffMultiplier)
    {
        Source.volume = Volume * volumeMultiplier;
        return Source;
    }

    public void PlayLoop(bool playing, float fadeInSpeed, float fadeOutSpeed, float pitchMultiplier)
        => Source.volume = playing ? Volume : 0f;
}

public class AudioLowPassLogic : MonoBehaviour
{
    public float Volume;
}

public class Map : MonoBehaviour
{
    public static Map Instance;
    public bool Active;
    public GameObject ActiveParent;

    void Awake() => Instance = this;

    public void ActiveSet(bool active)
    {
        Active = active;
        ActiveParent.SetActive(active);
    }
}

public class MapToolController : MonoBehaviour
{
    public static MapToolController instance;
    public bool Active;

    void Awake() => instance = this;

    void Update()
    {
        if (!Input.GetKeyDown(KeyCode.Tab))
            return;
        Active = !Active;
        Map.Instance.ActiveSet(Active);
    }
}

public class LevelUI : MonoBehaviour
{
    public static LevelUI instance;
    public TextMeshProUGUI textNumber, textMoon;

    void Awake() => instance = this;
}

public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    public MenuPage currentMenuPage;

    void Awake()
    {
        instance = this;
        currentMenuPage = gameObject.AddChild("Main Page").AddComponent<MenuPage>();
        currentMenuPage.gameObject.AddChild("Main Buttons").AddComponent<MenuPageMain>();
    }
}

public class MenuPage : MonoBehaviour
{
}

public class MenuPageMain : MonoBehaviour
{
    public static MenuPageMain instance;

    void Awake() => instance = this;
}
