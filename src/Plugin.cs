using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace Ixrira.Events
{
    /// <summary>
    /// Id serves as the plugin GUID, the Harmony owner id passed to UnpatchAll, and the stem of the
    /// preferences file under the BepInEx config folder.
    /// </summary>
    [BepInPlugin(Id, "IXRIRA R.E.P.O. Events", "0.5.1")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Sent as the first element of every event payload and set to true as a player custom
        /// property. Receivers drop payloads whose first element differs, and AllPlayersCompatible
        /// requires every active remote player to carry the property set to true.
        /// </summary>
        const string NetworkTag = "ixrira.events.v8";
        /// <summary>
        /// Snapshot events travel from the master to all other clients; vote events travel from
        /// clients to the master only.
        /// </summary>
        const byte SnapshotEvent = 171;
        const byte VoteEvent = 172;
        const string Id = "ixrira.repo.events";
        /// <summary>
        /// This key exists in StatsManager's save dictionary only between the prefix and the
        /// finalizer of SaveGame and LoadGame; both finalizers remove it again.
        /// </summary>
        const string SaveKey = "ixriraEventSelectionsV1";
        readonly System.Random random = new System.Random();
        readonly RunState run = new RunState();
        Photon.Realtime.Room networkRoom;
        /// <summary>
        /// networkMaster is the master actor number seen on the previous frame, or 0 outside a
        /// room. networkSerial counts the votes opened in the current room. localVote is the card
        /// index this client last voted for, or -1 for none, and it drives the highlighted card.
        /// </summary>
        int networkMaster, networkSerial, localVote = -1;
        /// <summary>
        /// Becomes true when the master changes while the room object stays the same. It remains
        /// true until the room itself changes, and while it is set, voting, snapshot handling and
        /// every effect gated on it are suspended.
        /// </summary>
        bool authorityChanged;
        /// <summary>
        /// nextPublish is the realtime at which the host republishes next, since each publish sets
        /// it to now plus 2 seconds. voteEndsAt is the local realtime at which the current vote or
        /// tie phase closes.
        /// </summary>
        float nextPublish, voteEndsAt;
        StageVote ballot;
        StageSnapshot networkSnapshot;
        /// <summary>
        /// Holds the round id whose host-driven heal was already applied, so HealFromHost heals at
        /// most once per round.
        /// </summary>
        string lastHealRound;
        /// <summary>
        /// Each field holds the round id already written for one kind of SYNC_CHECK trace, which
        /// limits every kind to one record per round.
        /// </summary>
        string traceOfferRound, traceResultRound, traceEffectRound, traceStaminaRound, traceMovementRound;
        static Plugin instance;
        Catalog catalog;
        Card[] definitions;
        /// <summary>
        /// Non-null exactly while a selection panel is open. Clearing it closes the panel, ends the
        /// waiting loops in WithSelection and MultiplayerSelection, and turns off the number-key
        /// shortcuts.
        /// </summary>
        Card[] offer;
        EnemySetup replacement;
        /// <summary>
        /// selectingEnemies is true only while the wrapped generator's MoveNext runs and an apex
        /// replacement exists; AfterGetEnemy ignores every other call. healPending asks Update to
        /// heal once the player's health is ready.
        /// </summary>
        bool selectingEnemies, healPending;
        int originalSlots, replacedSlots;
        /// <summary>
        /// Cloned enemy setups keyed by slot count, so a group of n enemies is replaced by one
        /// reused clone that spawns the apex enemy n times. The clones are destroyed when
        /// WithSelection finishes.
        /// </summary>
        readonly Dictionary<int, EnemySetup> apexGroups = new Dictionary<int, EnemySetup>();
        float deadline;
        PlayerHealth trackedHealth;
        /// <summary>
        /// Amount added to the native max HP of trackedHealth, so the native value can be recovered
        /// as the current max minus appliedBonus.
        /// </summary>
        int appliedBonus;
        PlayerController staminaController;
        /// <summary>
        /// Amount added to staminaController.EnergyStart, used in the same way as appliedBonus is
        /// for health.
        /// </summary>
        float staminaApplied;
        ConfigEntry<bool> english, debug;
        Harmony harmony;
        Font japaneseFont;
        GUIStyle statusStyle;
        /// <summary>
        /// Reused buffer for RectTransform.GetWorldCorners, which fills exactly four corners.
        /// </summary>
        readonly Vector3[] hudCorners = new Vector3[4];
        EventSettings eventSettings;
        /// <summary>
        /// Filled from the catalog the first time the event menu opens, then reused for every later
        /// opening.
        /// </summary>
        Dictionary<string, EventOdds> menuOdds;
        bool eventMenuOpen;
        Vector2 eventMenuScroll;
        /// <summary>
        /// Selections read from a save. They are held until a level or shop update applies them
        /// through RestorePendingLoad, and a save made before that point writes them back
        /// unchanged.
        /// </summary>
        Dictionary<string, int> pendingLoad;
        /// <summary>
        /// Reflection handles into game internals. A lookup that fails yields null: Awake and the
        /// install methods check the handles they depend on and throw, and the display code tests
        /// some of them for null before use.
        /// </summary>
        static readonly FieldInfo SaveDictionaries = AccessTools.Field(typeof(StatsManager), "dictionaryOfDictionaries");
        static readonly FieldInfo MaxHp = AccessTools.Field(typeof(PlayerHealth), "maxHealth");
        static readonly FieldInfo CurrentHp = AccessTools.Field(typeof(PlayerHealth), "health");
        static readonly FieldInfo HealthSet = AccessTools.Field(typeof(PlayerHealth), "healthSet");
        static readonly FieldInfo AvatarHealth = AccessTools.Field(typeof(PlayerAvatar), "playerHealth");
        static readonly FieldInfo ControlledAvatar = AccessTools.Field(typeof(PlayerController), "playerAvatarScript");
        static readonly FieldInfo SpawnObjects = AccessTools.Field(typeof(EnemySetup), "spawnObjects");
        static readonly FieldInfo RankThree = AccessTools.Field(typeof(EnemyDirector), "enemiesDifficulty3");
        static readonly FieldInfo DebugEnemies = AccessTools.Field(typeof(EnemyDirector), "debugEnemy");
        static readonly FieldInfo LevelNumber = AccessTools.Field(typeof(LevelUI), "textNumber");
        static readonly FieldInfo LevelMoon = AccessTools.Field(typeof(LevelUI), "textMoon");
        static readonly FieldInfo MapToolActive = AccessTools.Field(typeof(MapToolController), "Active");
        static readonly FieldInfo CurrentMenuPage = AccessTools.Field(typeof(MenuManager), "currentMenuPage");
        /// <summary>
        /// Native values recorded the first time an effect changes each object, so the Restore
        /// methods can write them back. The keys are Unity objects, and entries whose object has
        /// been destroyed are skipped when restoring.
        /// </summary>
        readonly Dictionary<EnemyHealth, int> enemyBaseHealth = new Dictionary<EnemyHealth, int>();
        readonly Dictionary<NavMeshAgent, float> enemyBaseSpeeds = new Dictionary<NavMeshAgent, float>();
        static readonly FieldInfo EnemyCurrentHealth = AccessTools.Field(typeof(EnemyHealth), "healthCurrent");
        static readonly FieldInfo EnemyAgent = AccessTools.Field(typeof(EnemyNavMeshAgent), "Agent");
        float enemyVisionMultiplier = 1f;
        /// <summary>
        /// reconciledEnemyModifier is the enemy-HP percent last pushed to every enemy;
        /// UpdateEnemyHealth rescans only when it changes. enemySpeedModifier is the speed percent
        /// that SetEnemyAgentSpeed applies.
        /// </summary>
        int reconciledEnemyModifier, enemySpeedModifier;
        static readonly FieldInfo AvailableHaul = AccessTools.Field(typeof(RoundDirector), "haulGoalMax");
        static readonly FieldInfo DamageSourceEnemy = AccessTools.Field(typeof(HurtCollider), "enemyHost");
        static readonly FieldInfo DamageSourcePlayer = AccessTools.Field(typeof(HurtCollider), "playerCausingHurt");
        /// <summary>
        /// True only during each MoveNext of the wrapped enemy-setup generator. AdjustTierOneCount
        /// therefore changes the tier-one count only for the setup being built, not for other
        /// callers between yields.
        /// </summary>
        bool buildingEnemySetup;
        static readonly FieldInfo Appraised = AccessTools.Field(typeof(ValuableObject), "dollarValueSet");
        static readonly FieldInfo OriginalValue = AccessTools.Field(typeof(ValuableObject), "dollarValueOriginal");
        static readonly FieldInfo CurrentValue = AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent");
        static readonly FieldInfo ValuableView = AccessTools.Field(typeof(ValuableObject), "photonView");
        /// <summary>
        /// Pre-event appraisals keyed by valuable. An item listed here is never scaled again, and
        /// the map is cleared on every scene change.
        /// </summary>
        readonly Dictionary<ValuableObject, float> valuableOriginalAppraisals = new Dictionary<ValuableObject, float>();
        int valuableMassModifier;
        readonly Dictionary<Rigidbody, float> valuableBaseMasses = new Dictionary<Rigidbody, float>();
        static readonly FieldInfo SoundLowPass = AccessTools.Field(typeof(Sound), "LowPassLogic");
        static readonly FieldInfo LowPassVolume = AccessTools.Field(typeof(AudioLowPassLogic), "Volume");
        /// <summary>
        /// Sound-typed fields found per behaviour type, cached so each type is reflected on only
        /// once.
        /// </summary>
        readonly Dictionary<Type, FieldInfo[]> enemySoundFields = new Dictionary<Type, FieldInfo[]>();
        /// <summary>
        /// Sound to owning enemy; a sound counts as an enemy sound only while its owner still
        /// exists.
        /// </summary>
        readonly Dictionary<Sound, EnemyParent> enemySounds = new Dictionary<Sound, EnemyParent>();
        /// <summary>
        /// Native loop volumes of the enemy sounds that are currently scaled, used to restore them
        /// later.
        /// </summary>
        readonly Dictionary<Sound, float> enemyLoopVolumes = new Dictionary<Sound, float>();
        float enemyAudioMultiplier = 1f;
        static readonly FieldInfo NativeMapActive = AccessTools.Field(typeof(Map), "Active");
        static readonly FieldInfo NativeMapParent = AccessTools.Field(typeof(Map), "ActiveParent");
        /// <summary>
        /// The map whose display parent this plugin has hidden, or null when nothing is hidden.
        /// </summary>
        Map hiddenMap;
        bool NetworkActive => GameManager.instance && SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom;
        /// <summary>
        /// True only when the last snapshot describes the current level. The host publishes Stage
        /// -1 on every scene change, so an older snapshot stops matching until the next vote opens.
        /// </summary>
        bool SnapshotForStage => networkSnapshot != null && RunManager.instance && SemiFunc.RunIsLevel() && networkSnapshot.Stage == SemiFunc.RunGetLevelsCompleted();

        /// <summary>
        /// Runs every frame from Update, and on the host just before enemy setup. It notices when
        /// the room or the master changes, resets all network state when they do, republishes the
        /// host's snapshot on its two-second cadence, and derives a client's open offer from the
        /// snapshot.
        /// </summary>
        void UpdateNetwork()
        {
            var room = NetworkActive ? PhotonNetwork.CurrentRoom : null;
            var master = room != null && PhotonNetwork.MasterClient != null ? PhotonNetwork.MasterClient.ActorNumber : 0;
            // A different room object or a different master actor counts as a change. Staying
            // outside any room keeps room null and master 0, so it never triggers this branch.
            if (!ReferenceEquals(room, networkRoom) || master != networkMaster)
            {
                var roomChanged = networkRoom != null;
                // A migration means same room, new master. Joining a room (null to room) gives
                // false, a master change from actor 1 to actor 2 inside one room gives true, and
                // leaving a room gives false.
                authorityChanged = room != null && ReferenceEquals(room, networkRoom);
                networkRoom = room;
                networkMaster = master;
                networkSerial = 0;
                nextPublish = 0f;
                voteEndsAt = 0f;
                networkSnapshot = null;
                ballot = null;
                localVote = -1;
                lastHealRound = null;
                traceOfferRound = traceResultRound = traceEffectRound = traceStaminaRound = traceMovementRound = null;
                // Both entering and leaving a room reset the run and undo applied effects, so
                // selections never carry across between single player and a room or between rooms.
                if (roomChanged || room != null)
                {
                    run.Reset();
                    offer = null;
                    healPending = false;
                    RestorePlayerEffects();
                }
                if (room != null)
                    PhotonNetwork.LocalPlayer.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { [NetworkTag] = true }, null, null);
                if (authorityChanged)
                    Logger.LogWarning("Event voting suspended after host migration. Start a new room to resume.");
            }
            // Nothing more happens while offline, after a host migration, or outside a run.
            if (room == null || authorityChanged || !RunManager.instance)
                return;
            if (PhotonNetwork.IsMasterClient && networkSnapshot != null && Time.realtimeSinceStartup >= nextPublish)
                PublishSnapshot();
            if (!PhotonNetwork.IsMasterClient)
            {
                // Clients rebuild the offer every frame: the snapshot's cards are shown only while
                // the snapshot is for this stage, nothing is selected yet, and the local countdown
                // is still running. Otherwise offer is null and the panel stays hidden.
                offer = SnapshotForStage && networkSnapshot.Selected == null && Time.realtimeSinceStartup < voteEndsAt ? networkSnapshot.Cards : null;
                if (offer != null)
                    SemiFunc.CursorUnlock(0.15f);
            }
        }

        /// <summary>
        /// Host-side vote that WithSelection runs in place of the local pick. It waits for
        /// compatibility, publishes the offer, collects votes for 25 seconds, runs an optional
        /// 8-second tie phase, commits the winning card and publishes the result. Every exit before
        /// the commit leaves the run uncommitted.
        /// </summary>
        IEnumerator MultiplayerSelection()
        {
            var started = Time.realtimeSinceStartup;
            // Waits up to 3 seconds for every active player to advertise the protocol tag, and
            // stops early if this client loses authority.
            while (NetworkActive && PhotonNetwork.IsMasterClient && !authorityChanged && !AllPlayersCompatible() && Time.realtimeSinceStartup < started + 3f)
                yield return null;
            // Without full compatibility no offer is made at all, and the stage runs with no event
            // selected.
            if (!NetworkActive || !PhotonNetwork.IsMasterClient || authorityChanged || !AllPlayersCompatible())
            {
                Logger.LogWarning("Skipped multiplayer events: every active player must have the same protocol.");
                yield break;
            }
            // The host's actor is captured so that HasAuthority ends the vote if this client stops
            // being the master or the snapshot disappears.
            var host = PhotonNetwork.LocalPlayer.ActorNumber;
            ballot = new StageVote(ConnectedActors());
            localVote = -1;
            offer = catalog.Draw();
            voteEndsAt = Time.realtimeSinceStartup + 25f;
            // Serial increases once per vote in this room. Round is a fresh random id that clients
            // echo in their votes, so a vote from an earlier round fails the match in
            // OnPhotonEvent. Eligible becomes the denominator of the header tally.
            networkSnapshot = new StageSnapshot
            {
                Serial = ++networkSerial,
                Stage = SemiFunc.RunGetLevelsCompleted(),
                Round = Guid.NewGuid().ToString("N"),
                Cards = offer,
                Eligible = ballot.EligibleCount
            };
            PublishSnapshot();
            Logger.LogInfo("Multiplayer offer: " + string.Join(", ", offer.Select(card => card.Id).ToArray()));
            // The host's own clicks reach the ballot through Choose and Vote while this loop
            // waits; only the deadline or a loss of authority ends it.
            while (HasAuthority(host) && Time.realtimeSinceStartup < voteEndsAt)
            {
                SemiFunc.CursorUnlock(0.15f);
                yield return null;
            }
            if (!HasAuthority(host))
                yield break;
            // An incompatible player joined during the vote. Clearing offer and ballot and zeroing
            // voteEndsAt publishes SecondsRemaining 0 with no selection, so clients hide the panel
            // and the stage continues with no event.
            if (!AllPlayersCompatible())
            {
                offer = null;
                ballot = null;
                voteEndsAt = 0f;
                PublishSnapshot();
                yield break;
            }
            // Leaders is given the host actor and the currently connected actors; more than one
            // index in the result is treated as a tie that the host must break.
            var leaders = ballot.Leaders(host, ConnectedActors());
            if (leaders.Length > 1)
            {
                // During the tie phase only the host's buttons for the tied indices are enabled. A
                // host click commits at once through Vote, which clears offer and ends the wait;
                // if the 8 seconds run out instead, the first leader is committed.
                networkSnapshot.Tied = leaders;
                voteEndsAt = Time.realtimeSinceStartup + 8f;
                PublishSnapshot();
                while (HasAuthority(host) && offer != null && Time.realtimeSinceStartup < voteEndsAt)
                {
                    SemiFunc.CursorUnlock(0.15f);
                    yield return null;
                }
            }
            if (!HasAuthority(host))
                yield break;
            // Here offer is null only when the host already committed a card during the tie phase.
            if (offer != null)
                CommitSelection(leaders[0]);
            networkSnapshot.Selected = run.Selected;
            // HealActors lists the actors connected at commit time. Only those clients apply a
            // heal card's amount in HealFromHost, so a player joining later does not get a heal.
            networkSnapshot.HealActors = ConnectedActors();
            ballot = null;
            PublishSnapshot();
        }

        bool HasAuthority(int host) => NetworkActive && PhotonNetwork.IsMasterClient && !authorityChanged && PhotonNetwork.LocalPlayer.ActorNumber == host && networkSnapshot != null;
        /// <summary>
        /// Inactive players are ignored, and the local player counts as compatible without its
        /// property being checked.
        /// </summary>
        bool AllPlayersCompatible() => PhotonNetwork.PlayerList.Where(player => !player.IsInactive).All(player => player.IsLocal || player.CustomProperties.TryGetValue(NetworkTag, out var value) && Equals(value, true));
        static int[] ConnectedActors() => PhotonNetwork.PlayerList.Where(player => !player.IsInactive).Select(player => player.ActorNumber).ToArray();

        /// <summary>
        /// Host-only broadcast. Before sending, it refreshes every derived field from the host's
        /// run state, so clients read effect totals and stack counts from the payload instead of
        /// computing them.
        /// </summary>
        void PublishSnapshot()
        {
            if (!NetworkActive || !PhotonNetwork.IsMasterClient || networkSnapshot == null)
                return;
            // Revision rises on every publish; clients pass each new payload through IsNewerThan
            // against the snapshot they already hold before accepting it.
            networkSnapshot.Revision++;
            networkSnapshot.Stacks = run.Snapshot();
            networkSnapshot.PermanentCards = definitions.Where(card => card.Permanent && run.Count(card.Id) > 0).ToArray();
            networkSnapshot.MaxHpModifier = run.MaxHpModifier(definitions);
            networkSnapshot.MaxStaminaModifier = run.Modifier(definitions, "maxStamina");
            networkSnapshot.MoveSpeedModifier = run.Modifier(definitions, "moveSpeed");
            networkSnapshot.HealScaleModifier = run.Modifier(definitions, "healScale");
            networkSnapshot.EnemyAttackModifier = run.Modifier(definitions, "enemyAttack");
            networkSnapshot.TreasureMassModifier = run.Modifier(definitions, "treasureMass");
            networkSnapshot.EnemyAudioModifier = run.Modifier(definitions, "enemyAudio");
            if (ballot != null)
                networkSnapshot.Totals = ballot.Totals(ConnectedActors());
            var now = Time.realtimeSinceStartup;
            // The time left is sent as a relative value because realtimeSinceStartup differs
            // between machines. For example, a host with voteEndsAt 100 at now 88 sends 12, and
            // the client sets its own deadline to its own now plus 12.
            networkSnapshot.SecondsRemaining = Mathf.Max(0f, voteEndsAt - now);
            nextPublish = now + 2f;
            // Only other clients receive this event, so the host never handles its own snapshot.
            // The payload is the tag followed by the serialized snapshot.
            PhotonNetwork.RaiseEvent(SnapshotEvent, new object[] { NetworkTag, Newtonsoft.Json.JsonConvert.SerializeObject(networkSnapshot) }, new Photon.Realtime.RaiseEventOptions { Receivers = Photon.Realtime.ReceiverGroup.Others }, ExitGames.Client.Photon.SendOptions.SendReliable);
            TraceResult();
        }

        /// <summary>
        /// Routes a vote for the current stage's open selection. During a tie only the host acts,
        /// by committing directly. Otherwise the host casts into its ballot and republishes, while
        /// a client sends the index with the round id to the master. localVote changes only when
        /// the cast is accepted or the event is queued.
        /// </summary>
        void Vote(int index)
        {
            if (!SnapshotForStage || networkSnapshot.Selected != null || Time.realtimeSinceStartup >= voteEndsAt)
                return;
            if (networkSnapshot.Tied != null)
            {
                if (PhotonNetwork.IsMasterClient && networkSnapshot.Tied.Contains(index))
                    CommitSelection(index);
                return;
            }
            var actor = PhotonNetwork.LocalPlayer.ActorNumber;
            if (PhotonNetwork.IsMasterClient)
            {
                if (ballot == null || !ballot.Cast(actor, index))
                    return;
                PublishSnapshot();
            }
            else if (!PhotonNetwork.RaiseEvent(VoteEvent, new object[] { NetworkTag, networkSnapshot.Round, index }, new Photon.Realtime.RaiseEventOptions { Receivers = Photon.Realtime.ReceiverGroup.MasterClient }, ExitGames.Client.Photon.SendOptions.SendReliable))
                return;
            localVote = index;
        }

        /// <summary>
        /// Receives both protocol events. Votes are accepted only on the master, and only for the
        /// open round of the current ballot. Snapshots are accepted only on non-master clients,
        /// from the host recorded for this room, and only when their shape checks out and they are
        /// newer than the snapshot already held.
        /// </summary>
        void OnPhotonEvent(ExitGames.Client.Photon.EventData message)
        {
            if (!NetworkActive || authorityChanged || message.Code != SnapshotEvent && message.Code != VoteEvent || !(message.CustomData is object[] data) || data.Length < 2 || !Equals(data[0], NetworkTag))
                return;
            if (message.Code == VoteEvent)
            {
                // Each condition rejects a vote that cannot belong to the open ballot: no ballot,
                // a tie phase, an expired deadline, a wrong payload length, a round from another
                // vote, a non-int index, or a sender who is no longer connected.
                if (!PhotonNetwork.IsMasterClient || ballot == null || networkSnapshot == null || networkSnapshot.Tied != null || Time.realtimeSinceStartup >= voteEndsAt || data.Length != 3 || !Equals(data[1], networkSnapshot.Round) || !(data[2] is int) || !ConnectedActors().Contains(message.Sender))
                    return;
                if (ballot.Cast(message.Sender, (int)data[2]))
                    PublishSnapshot();
                return;
            }
            var host = PhotonNetwork.MasterClient;
            // Snapshots are dropped unless FromHost accepts the sender against the current master
            // and the master recorded for this room. A JSON text longer than 65536 characters is
            // refused before parsing.
            if (PhotonNetwork.IsMasterClient || host == null || !StageSnapshot.FromHost(message.Sender, host.ActorNumber, networkMaster) || !(data[1] is string json) || json.Length > 65536)
                return;
            StageSnapshot snapshot;
            try { snapshot = Newtonsoft.Json.JsonConvert.DeserializeObject<StageSnapshot>(json); }
            catch (Newtonsoft.Json.JsonException) { return; }
            // A snapshot must carry exactly three non-null cards, stacks, a three-entry totals
            // array when totals are present, and a non-null permanent list with no null entries.
            // These are the fields the panel and EffectiveModifier index without further checks.
            if (snapshot == null || snapshot.Cards == null || snapshot.Cards.Length != 3 || snapshot.Cards.Any(card => card == null) || snapshot.Stacks == null || (snapshot.Totals != null && snapshot.Totals.Length != 3) || snapshot.PermanentCards == null || snapshot.PermanentCards.Any(card => card == null) || !snapshot.IsNewerThan(networkSnapshot))
                return;
            // A new round clears this client's vote highlight.
            if (networkSnapshot == null || networkSnapshot.Round != snapshot.Round)
                localVote = -1;
            if (snapshot.Selected != null && (networkSnapshot == null || networkSnapshot.Selected == null || networkSnapshot.Round != snapshot.Round))
                Logger.LogInfo("Host selection received: " + snapshot.Selected.Id);
            // The received time left is clamped to the range 0 to 25 seconds. A payload claiming
            // 40 seconds therefore keeps the panel open for at most 25.
            voteEndsAt = Time.realtimeSinceStartup + Mathf.Clamp(snapshot.SecondsRemaining, 0f, 25f);
            networkSnapshot = snapshot;
            TraceResult();
        }

        /// <summary>
        /// Writes one debug record per round containing the card ids that were actually displayed.
        /// OnGUI calls it only during repaint of a network vote.
        /// </summary>
        void TraceDisplayedOffer()
        {
            if (!debug.Value || networkSnapshot.Round == traceOfferRound)
                return;
            traceOfferRound = networkSnapshot.Round;
            WriteSyncTrace("offer", new { cards = offer.Select(card => card.Id).ToArray() });
        }

        /// <summary>
        /// Writes one record per round describing the selected card and all published effect
        /// totals, on the host when it publishes and on a client when it accepts a snapshot.
        /// </summary>
        void TraceResult()
        {
            if (!debug.Value || networkSnapshot.Selected == null || networkSnapshot.Round == traceResultRound)
                return;
            traceResultRound = networkSnapshot.Round;
            WriteSyncTrace("result", new
            {
                cards = networkSnapshot.Cards.Select(card => card.Id).ToArray(),
                selected = networkSnapshot.Selected.Id,
                effect = networkSnapshot.Selected.Effect,
                permanent = networkSnapshot.Selected.Permanent,
                maxHp = networkSnapshot.MaxHpModifier,
                maxStamina = networkSnapshot.MaxStaminaModifier,
                moveSpeed = networkSnapshot.MoveSpeedModifier,
                healScale = networkSnapshot.HealScaleModifier,
                enemyAttack = networkSnapshot.EnemyAttackModifier,
                treasureMass = networkSnapshot.TreasureMassModifier,
                enemyAudio = networkSnapshot.EnemyAudioModifier,
                totals = networkSnapshot.Totals,
                stacks = networkSnapshot.Stacks
            });
        }

        /// <summary>
        /// The native maximum is worked out in long as the current maximum minus appliedBonus, so a
        /// large negative bonus cannot make the subtraction wrap.
        /// </summary>
        void TraceAppliedHealth(PlayerHealth hp)
        {
            if (!debug.Value || !NetworkActive || !SnapshotForStage || networkSnapshot.Selected == null || networkSnapshot.Round == traceEffectRound)
                return;
            traceEffectRound = networkSnapshot.Round;
            var native = (int)MaxHp.GetValue(hp);
            WriteSyncTrace("health", new { nativeMax = native - (long)appliedBonus, eventMax = native, delta = appliedBonus });
        }

        void TraceAppliedStamina(PlayerController controller)
        {
            // Writes a stamina record only in rounds whose selected card is a max-stamina card,
            // once per round.
            if (!debug.Value || controller == null || !NetworkActive || !SnapshotForStage || networkSnapshot.Selected == null || networkSnapshot.Selected.Effect != "maxStamina" || networkSnapshot.Round == traceStaminaRound)
                return;
            traceStaminaRound = networkSnapshot.Round;
            var current = controller.EnergyStart;
            WriteSyncTrace("stamina", new { native = current - staminaApplied, current, delta = staminaApplied });
        }

        void TraceAppliedMovement(float native, float scaled)
        {
            // Written from inside the movement patch, and only when the multiplier actually
            // changes speed during a move-speed round.
            if (!debug.Value || native <= 0f || !NetworkActive || !SnapshotForStage || networkSnapshot.Selected == null || networkSnapshot.Selected.Effect != "moveSpeed" || networkSnapshot.Round == traceMovementRound || movementMultiplier == 1f)
                return;
            traceMovementRound = networkSnapshot.Round;
            WriteSyncTrace("movement", new { native, scaled, multiplier = movementMultiplier });
        }

        /// <summary>
        /// Every trace line starts with SYNC_CHECK and carries the round, stage, actor and role, so
        /// host and client logs of the same round can be lined up.
        /// </summary>
        void WriteSyncTrace(string kind, object data)
        {
            Logger.LogInfo("SYNC_CHECK " + Newtonsoft.Json.JsonConvert.SerializeObject(new { kind, round = networkSnapshot.Round, stage = networkSnapshot.Stage, actor = PhotonNetwork.LocalPlayer.ActorNumber, master = PhotonNetwork.IsMasterClient ? "host" : "client", data }));
        }

        /// <summary>
        /// Gives the percent or flat total for an effect. The host and offline players compute it
        /// from their own run state. Clients use the snapshot's published total when the snapshot
        /// is for this stage; otherwise they sum the permanent cards carried by the snapshot, and
        /// with no snapshot they get 0.
        /// </summary>
        int EffectiveModifier(string effect)
        {
            if (!NetworkActive || PhotonNetwork.IsMasterClient)
                return run.Modifier(definitions, effect);
            if (networkSnapshot == null)
                return 0;
            if (SnapshotForStage)
                switch (effect)
                {
                    case "maxHp": return networkSnapshot.MaxHpModifier;
                    case "maxStamina": return networkSnapshot.MaxStaminaModifier;
                    case "moveSpeed": return networkSnapshot.MoveSpeedModifier;
                    case "healScale": return networkSnapshot.HealScaleModifier;
                    case "enemyAttack": return networkSnapshot.EnemyAttackModifier;
                    case "treasureMass": return networkSnapshot.TreasureMassModifier;
                    case "enemyAudio": return networkSnapshot.EnemyAudioModifier;
                }
            // The sum is done in long and then clamped to the int range. For example, a permanent
            // card with Amount 10 and 3 stacks contributes 30. Effect names without a published
            // total also reach this sum.
            var total = networkSnapshot.PermanentCards.Where(card => card.Effect == effect).Sum(card => (long)card.Amount * DisplayCount(card.Id));
            return (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, total));
        }

        /// <summary>
        /// Clients read stack counts from the snapshot, or 0 when there is none; the host and
        /// offline players read their own run.
        /// </summary>
        int DisplayCount(string id) => NetworkActive && !PhotonNetwork.IsMasterClient ? networkSnapshot != null && networkSnapshot.Stacks.TryGetValue(id, out var count) ? count : 0 : run.Count(id);

        /// <summary>
        /// Client-side application of a heal card. It runs only when the snapshot for this stage
        /// selected a heal, this actor was connected at commit, and this round has not healed yet.
        /// </summary>
        void HealFromHost(PlayerHealth hp)
        {
            if (!SnapshotForStage || networkSnapshot.Selected == null || networkSnapshot.Selected.Effect != "heal" || lastHealRound == networkSnapshot.Round || networkSnapshot.HealActors == null || !networkSnapshot.HealActors.Contains(PhotonNetwork.LocalPlayer.ActorNumber))
                return;
            lastHealRound = networkSnapshot.Round;
            hp.Heal(networkSnapshot.Selected.Amount, true);
        }
        /// <summary>
        /// Binds the config, loads and migrates the event settings, checks the required reflection
        /// handles, installs every patch, and subscribes to scene and Photon events. Patches run as
        /// soon as they are installed, so instance is set before the first Patch call.
        /// </summary>
        void Awake()
        {
            try
            {
                english = Config.Bind("UI", "English", false, "Use English card text.");
                debug = Config.Bind("Developer", "Enabled", false, "Log multiplayer verification records and enable F8 developer commands.");
                var preferences = Path.Combine(Paths.ConfigPath, Id + ".json");
                var packaged = Path.Combine(Path.GetDirectoryName(Info.Location), "events.json");
                // On first launch the packaged events.json is copied into the config folder, where
                // it becomes the editable preferences file.
                if (!File.Exists(preferences)) File.Copy(packaged, preferences);
                var settingsFile = File.ReadAllText(preferences);
                // The settings are read from the preferences text, with the packaged text also
                // passed in.
                var settings = EventSettings.Read(settingsFile, File.ReadAllText(packaged));
                eventSettings = settings;
                definitions = settings.Events;
                catalog = new Catalog(settings, random);
                // A preferences file whose JSON starts with an array is rewritten in the current
                // serialized form. File.Replace keeps the previous file beside it with the
                // .pre-attributes suffix.
                if (settingsFile.TrimStart().StartsWith("[", StringComparison.Ordinal))
                {
                    var migration = preferences + ".migration";
                    File.WriteAllText(migration, Newtonsoft.Json.JsonConvert.SerializeObject(settings, Newtonsoft.Json.Formatting.Indented));
                    File.Replace(migration, preferences, preferences + ".pre-attributes");
                }
                // Each listed handle is read without any further null check on its own path, so a
                // missing one aborts the whole setup through the catch below.
                if (MaxHp == null || CurrentHp == null || HealthSet == null || AvatarHealth == null || ControlledAvatar == null || SpawnObjects == null || RankThree == null || DebugEnemies == null)
                    throw new MissingFieldException("This game build does not expose the expected event fields.");
                instance = this;
                harmony = new Harmony(Id);
                harmony.Patch(AccessTools.Method(typeof(LevelGenerator), "EnemySetup"), postfix: new HarmonyMethod(typeof(Plugin), nameof(BeforeEnemySetup)));
                // Priority.Last places this postfix after the other postfixes on GetEnemy, so it
                // works on the result they produced.
                harmony.Patch(AccessTools.Method(typeof(EnemyDirector), "GetEnemy"), postfix: new HarmonyMethod(typeof(Plugin), nameof(AfterGetEnemy)) { priority = Priority.Last });
                harmony.Patch(AccessTools.Method(typeof(PlayerHealth), nameof(PlayerHealth.UpdateHealthRPC)), postfix: new HarmonyMethod(typeof(Plugin), nameof(AfterHealthReplaced)));
                harmony.Patch(AccessTools.Method(typeof(PlayerHealth), nameof(PlayerHealth.Heal)), prefix: new HarmonyMethod(typeof(Plugin), nameof(BeforeHeal)));
                harmony.Patch(AccessTools.Method(typeof(PlayerController), "FixedUpdate"), transpiler: new HarmonyMethod(typeof(Plugin), nameof(ScaleNativeMovement)));
                var initialized = new HarmonyMethod(typeof(Plugin), nameof(BeforeEnemyHealthInitialized));
                harmony.Patch(AccessTools.Method(typeof(EnemyHealth), "Awake"), prefix: initialized);
                harmony.Patch(AccessTools.Method(typeof(EnemyHealth), "OnSpawn"), prefix: initialized);
                if (EnemyCurrentHealth == null)
                    throw new MissingFieldException("Enemy health field unavailable.");
                InstallEnemyAiPatches(harmony);
                InstallMapAndHunterAimPatches(harmony);
                InstallExtractionPatches(harmony);
                InstallValuableMassPatches(harmony);
                // The audio and appraisal patches are installed only when some card uses their
                // effect, so without such a card those game methods stay unpatched.
                if (definitions.Any(card => card.Effect == "enemyAudio"))
                    InstallEnemyAudioPatches(harmony);
                InstallEnemyDamagePatches(harmony);
                if (definitions.Any(card => card.Effect == "treasureValue"))
                    InstallValuableValuePatches(harmony);
                harmony.Patch(AccessTools.Method(typeof(EnemyDirector), "AmountSetup"), transpiler: new HarmonyMethod(typeof(Plugin), nameof(ModifyEnemyAmounts)));
                if (SaveDictionaries == null)
                    throw new MissingFieldException("Event save dictionary unavailable.");
                // Each prefix is paired with a finalizer, so the temporary save key is removed
                // even when SaveGame or LoadGame throws.
                harmony.Patch(AccessTools.Method(typeof(StatsManager), nameof(StatsManager.SaveGame)), new HarmonyMethod(typeof(Plugin), nameof(BeforeSave)), finalizer: new HarmonyMethod(typeof(Plugin), nameof(AfterSave)));
                harmony.Patch(AccessTools.Method(typeof(StatsManager), nameof(StatsManager.LoadGame)), new HarmonyMethod(typeof(Plugin), nameof(BeforeLoad)), finalizer: new HarmonyMethod(typeof(Plugin), nameof(AfterLoad)));
                harmony.Patch(AccessTools.Method(typeof(SemiFunc), nameof(SemiFunc.MenuActionSingleplayerGame)), new HarmonyMethod(typeof(Plugin), nameof(BeforeStartRun)));
                harmony.Patch(AccessTools.Method(typeof(SemiFunc), nameof(SemiFunc.MenuActionHostGame)), new HarmonyMethod(typeof(Plugin), nameof(BeforeStartRun)));
                SceneManager.activeSceneChanged += SceneChanged;
                PhotonNetwork.NetworkingClient.EventReceived += OnPhotonEvent;
                Logger.LogInfo("Event system ready.");
            }
            catch (Exception exception)
            {
                // harmony can still be null if the failure came before it was created. Undoing all
                // patches and disabling the component stops Update and OnGUI from running on a
                // half-initialized plugin.
                harmony?.UnpatchAll(Id);
                instance = null;
                Logger.LogError(exception);
                enabled = false;
            }
        }

        /// <summary>
        /// Undoes everything Awake set up and puts applied effects back. instance is cleared only
        /// if it still points to this object.
        /// </summary>
        void OnDestroy()
        {
            SceneManager.activeSceneChanged -= SceneChanged;
            PhotonNetwork.NetworkingClient.EventReceived -= OnPhotonEvent;
            RestorePlayerEffects();
            harmony?.UnpatchAll(Id);
            if (japaneseFont) Destroy(japaneseFont);
            if (selectionCursor) Destroy(selectionCursor);
            if (instance == this) instance = null;
        }

        /// <summary>
        /// Closes the console, forgets this stage's appraisals, puts all effects back and begins a
        /// new stage in the run. The whole run is reset when no run exists or the new scene is a
        /// menu, the lobby or the arena. The host also publishes Stage -1 so clients stop treating
        /// the old snapshot as current.
        /// </summary>
        void SceneChanged(Scene before, Scene after)
        {
            consoleOpen = false;
            valuableOriginalAppraisals.Clear();
            RestorePlayerEffects();
            run.BeginStage();
            offer = null;
            replacement = null;
            healPending = false;
            if (!RunManager.instance || SemiFunc.MenuLevel() || SemiFunc.RunIsLobby() || SemiFunc.RunIsArena())
                run.Reset();
            if (NetworkActive && PhotonNetwork.IsMasterClient && networkSnapshot != null)
            {
                networkSnapshot.Stage = -1;
                networkSnapshot.Selected = null;
                voteEndsAt = 0f;
                PublishSnapshot();
            }
        }

        /// <summary>
        /// Postfix on LevelGenerator.EnemySetup, which returns a coroutine; the result is swapped
        /// for the WithSelection wrapper. Multiplayer clients return early and keep the unwrapped
        /// generator, because they learn about offers only through snapshots.
        /// </summary>
        static void BeforeEnemySetup(ref IEnumerator __result)
        {
            if (instance && GameManager.instance && RunManager.instance && SemiFunc.RunIsLevel())
            {
                if (SemiFunc.IsMultiplayer())
                {
                    if (!instance.NetworkActive || !PhotonNetwork.IsMasterClient)
                        return;
                    // The host refreshes its room and master state first, so the vote starts from
                    // current authority.
                    instance.UpdateNetwork();
                }
                // A loaded save is applied before the wrapper starts, so the run state it restores
                // is already in place when WithSelection checks run.Committed.
                instance.RestorePendingLoad();
                __result = instance.WithSelection(__result);
            }
        }

        static SortedDictionary<string, Dictionary<string, int>> SaveData(StatsManager stats)
            => (SortedDictionary<string, Dictionary<string, int>>)SaveDictionaries.GetValue(stats);

        /// <summary>
        /// __0 is the save name; with an empty name nothing is written and the finalizer does
        /// nothing. When loaded selections are still pending, they are written back unchanged
        /// instead of the current run's snapshot.
        /// </summary>
        static void BeforeSave(StatsManager __instance, string __0, out bool __state)
        {
            __state = instance && GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer() && !string.IsNullOrEmpty(__0);
            if (__state)
                SaveData(__instance)[SaveKey] = instance.pendingLoad ?? instance.run.Snapshot();
        }

        static void AfterSave(StatsManager __instance, bool __state)
        {
            if (__state)
                SaveData(__instance).Remove(SaveKey);
        }

        static void BeforeLoad(StatsManager __instance, out bool __state)
        {
            // The load is marked as tracked only on the host or in single player, so clients
            // neither seed nor read the key.
            __state = instance && GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer();
            if (!__state) return;
            instance.pendingLoad = null;
            // An empty entry is seeded under the key. If the load leaves it in place, AfterLoad
            // copies that empty dictionary, so pendingLoad becomes empty rather than null.
            SaveData(__instance)[SaveKey] = new Dictionary<string, int>();
        }

        static void AfterLoad(StatsManager __instance, Exception __exception, bool __state)
        {
            if (!__state) return;
            var data = SaveData(__instance);
            // The restored entry is copied only when the load threw no exception; the key itself
            // is removed either way.
            if (__exception == null && instance && data.TryGetValue(SaveKey, out var restored))
                instance.pendingLoad = new Dictionary<string, int>(restored);
            data.Remove(SaveKey);
        }

        /// <summary>
        /// Runs only when the first argument is null or empty. It discards any pending load and
        /// resets the run, so such a start never inherits earlier selections.
        /// </summary>
        static void BeforeStartRun(string __0)
        {
            if (!instance || !string.IsNullOrEmpty(__0)) return;
            instance.pendingLoad = null;
            instance.run.Reset();
        }

        void RestorePendingLoad()
        {
            if (pendingLoad == null) return;
            run.Restore(pendingLoad, definitions);
            pendingLoad = null;
            Logger.LogInfo("Restored event selections: " + Newtonsoft.Json.JsonConvert.SerializeObject(run.Snapshot()));
        }

        /// <summary>
        /// Wraps the level's enemy-setup coroutine. First comes the selection phase, unless the run
        /// is already committed. Then existing appraisals are scaled and an apex replacement is
        /// picked. Finally the original generator is driven step by step with the enemy patches
        /// enabled only during each step.
        /// </summary>
        IEnumerator WithSelection(IEnumerator original)
        {
            try
            {
                if (!run.Committed && SemiFunc.IsMultiplayer())
                {
                    // The vote coroutine is advanced by hand inside this one and disposed in
                    // finally, so stopping the wrapper also ends the vote.
                    var voting = MultiplayerSelection();
                    try
                    {
                        while (voting.MoveNext()) yield return voting.Current;
                    }
                    finally
                    {
                        (voting as IDisposable)?.Dispose();
                    }
                }
                else if (!run.Committed)
                {
                    // Single-player pick: 25 seconds to choose, and the first card is committed
                    // automatically if the time runs out.
                    offer = catalog.Draw();
                    deadline = Time.realtimeSinceStartup + 25f;
                    Logger.LogInfo("Offer: " + string.Join(", ", offer.Select(c => c.Id).ToArray()));
                    while (offer != null && Time.realtimeSinceStartup < deadline)
                    {
                        SemiFunc.CursorUnlock(0.15f);
                        yield return null;
                    }
                    if (offer != null)
                        Choose(0);
                }
                // Runs after the commit, so valuables appraised before a value card was chosen get
                // scaled too.
                ReconcileExistingAppraisals();
                replacedSlots = originalSlots = 0;
                replacement = FindReplacement();
                if (NetworkActive && PhotonNetwork.IsMasterClient && networkSnapshot != null)
                {
                    // The apex enemy's name, or null, is published so clients can list it on the
                    // status panel.
                    networkSnapshot.Enemy = replacement ? replacement.name : null;
                    PublishSnapshot();
                }
                while (true)
                {
                    // Both flags are raised only around MoveNext and lowered in finally even if it
                    // throws, so GetEnemy and amount calls made by other code between yields are
                    // left alone.
                    buildingEnemySetup = true;
                    selectingEnemies = replacement;
                    bool moved;
                    try { moved = original.MoveNext(); }
                    finally
                    {
                        selectingEnemies = buildingEnemySetup = false;
                    }
                    if (!moved)
                        break;
                    yield return original.Current;
                }
                Logger.LogInfo($"Enemy slots: {replacedSlots} replaced of {originalSlots} planned enemies");
            }
            finally
            {
                // The cleanup runs on completion, on an exception and on disposal alike. The
                // cloned group setups are destroyed and the inner generator is disposed.
                offer = null;
                replacement = null;
                foreach (var group in apexGroups.Values)
                    Destroy(group);
                apexGroups.Clear();
                (original as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// Chooses a random tier-three setup that spawns exactly one ordinary enemy, only when the
        /// active card is an apex card and no other spawn-configuration plugin is loaded. Otherwise
        /// it returns null, and the enemy patches then leave every setup alone.
        /// </summary>
        EnemySetup FindReplacement()
        {
            if (run.Active == null || run.Active.Effect != "apex")
                return null;
            if (HasExternalSpawnConfig())
            {
                Logger.LogWarning("Apex skipped: another spawn configuration plugin is active.");
                return null;
            }
            var director = FindFirstObjectByType<EnemyDirector>();
            var candidates = !director ? null : RankThree.GetValue(director) as List<EnemySetup>;
            // Distinct removes duplicate entries in the tier list, so each setup gets an equal
            // chance in the random pick.
            var options = candidates == null ? new EnemySetup[0] : candidates.Where(IsReplacementCandidate).Distinct().ToArray();
            if (options.Length == 0)
            {
                Logger.LogError("Apex skipped: no single-enemy tier-three setup is available.");
                return null;
            }
            var selected = options[random.Next(options.Length)];
            Logger.LogInfo("Apex enemy: " + selected.name);
            return selected;
        }

        static List<PrefabRef> GetSpawnObjects(EnemySetup setup)
            => !setup ? null : SpawnObjects.GetValue(setup) as List<PrefabRef>;

        static bool IsReplacementCandidate(EnemySetup setup)
        {
            var objects = GetSpawnObjects(setup);
            return objects != null && objects.Count == 1 && OrdinaryEnemyCount(objects) == 1;
        }

        /// <summary>
        /// Counts the entries of a spawn list that all share one enemy prefab, skipping the two
        /// director types. Any null entry, any non-enemy prefab, or a second different enemy makes
        /// the result 0. For example, [A, A, director] gives 2 and [A, B] gives 0.
        /// </summary>
        static int OrdinaryEnemyCount(List<PrefabRef> objects)
        {
            if (objects == null) return 0;
            GameObject enemy = null;
            var count = 0;
            foreach (var entry in objects)
            {
                var prefab = entry == null ? null : entry.Prefab;
                if (prefab == null)
                    return 0;
                if (prefab.GetComponent<EnemyGnomeDirector>() || prefab.GetComponent<EnemyBangDirector>())
                    continue;
                if (prefab.GetComponent<EnemyParent>() == null || enemy != null && enemy != prefab)
                    return 0;
                enemy = prefab;
                count++;
            }
            return count;
        }

        /// <summary>
        /// Postfix that swaps each chosen setup for the apex setup during the wrapped generator's
        /// steps, unless the debug enemy list is non-empty. A group of n enemies becomes n copies
        /// of the apex enemy, and unsupported setups are kept and logged.
        /// </summary>
        static void AfterGetEnemy(EnemyDirector __instance, ref EnemySetup __result)
        {
            if (instance == null || !instance.selectingEnemies) return;
            if (DebugEnemies.GetValue(__instance) is EnemySetup[] debug && debug.Length > 0) return;
            var objects = GetSpawnObjects(__result);
            if (objects == null || objects.Count == 0) return;
            var slots = OrdinaryEnemyCount(objects);
            if (slots == 0)
            {
                instance.Logger.LogWarning("Apex preserved an unsupported enemy setup: " + __result.name);
                return;
            }
            instance.originalSlots += slots;
            var selected = instance.replacement;
            // A one-slot group uses the replacement directly. A larger group gets a clone whose
            // spawn list repeats the replacement's single entry; for example, a group of 3 becomes
            // a clone spawning the apex enemy three times, cached under key 3.
            if (slots > 1 && !instance.apexGroups.TryGetValue(slots, out selected))
            {
                selected = Instantiate(instance.replacement);
                var ordinary = GetSpawnObjects(instance.replacement)[0];
                SpawnObjects.SetValue(selected, Enumerable.Repeat(ordinary, slots).ToList());
                instance.apexGroups.Add(slots, selected);
            }
            __result = selected;
            instance.replacedSlots += slots;
        }

        /// <summary>
        /// In a room every choice becomes a vote; offline the card at the index is committed
        /// directly.
        /// </summary>
        void Choose(int index)
        {
            if (NetworkActive)
            {
                Vote(index);
                return;
            }
            CommitSelection(index);
        }

        void CommitSelection(int index)
        {
            // Out-of-range indices and calls with no open offer are ignored.
            if (offer == null || index < 0 || index >= offer.Length)
                return;
            CommitCard(offer[index]);
        }

        void CommitCard(Card card)
        {
            // The offer is cleared first, so the panel closes even when run.Commit reports
            // failure; in that case no heal is queued and nothing is logged.
            offer = null;
            if (!run.Commit(card))
                return;
            healPending = card.Effect == "heal";
            Logger.LogInfo("Selected: " + card.Id + " (" + card.Attribute + ") | run count: " + run.Count(card.Id));
        }

        /// <summary>
        /// Per-frame driver. It updates the network state, handles the console and the number keys,
        /// then reconciles each effect against the current totals once level generation is done.
        /// Player health is handled last, because its data exists only after the avatar's health
        /// has been set.
        /// </summary>
        void Update()
        {
            UpdateNetwork();
            if (debug.Value && Input.GetKeyDown(KeyCode.F8))
                consoleOpen = !consoleOpen;
            if (debug.Value && consoleOpen && GameManager.instance && RunManager.instance && SemiFunc.RunIsLevel())
                SemiFunc.CursorUnlock(0.15f);
            // The number keys are ignored while the console is open, so typing digits into it does
            // not pick a card.
            if (offer != null && !consoleOpen)
            {
                if (Input.GetKeyDown(KeyCode.Alpha1))
                    Choose(0);
                else if (Input.GetKeyDown(KeyCode.Alpha2))
                    Choose(1);
                else if (Input.GetKeyDown(KeyCode.Alpha3))
                    Choose(2);
            }
            // In multiplayer without a usable room, or after a host migration, no effect is
            // applied or reset.
            if (!GameManager.instance || !RunManager.instance || SemiFunc.IsMultiplayer() && (!NetworkActive || authorityChanged))
                return;
            // In menus, the lobby and the arena, effects are put back and the run is cleared on
            // every frame.
            if (SemiFunc.MenuLevel() || SemiFunc.RunIsLobby() || SemiFunc.RunIsArena())
            {
                RestorePlayerEffects();
                run.Reset();
                return;
            }
            if (!SemiFunc.RunIsLevel() && !SemiFunc.RunIsShop()) return;
            // Only the host or an offline player restores a loaded save; clients take their totals
            // from snapshots.
            if (!NetworkActive || PhotonNetwork.IsMasterClient)
                RestorePendingLoad();
            if (!LevelGenerator.Instance || !SemiFunc.LevelGenDone())
                return;
            var controller = PlayerController.instance;
            ApplyStamina(controller, EffectiveModifier("maxStamina"));
            TraceAppliedStamina(controller);
            movementMultiplier = PercentMultiplier(EffectiveModifier("moveSpeed"));
            UpdateEnemyHealth();
            UpdateEnemyAiEffects();
            UpdateValuableMasses();
            UpdateEnemyAudio();
            UpdateMapVisibility();
            var avatar = GetControlledAvatar();
            var hp = avatar ? AvatarHealth.GetValue(avatar) as PlayerHealth : null;
            if (!hp || !(bool)HealthSet.GetValue(hp) || (int)MaxHp.GetValue(hp) <= 0)
                return;
            // When the avatar's health component changes, the bonus is removed from the old one
            // before tracking the new one, so the bonus is never subtracted from a component it
            // was not added to.
            if (trackedHealth != hp)
            {
                RestoreHealth();
                trackedHealth = hp;
            }
            ApplyMaxHealth(hp);
            TraceAppliedHealth(hp);
            if (NetworkActive && !PhotonNetwork.IsMasterClient)
                HealFromHost(hp);
            // This heal comes from a local commit. Clients never set healPending, since they do
            // not commit, and heal through HealFromHost instead.
            if (healPending && run.Active != null)
            {
                healPending = false;
                hp.Heal(run.Active.Amount, true);
            }
        }

        /// <summary>
        /// Postfix on the health-update RPC. The game has just replaced the max HP, so the stored
        /// bonus is zeroed and the incoming value is treated as native before the modifier is
        /// reapplied. In multiplayer it acts only on RPCs that MasterAndOwnerOnlyRPC accepts.
        /// </summary>
        static void AfterHealthReplaced(PlayerHealth __instance, Photon.Pun.PhotonMessageInfo __4, Photon.Pun.PhotonView ___photonView)
        {
            if (!instance || !GameManager.instance || instance.trackedHealth != __instance || (SemiFunc.IsMultiplayer() && !SemiFunc.MasterAndOwnerOnlyRPC(__4, ___photonView)))
                return;
            instance.appliedBonus = 0;
            instance.ApplyMaxHealth(__instance);
        }

        /// <summary>
        /// Prefix that scales the incoming heal amount by the heal-scale percent, after making sure
        /// the max HP is current. For example, 25 at +20% becomes 30, and 5 at -50% becomes 2.5,
        /// rounded away from zero to 3. Percents below -100 give 0.
        /// </summary>
        static void BeforeHeal(PlayerHealth __instance, ref int __0)
        {
            if (!instance || !GameManager.instance || instance.trackedHealth != __instance)
                return;
            instance.ApplyMaxHealth(__instance);
            var percent = instance.EffectiveModifier("healScale");
            if (percent == 0 || __0 <= 0)
                return;
            // The result is capped so that current health plus the heal fits in an int.
            var space = (long)int.MaxValue - Math.Max(0, (int)CurrentHp.GetValue(__instance));
            var scaled = (int)Math.Min(space, Math.Max(0d, Math.Round(__0 * (1d + percent / 100d), MidpointRounding.AwayFromZero)));
            if (instance.debug.Value)
                instance.Logger.LogInfo($"Player heal amount: {__0} -> {scaled}");
            __0 = scaled;
        }

        /// <summary>
        /// Keeps max HP at the native value plus the maxHp modifier, with a floor of 1. For
        /// example, native 100 with a +25 modifier becomes 125 with a bonus of 25; on the next
        /// frame the base is 125 minus 25, which is 100, so nothing changes. A -150 modifier gives
        /// 1 with a bonus of -99.
        /// </summary>
        void ApplyMaxHealth(PlayerHealth hp)
        {
            var native = (int)MaxHp.GetValue(hp);
            var baseValue = (long)native - appliedBonus;
            var effective = (int)Math.Max(1, Math.Min(int.MaxValue, baseValue + EffectiveModifier("maxHp")));
            if (effective != native)
            {
                MaxHp.SetValue(hp, effective);
                appliedBonus = (int)(effective - baseValue);
                Logger.LogInfo($"Max HP: {native} -> {effective} (base {baseValue}, event {appliedBonus:+0;-0;0})");
            }
            // When current health is above the new maximum, it is lowered to the maximum and the
            // stored player health is updated to match.
            if ((int)CurrentHp.GetValue(hp) <= effective)
                return;
            CurrentHp.SetValue(hp, effective);
            var avatar = GetControlledAvatar();
            if (avatar && StatsManager.instance)
                StatsManager.instance.SetPlayerHealth(SemiFunc.PlayerGetSteamID(avatar), effective, false);
        }

        static PlayerAvatar GetControlledAvatar()
        {
            var controller = PlayerController.instance;
            return controller ? ControlledAvatar.GetValue(controller) as PlayerAvatar : null;
        }

        /// <summary>
        /// Keeps EnergyStart at the native value plus the stamina modifier, with a floor of 1,
        /// tracking the amount applied the same way as max HP. For example, native 40 with +20
        /// gives 60; a later modifier of 0 brings it back to 40. Current energy is never left above
        /// the maximum.
        /// </summary>
        void ApplyStamina(PlayerController controller, int modifier)
        {
            if (staminaController != controller)
            {
                RestoreStamina();
                staminaController = controller;
            }
            // With no modifier and nothing applied, the controller is left untouched.
            if (!controller || modifier == 0 && staminaApplied == 0f)
                return;
            var baseValue = controller.EnergyStart - staminaApplied;
            var effective = Mathf.Max(1f, baseValue + modifier);
            if (effective != controller.EnergyStart)
            {
                Logger.LogInfo($"Max stamina: {controller.EnergyStart} -> {effective} (base {baseValue})");
                controller.EnergyStart = effective;
                staminaApplied = effective - baseValue;
            }
            controller.EnergyCurrent = Mathf.Min(controller.EnergyCurrent, effective);
        }

        void RestoreStamina()
        {
            if (staminaController && staminaApplied != 0f)
            {
                staminaController.EnergyStart -= staminaApplied;
                staminaController.EnergyCurrent = Mathf.Min(staminaController.EnergyCurrent, staminaController.EnergyStart);
            }
            staminaController = null;
            staminaApplied = 0f;
        }

        void RestorePlayerEffects()
        {
            RestoreHealth();
            RestoreStamina();
            movementMultiplier = 1f;
            RestoreEnemyHealth();
            RestoreEnemyAiEffects();
            RestoreValuableMasses();
            RestoreEnemyAudio();
            RestoreMapVisibility();
        }

        /// <summary>
        /// Subtracts the applied bonus from the tracked component and forgets it. Current health is
        /// not raised back.
        /// </summary>
        void RestoreHealth()
        {
            if (trackedHealth)
                MaxHp.SetValue(trackedHealth, (int)MaxHp.GetValue(trackedHealth) - appliedBonus);
            trackedHealth = null;
            appliedBonus = 0;
        }

        Texture2D selectionCursor;

        /// <summary>
        /// Draws a software cursor over the selection panel on repaint while the system cursor is
        /// unlocked and the mouse is inside the window. The texture is built once from the
        /// character grid: '#' is opaque black, 'o' is opaque white, and any other character is
        /// transparent.
        /// </summary>
        void DrawSelectionCursor()
        {
            if (Event.current.type != EventType.Repaint || !Application.isFocused || Cursor.lockState != CursorLockMode.None)
                return;
            var mouse = Event.current.mousePosition;
            if (mouse.x < 0f || mouse.y < 0f || mouse.x >= Screen.width || mouse.y >= Screen.height)
                return;
            if (!selectionCursor)
            {
                const string artwork =
                    "#.............;" +
                    "##............;" +
                    "#o#...........;" +
                    "#oo#..........;" +
                    "#ooo#.........;" +
                    "#oooo#........;" +
                    "#ooooo#.......;" +
                    "#oooooo#......;" +
                    "#ooooooo#.....;" +
                    "#oooooooo#....;" +
                    "#ooooooooo#...;" +
                    "#oooooooooo#..;" +
                    "#oooooo######.;" +
                    "#ooo#oo#......;" +
                    "#oo##oo#......;" +
                    "#o#..#oo#.....;" +
                    "##...#oo#.....;" +
                    "#.....#oo#....;" +
                    "......#oo#....;" +
                    ".......##.....";
                var rows = artwork.Split(';');
                var width = rows[0].Length;
                var height = rows.Length;
                var pixels = new Color32[width * height];
                for (var y = 0; y < height; y++)
                    for (var x = 0; x < width; x++)
                    {
                        var pixel = rows[y][x];
                        // Rows are written bottom-up, because Texture2D row 0 is the bottom of the
                        // image while the grid's first row is the top.
                        pixels[(height - 1 - y) * width + x] = pixel == '#' ? new Color32(0, 0, 0, 255) : new Color32(255, 255, 255, pixel == 'o' ? (byte)255 : (byte)0);
                    }
                selectionCursor = new Texture2D(width, height, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
                selectionCursor.SetPixels32(pixels);
                // Apply(false, true) uploads the pixels without mipmaps and makes the texture
                // non-readable on the CPU afterwards.
                selectionCursor.Apply(false, true);
            }
            // The scale is the screen height divided by 540, rounded and clamped from 1 to 4; a
            // 1080-pixel-high screen gives 2.
            var scale = Mathf.Clamp(Mathf.Round(Screen.height / 540f), 1f, 4f);
            GUI.DrawTexture(new Rect(mouse.x, mouse.y, selectionCursor.width * scale, selectionCursor.height * scale), selectionCursor);
        }

        /// <summary>
        /// The developer console comes first, then either the main-menu event browser or, in game,
        /// the status panel when no offer is open or the selection panel when one is.
        /// </summary>
        void OnGUI()
        {
            DrawDeveloperConsole();
            if (IsMainMenu())
            {
                DrawEventMenu();
                return;
            }
            eventMenuOpen = false;
            if (offer == null)
            {
                DrawEventStatus();
                return;
            }
            var en = english.Value;
            if (!en) EnsureJapaneseFont();
            GUI.depth = -100;
            var width = Mathf.Min(Screen.width - 24, 960);
            // The panel is at most 960 wide. With four 8-pixel gutters, each card is (width - 32)
            // / 3 wide, so 960 gives 309.33.
            var rect = new Rect((Screen.width - width) / 2f, Screen.height * 0.27f, width, 245f);
            var title = new GUIStyle(GUI.skin.label) { fontSize = 17, alignment = TextAnchor.MiddleCenter };
            var body = new GUIStyle(GUI.skin.label) { wordWrap = true };
            var buttonStyle = new GUIStyle(GUI.skin.button);
            if (!en && japaneseFont) title.font = body.font = buttonStyle.font = japaneseFont;
            GUI.Box(rect, "");
            var networkVote = NetworkActive && SnapshotForStage;
            if (networkVote && Event.current.type == EventType.Repaint)
                TraceDisplayedOffer();
            var totals = networkVote ? networkSnapshot.Totals : null;
            var remaining = networkVote ? voteEndsAt - Time.realtimeSinceStartup : deadline - Time.realtimeSinceStartup;
            var header = en ? "Choose an event" : "イベントを選択";
            // In a vote the header shows either the tie notice or the number of votes cast against
            // the eligible count, for example 2/4.
            if (networkVote)
                header = networkSnapshot.Tied != null ? en ? "Host decides the tie" : "同票・ホストが決定" : (en ? "Event vote" : "イベント投票") + "   " + (totals == null ? 0 : totals.Sum()) + "/" + networkSnapshot.Eligible;
            GUI.Label(new Rect(rect.x, rect.y + 8f, width, 30f), header + "   " + Mathf.Max(0, Mathf.CeilToInt(remaining)) + " s", title);
            var cardWidth = (width - 32f) / 3f;
            // The loop re-checks offer each time, because a button press can commit and clear it
            // partway through.
            for (var index = 0; offer != null && index < offer.Length; index++)
            {
                var card = offer[index];
                var x = rect.x + 8f + index * (cardWidth + 8f);
                var y = rect.y + 46f;
                var previous = GUI.color;
                if (networkVote && localVote == index) GUI.color = new Color(0.55f, 0.9f, 0.7f, 1f);
                GUI.Box(new Rect(x, y, cardWidth, 184f), "");
                GUI.color = previous;
                GUI.Label(new Rect(x + 8f, y + 7f, cardWidth - 16f, 38f), card.Icon + " " + (en ? card.En : card.Ja), body);
                var kind = card.Permanent ? en ? "Permanent" : "永久型" : en ? "Single stage" : "単発型";
                GUI.Label(new Rect(x + 8f, y + 46f, cardWidth - 16f, 28f), AttributeLabel(card, en) + "   " + kind + "   " + (en ? "Danger " : "危険度 ") + card.Danger + (card.Permanent ? "   ×" + DisplayCount(card.Id) : ""), body);
                GUI.Label(new Rect(x + 8f, y + 77f, cardWidth - 16f, 61f), en ? card.DescriptionEn : card.DescriptionJa, body);
                var buttonText = (en ? "Select" : "選択") + " [" + (index + 1) + "]";
                if (networkVote)
                    buttonText = (en ? "Vote" : "投票") + " [" + (index + 1) + "]   " + (totals == null ? 0 : totals[index]) + (en ? " votes" : "票");
                var enabled = GUI.enabled;
                // In a tie the host's buttons are enabled only for the tied cards, and every
                // button is disabled on clients.
                if (networkVote && networkSnapshot.Tied != null)
                    GUI.enabled = enabled && PhotonNetwork.IsMasterClient && networkSnapshot.Tied.Contains(index);
                if (GUI.Button(new Rect(x + 8f, y + 146f, cardWidth - 16f, 28f), buttonText, buttonStyle))
                    Choose(index);
                GUI.enabled = enabled;
            }
            DrawSelectionCursor();
        }

        /// <summary>
        /// True only when the menu manager's current page contains the active main-menu page.
        /// </summary>
        static bool IsMainMenu()
        {
            var menus = MenuManager.instance;
            var main = MenuPageMain.instance;
            if (!menus || !main || !main.isActiveAndEnabled || CurrentMenuPage == null) return false;
            return CurrentMenuPage.GetValue(menus) is MenuPage page && page && page.GetComponentInChildren<MenuPageMain>(true) == main;
        }

        /// <summary>
        /// Main-menu browser. A collapsed button opens a scrollable panel listing every card with
        /// its per-slot and per-offer odds. The odds are computed on the first opening and cached
        /// in menuOdds.
        /// </summary>
        void DrawEventMenu()
        {
            var en = english.Value;
            if (!en) EnsureJapaneseFont();
            var buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = 18 };
            var body = new GUIStyle(GUI.skin.label) { fontSize = 16, wordWrap = true, richText = false };
            var title = new GUIStyle(body) { fontSize = 21, fontStyle = FontStyle.Bold };
            if (!en && japaneseFont) buttonStyle.font = body.font = title.font = japaneseFont;
            GUI.depth = -100;
            var panelWidth = Mathf.Min(590f, Screen.width * 0.48f);
            var right = Screen.width - 24;

            if (!eventMenuOpen)
            {
                if (!GUI.Button(new Rect(right - 160f, 32f, 160f, 40f), en ? "Events" : "イベント", buttonStyle))
                    return;
                if (menuOdds == null)
                    menuOdds = catalog.GetOdds().ToDictionary(row => row.Card.Id, StringComparer.Ordinal);
                eventMenuOpen = true;
                eventMenuScroll = Vector2.zero;
                return;
            }

            var panel = new Rect(right - panelWidth, 32f, panelWidth, Screen.height - 64);
            if (Event.current.type == EventType.Repaint)
            {
                var previous = GUI.color;
                GUI.color = new Color(0.065f, 0.08f, 0.09f, 0.97f);
                GUI.DrawTexture(panel, Texture2D.whiteTexture);
                GUI.color = previous;
            }
            if (GUI.Button(new Rect(right - 110f, 46f, 92f, 32f), en ? "Close" : "閉じる", buttonStyle))
                eventMenuOpen = false;

            GUILayout.BeginArea(new Rect(panel.x + 18f, panel.y + 14f, panel.width - 36f, panel.height - 28f));
            GUILayout.Label(en ? "Events" : "イベント一覧", title);
            GUILayout.Label(en
                ? $"Per draw: debuff {eventSettings.DebuffPercent:0.##}% / buff {eventSettings.BuffPercent:0.##}%"
                : $"各枠の属性設定　デバフ {eventSettings.DebuffPercent:0.##}% ／ バフ {eventSettings.BuffPercent:0.##}%", body);
            GUILayout.Label(en ? "Odds include fallback when a category runs out." : "候補不足時の繰り替えも確率に反映しています。", body);
            GUILayout.Space(10f);
            eventMenuScroll = GUILayout.BeginScrollView(eventMenuScroll);
            foreach (var card in definitions)
            {
                var found = menuOdds.TryGetValue(card.Id, out var odds);
                GUILayout.Label((en ? card.En : card.Ja) + "  [" + AttributeLabel(card, en) + "・" + (card.Permanent ? en ? "Permanent" : "永続" : en ? "Single stage" : "単発") + "]", title);
                GUILayout.Label(en ? card.DescriptionEn : card.DescriptionJa, body);
                // Cards without an odds entry are shown as disabled with 0%.
                GUILayout.Label(found ? en ? $"First slot {odds.FirstSlot:P2}   Appears among three {odds.InOffer:P2}" : $"第1枠 {odds.FirstSlot:P2}　　3枚中に登場 {odds.InOffer:P2}" : en ? "Disabled · 0%" : "抽選対象外・0%", body);
                GUILayout.Space(12f);
            }
            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }
        /// <summary>
        /// The dynamic OS font is created once from the listed names and destroyed in OnDestroy.
        /// </summary>
        void EnsureJapaneseFont()
        {
            if (!japaneseFont)
                japaneseFont = Font.CreateDynamicFontFromOSFont(new[] {
"Yu Gothic UI", "Meiryo", "MS Gothic" }, 16);
        }

        /// <summary>
        /// Status panel shown only during repaint, in a level or the shop, while the map tool is
        /// active. It lists the current event, the apex enemy and the totals of the permanent
        /// cards, placed just below the level number label.
        /// </summary>
        void DrawEventStatus()
        {
            if (Event.current.type != EventType.Repaint || !GameManager.instance || !RunManager.instance || SemiFunc.IsMultiplayer() && (!NetworkActive || authorityChanged) || (!SemiFunc.RunIsLevel() && !SemiFunc.RunIsShop() || !MapToolController.instance || !LevelUI.instance || MapToolActive == null || !(bool)MapToolActive.GetValue(MapToolController.instance)))
                return;
            if (!((LevelNumber == null ? null : LevelNumber.GetValue(LevelUI.instance)) is TMPro.TextMeshProUGUI levelNumber) || !levelNumber.isActiveAndEnabled || !levelNumber.canvas)
                return;
            var moon = LevelMoon?.GetValue(LevelUI.instance) as TMPro.TextMeshProUGUI;
            var canvas = levelNumber.canvas.rootCanvas;
            var camera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            var bottom = BottomCenter(levelNumber.rectTransform, camera);
            if (moon && moon.isActiveAndEnabled)
                bottom.y = Mathf.Min(bottom.y, BottomCenter(moon.rectTransform, camera).y);
            // When the label's bottom edge lands outside the expected right-hand region, viewport
            // x from 0.72 to 0.98 and y from 0.25 to 0.58, the panel falls back to (0.85, 0.46).
            if (bottom.x < 0.72f || bottom.x > 0.98f || bottom.y < 0.25f || bottom.y > 0.58f)
                bottom = new Vector2(0.85f, 0.46f);
            var en = english.Value;
            if (!en) EnsureJapaneseFont();
            if (statusStyle == null) statusStyle = new GUIStyle(GUI.skin.label) { wordWrap = true, richText = false, fontSize = 16 };
            statusStyle.font = en ? GUI.skin.font : japaneseFont;
            var lines = new List<string> { en ? "Current event" : "現在のイベント" };
            var networkClient = NetworkActive && !PhotonNetwork.IsMasterClient;
            var current = networkClient ? SnapshotForStage ? networkSnapshot.Selected : null : run.Selected;
            lines.Add(current == null ? en ? "None" : "なし" : Describe(current, en));
            if (SnapshotForStage && !string.IsNullOrEmpty(networkSnapshot.Enemy)) lines.Add(networkSnapshot.Enemy);
            lines.Add("");
            lines.Add(en ? "Permanent effects" : "永続効果");
            var permanent = networkClient ? networkSnapshot == null ? new Card[0] : networkSnapshot.PermanentCards : definitions.Where(c => c.Permanent && run.Count(c.Id) > 0).ToArray();
            if (permanent.Length == 0)
                lines.Add(en ? "None" : "なし");
            foreach (var card in permanent)
            {
                var count = DisplayCount(card.Id);
                // Effects without an entry here are labelled as max HP.
                var summary = card.Effect == "moveSpeed" ? en ? "Movement speed" : "移動速度" :
                    card.Effect == "enemyHp" ? en ? "Enemy max HP" : "敵の最大HP" :
                    card.Effect == "enemySpeed" ? en ? "Enemy movement speed" : "敵の移動速度" :
                    card.Effect == "enemyVision" ? en ? "Enemy detection range" : "敵の索敵距離" :
                    card.Effect == "healScale" ? en ? "Healing received" : "回復量" :
                    card.Effect == "maxStamina" ? en ? "Max stamina" : "最大スタミナ" :
                    en ? "Max HP" : "最大HP";
                // Flat effects, max HP and max stamina, print plain numbers; all others print a
                // percent. For example, Amount 10 with 3 stacks shows +30%.
                var percent = card.Effect != "maxHp" && card.Effect != "maxStamina";
                lines.Add($"{(en ? card.En : card.Ja)} ×{count}   {summary}{(en ? " total " : " 合計 ")}{((long)card.Amount * count):+0;-0;0}{(percent ? "%" : "")}");
            }
            var content = new GUIContent(string.Join("\n", lines.ToArray()));
            var width = Mathf.Min(390, Screen.width - 24);
            var x = Mathf.Clamp(bottom.x * Screen.width - width / 2f, 12f, Screen.width - width - 12f);
            // Viewport y counts from the bottom, while GUI y counts from the top. On a 1080-pixel
            // screen a viewport y of 0.46 gives 583.2 plus a 10-pixel gap, or 593.2.
            var y = Mathf.Clamp((1f - bottom.y) * Screen.height + 10f, 12f, Screen.height - 12f);
            var height = statusStyle.CalcHeight(content, width - 24f) + 18f;
            if (y + height > Screen.height - 12f) y = Mathf.Max(12f, Screen.height - height - 12f);
            GUI.depth = -100;
            GUI.Box(new Rect(x, y, width, height), "");
            GUI.Label(new Rect(x + 12f, y + 8f, width - 24f, height - 16f), content, statusStyle);
        }

        Vector2 BottomCenter(RectTransform rect, Camera camera)
        {
            rect.GetWorldCorners(hudCorners);
            // GetWorldCorners fills the corners as bottom-left, top-left, top-right, bottom-right,
            // so corners 0 and 3 give the midpoint of the bottom edge.
            var center = (hudCorners[0] + hudCorners[3]) / 2f;
            return camera ? (Vector2)camera.WorldToViewportPoint(center) : ScreenToViewport(RectTransformUtility.WorldToScreenPoint(null, center));
            Vector2 ScreenToViewport(Vector2 point) => new Vector2(point.x / Screen.width, point.y / Screen.height);
        }

        static string Describe(Card card, bool en)
            => (en ? card.En : card.Ja) + " [" + AttributeLabel(card, en) + "]\n" + (en ? card.DescriptionEn : card.DescriptionJa);

        static string AttributeLabel(Card card, bool en)
            => card.Attribute == "debuff" ? en ? "Debuff" : "デバフ" : en ? "Buff" : "バフ";

        bool consoleOpen;
        string command = "";
        string commandStatus = "";

        /// <summary>
        /// The console is drawn only when debug is enabled and F8 has toggled it open. A command is
        /// submitted by the button or by Enter while the text field has focus, and the Enter key
        /// event is consumed.
        /// </summary>
        void DrawDeveloperConsole()
        {
            if (!debug.Value || !consoleOpen)
                return;
            GUI.depth = -101;
            GUILayout.BeginArea(new Rect(20f, 20f, Mathf.Min(610, Screen.width - 40), 135f), GUI.skin.box);
            GUILayout.Label("IXRIRA / Developer (F8)");
            GUI.SetNextControlName("IxriraCommand");
            command = GUILayout.TextField(command, 128);
            var submit = GUILayout.Button("Run command") || (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Return && GUI.GetNameOfFocusedControl() == "IxriraCommand");
            if (submit)
            {
                if (Event.current.type == EventType.KeyDown)
                    Event.current.Use();
                commandStatus = ExecuteDeveloperCommand(command);
                Logger.LogInfo("Developer: " + commandStatus);
                command = "";
            }
            GUILayout.Label(commandStatus.Length == 0 ? "Type help for available commands." : commandStatus);
            GUILayout.EndArea();
        }

        /// <summary>
        /// Read-only commands work anywhere. Commands that change state are refused outside a
        /// single-player level. apply and add need exactly one argument and every other command
        /// needs none, so "apply x y" is rejected.
        /// </summary>
        string ExecuteDeveloperCommand(string input)
        {
            string[] args = input.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (args.Length == 0 || args[0] == "help") return "draw | apply ID | clear | stacks | add ID | reset | ranks | spawns | apex | odds";
            if (args.Length != (args[0] == "apply" || args[0] == "add" ? 2 : 1)) return "Invalid arguments. Type help.";
            switch (args[0])
            {
                case "odds":
                    foreach (var line in catalog.Probabilities()) Logger.LogInfo(line);
                    return "Event odds written to BepInEx log.";
                case "stacks":
                    var counts = NetworkActive && !PhotonNetwork.IsMasterClient && networkSnapshot != null ? networkSnapshot.Stacks : run.Snapshot();
                    Logger.LogInfo(Newtonsoft.Json.JsonConvert.SerializeObject(definitions.Where(c => c.Permanent).ToDictionary(c => c.Id, c => counts.ContainsKey(c.Id) ? counts[c.Id] : 0)));
                    return "Permanent stacks written to BepInEx log.";
                case "ranks":
                    return LogEnemyRanks();
                case "spawns":
                    return LogEnemySpawns();
            }
            if (!GameManager.instance || !RunManager.instance || !SemiFunc.RunIsLevel() || SemiFunc.IsMultiplayer()) return "State-changing commands require a single-player stage.";
            switch (args[0])
            {
                case "draw":
                    // Rerolling replaces an open offer and restarts its 25-second timer.
                    if (run.Committed || offer == null) return "Reroll requires an open selection.";
                    offer = catalog.Draw();
                    deadline = Time.realtimeSinceStartup + 25f;
                    return "Offer: " + string.Join(", ", offer.Select(c => c.Id).ToArray());
                case "clear":
                    if (!run.ClearActive()) return "No single-stage effect is active.";
                    // Clearing the effect also cancels a pending heal.
                    healPending = false;
                    return "Single-stage effect cleared. Completed heals, appraisals, quotas and spawned enemies are retained.";
                case "reset":
                    run.ClearPermanent(definitions);
                    return "Permanent stacks reset.";
                case "add":
                    var added = definitions.FirstOrDefault(c => c.Permanent && c.Id == args[1]);
                    if (added == null) return "Unknown permanent event.";
                    return run.AddPermanent(added) ? "Added " + added.Id : "Stack limit reached.";
                // apex is a shortcut for "apply apex". Forcing a card still needs an open offer,
                // but commits through CommitCard without going through an offer index.
                case "apex":
                case "apply":
                    var id = args[0] == "apex" ? "apex" : args[1];
                    var card = definitions.FirstOrDefault(c => c.Id == id);
                    if (card == null) return "Unknown event ID.";
                    if (run.Committed || offer == null) return "Forced selection requires an open selection.";
                    CommitCard(card);
                    return "Selected " + id;
            }
            return "Unknown command. Type help.";
        }

        string LogEnemyRanks()
        {
            var director = FindFirstObjectByType<EnemyDirector>();
            if (!director) return "Enemy director unavailable.";
            for (int i = 1; i <= 3; i++)
            {
                // Each tier list is looked up by name, and a tier whose field is missing is logged
                // as unavailable.
                var field = AccessTools.Field(typeof(EnemyDirector), "enemiesDifficulty" + i);
                var list = field == null ? null : field.GetValue(director) as List<EnemySetup>;
                Logger.LogInfo("Tier " + i + ": " + (list == null ? "unavailable" : string.Join(", ", list.Where(e => e).Select(e => e.name).ToArray())));
            }
            return "Enemy tiers written to BepInEx log.";
        }


        string LogEnemySpawns()
        {
            var director = FindFirstObjectByType<EnemyDirector>();
            var field = AccessTools.Field(typeof(EnemyDirector), "enemiesSpawned");
            var spawned = director && field != null ? field.GetValue(director) as List<EnemyParent> : null;
            if (spawned == null) return "Spawn roster unavailable.";
            // Living spawned enemies are grouped by object name with a count per name, for example
            // "Name x2".
            Logger.LogInfo("Enemy roster: " + string.Join(", ", spawned.Where(e => e).GroupBy(e => e.gameObject.name).Select(g => g.Key + " x" + g.Count()).ToArray()));
            return "Roster written to BepInEx log. Apex replacements: " + replacedSlots + "/" + originalSlots + ".";
        }

        float movementMultiplier = 1f;

        /// <summary>
        /// Turns a percentage into a factor with a floor of 0.1. +30 gives 1.3, and -95 is held at
        /// 0.1. Movement speed and several other effects use it.
        /// </summary>
        static float PercentMultiplier(int percent)
        {
            return Math.Max(0.1f, 1f + percent / 100f);
        }

        /// <summary>
        /// Called from the transpiled PlayerController.FixedUpdate right after each read of a
        /// listed speed field.
        /// </summary>
        static float ScaleMovement(float native)
        {
            if (!instance || instance.movementMultiplier == 1f) return native;
            var scaled = native * instance.movementMultiplier;
            instance.TraceAppliedMovement(native, scaled);
            return scaled;
        }

        static IEnumerable<CodeInstruction> ScaleNativeMovement(IEnumerable<CodeInstruction> instructions)
            => ScaleFloatFieldReads(instructions, typeof(PlayerController), nameof(ScaleMovement),
                "MoveSpeed", "SprintSpeed", "CrouchSpeed");

        /// <summary>
        /// After every load of one of the named float fields, it inserts a call to the named static
        /// method, which takes the loaded float and returns the scaled one, so the stack shape is
        /// unchanged. A field name missing from the owner throws during patching, and that
        /// exception reaches Awake's catch.
        /// </summary>
        static IEnumerable<CodeInstruction> ScaleFloatFieldReads(IEnumerable<CodeInstruction> instructions, Type owner, string scaler, params string[] fieldNames)
        {
            var configured = new HashSet<FieldInfo>();
            foreach (var name in fieldNames)
            {
                var field = AccessTools.Field(owner, name);
                if (field == null) throw new MissingFieldException(owner.FullName, name);
                configured.Add(field);
            }
            var scale = AccessTools.Method(typeof(Plugin), scaler);
            foreach (var code in instructions)
            {
                yield return code;
                if (code.opcode == OpCodes.Ldfld && configured.Contains(code.operand as FieldInfo))
                    yield return new CodeInstruction(OpCodes.Call, scale);
            }
        }

        /// <summary>
        /// Prefix on EnemyHealth Awake and OnSpawn, on the host or in single player during a level.
        /// Enemies that appear mid-level get the current enemy-HP modifier as they initialize.
        /// </summary>
        static void BeforeEnemyHealthInitialized(EnemyHealth __instance)
        {
            if (!instance || !GameManager.instance || !RunManager.instance || !SemiFunc.RunIsLevel() || !SemiFunc.IsMasterClientOrSingleplayer())
                return;
            instance.ApplyEnemyHealth(__instance, instance.run.Modifier(instance.definitions, "enemyHp"));
        }

        /// <summary>
        /// Rescans every enemy, including inactive ones, only when the modifier changes. Outside a
        /// level the modifier counts as 0, which restores recorded enemies.
        /// </summary>
        void UpdateEnemyHealth()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            var modifier = SemiFunc.RunIsLevel() ? run.Modifier(definitions, "enemyHp") : 0;
            if (modifier == reconciledEnemyModifier) return;
            reconciledEnemyModifier = modifier;
            foreach (var enemy in FindObjectsByType<EnemyHealth>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (ApplyEnemyHealth(enemy, modifier))
                    ClampEnemyHealth(enemy);
        }

        /// <summary>
        /// Scales max health from a recorded base, so repeated calls never compound. The base is
        /// recorded on the first non-zero modifier. For example, base 100 at +50 gives 150; -99.6
        /// rounds to 0 and is floored at 1; a modifier of 0 writes the base back and forgets it. It
        /// returns false only when nothing was tracked and nothing changed.
        /// </summary>
        bool ApplyEnemyHealth(EnemyHealth enemy, int modifier)
        {
            if (!enemyBaseHealth.TryGetValue(enemy, out var baseValue))
            {
                if (modifier == 0 || enemy.health <= 0) return false;
                baseValue = enemy.health;
                enemyBaseHealth.Add(enemy, baseValue);
            }
            enemy.health = (int)Math.Max(1d, Math.Min(int.MaxValue, Math.Round(baseValue * (1d + modifier / 100d), MidpointRounding.AwayFromZero)));
            if (modifier == 0) enemyBaseHealth.Remove(enemy);
            return true;
        }

        static void ClampEnemyHealth(EnemyHealth enemy)
        {
            // Current health is lowered when it exceeds the new maximum; it is never raised.
            if ((int)EnemyCurrentHealth.GetValue(enemy) > enemy.health)
                EnemyCurrentHealth.SetValue(enemy, enemy.health);
        }

        void RestoreEnemyHealth()
        {
            foreach (var pair in enemyBaseHealth)
                if (pair.Key)
                {
                    pair.Key.health = pair.Value;
                    ClampEnemyHealth(pair.Key);
                }
            enemyBaseHealth.Clear();
            reconciledEnemyModifier = 0;
        }

        /// <summary>
        /// The vision coroutine's MoveNext gets its distance reads scaled, and three agent methods
        /// get their speed assignments rerouted through SetEnemyAgentSpeed.
        /// </summary>
        static void InstallEnemyAiPatches(Harmony harmony)
        {
            var vision = AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(EnemyVision), nameof(EnemyVision.Vision)));
            harmony.Patch(vision, transpiler: new HarmonyMethod(typeof(Plugin), nameof(ScaleNativeEnemyVision)));
            var agent = new HarmonyMethod(typeof(Plugin), nameof(InterceptEnemyAgentSpeed));
            foreach (var method in new[] { "Update", "UpdateAgent", "OverrideAgent" })
                harmony.Patch(AccessTools.Method(typeof(EnemyNavMeshAgent), method), transpiler: agent);
        }

        /// <summary>
        /// The vision multiplier is refreshed every frame and read by the transpiled vision code.
        /// Speeds are reapplied to every agent only when the speed percent changes, and a change to
        /// 0 restores every recorded base speed.
        /// </summary>
        void UpdateEnemyAiEffects()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            var level = SemiFunc.RunIsLevel();
            enemyVisionMultiplier = level ? PercentMultiplier(run.Modifier(definitions, "enemyVision")) : 1f;
            var modifier = level ? run.Modifier(definitions, "enemySpeed") : 0;
            if (modifier == enemySpeedModifier) return;
            if (modifier == 0) { RestoreEnemySpeeds(); return; }
            enemySpeedModifier = modifier;
            foreach (var enemy in FindObjectsByType<EnemyNavMeshAgent>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                var agent = EnemyAgent.GetValue(enemy) as NavMeshAgent;
                if (!agent) continue;
                // The recorded base is used when present, so an already scaled agent is not scaled
                // a second time.
                if (!enemyBaseSpeeds.TryGetValue(agent, out var native)) native = agent.speed;
                SetEnemyAgentSpeed(agent, native);
            }
        }

        void RestoreEnemyAiEffects()
        {
            enemyVisionMultiplier = 1f;
            RestoreEnemySpeeds();
        }

        void RestoreEnemySpeeds()
        {
            foreach (var pair in enemyBaseSpeeds)
                if (pair.Key) pair.Key.speed = pair.Value;
            enemyBaseSpeeds.Clear();
            enemySpeedModifier = 0;
        }

        /// <summary>
        /// Replaces NavMeshAgent.speed assignments in the patched methods, so the value the game
        /// assigns is stored as the base. For example, 3.5 at +20% becomes 4.2.
        /// </summary>
        static void SetEnemyAgentSpeed(NavMeshAgent agent, float native)
        {
            if (!instance || instance.enemySpeedModifier == 0)
            {
                agent.speed = native;
                return;
            }
            instance.enemyBaseSpeeds[agent] = native;
            agent.speed = native * PercentMultiplier(instance.enemySpeedModifier);
        }

        static float ScaleEnemyVision(float native)
        {
            if (!instance) return native;
            return native * instance.enemyVisionMultiplier;
        }

        static IEnumerable<CodeInstruction> ScaleNativeEnemyVision(IEnumerable<CodeInstruction> instructions)
            => ScaleFloatFieldReads(instructions, typeof(EnemyVision), nameof(ScaleEnemyVision),
                "VisionDistance", "VisionDistanceClose", "VisionDistanceCloseCrouch");

        /// <summary>
        /// The instance setter call is turned into a static call with the same arguments, agent
        /// then value, so no other instruction has to change.
        /// </summary>
        static IEnumerable<CodeInstruction> InterceptEnemyAgentSpeed(IEnumerable<CodeInstruction> instructions)
        {
            var setter = AccessTools.PropertySetter(typeof(NavMeshAgent), "speed");
            var replacement = AccessTools.Method(typeof(Plugin), nameof(SetEnemyAgentSpeed));
            foreach (var code in instructions)
            {
                if (code.opcode == OpCodes.Callvirt && Equals(code.operand, setter))
                {
                    code.opcode = OpCodes.Call;
                    code.operand = replacement;
                }
                yield return code;
            }
        }
        /// <summary>
        /// Looks for "spawnconfig", ignoring case, in the GUID or name of any loaded plugin. A
        /// match disables the apex and extra-slot effects.
        /// </summary>
        static bool HasExternalSpawnConfig()
        {
            return Chainloader.PluginInfos.Values.Any(p =>
                p.Metadata.GUID.IndexOf("spawnconfig", StringComparison.OrdinalIgnoreCase) >= 0 ||
                p.Metadata.Name.IndexOf("spawnconfig", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Rewrites the tier-one count as it is stored, only while the wrapped setup is running and
        /// a reinforcement card is active. For example, 2 with Amount 1 becomes 3.
        /// </summary>
        static int AdjustTierOneCount(int original)
        {
            if (!instance || !instance.buildingEnemySetup || instance.run.Active == null || instance.run.Active.Effect != "extraSlots")
                return original;
            if (HasExternalSpawnConfig())
            {
                instance.Logger.LogWarning("Reinforcements skipped: another spawn configuration plugin is active.");
                return original;
            }
            var adjusted = original + instance.run.Active.Amount;
            instance.Logger.LogInfo($"Tier-one enemy slots: {original} -> {adjusted}");
            return adjusted;
        }

        static IEnumerable<CodeInstruction> ModifyEnemyAmounts(IEnumerable<CodeInstruction> instructions)
        {
            var tierOne = AccessTools.Field(typeof(EnemyDirector), "amountCurve1Value");
            var adjust = AccessTools.Method(typeof(Plugin), nameof(AdjustTierOneCount));
            foreach (var code in instructions)
            {
                if (code.opcode == OpCodes.Stfld && Equals(code.operand, tierOne))
                {
                    // The store's labels move to the inserted call, so branches that jumped to the
                    // store still pass through the adjustment.
                    var adjustment = new CodeInstruction(OpCodes.Call, adjust) { labels = code.labels };
                    code.labels = new List<Label>();
                    yield return adjustment;
                }
                yield return code;
            }
        }

        static void InstallExtractionPatches(Harmony harmony)
        {
            var quota = AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(RoundDirector), nameof(RoundDirector.StartRound)));
            harmony.Patch(quota, transpiler: new HarmonyMethod(typeof(Plugin), nameof(ModifyRoundQuota)));
            var durability = new HarmonyMethod(typeof(Plugin), nameof(ReplaceDurabilityReads));
            foreach (var name in new[] { nameof(PhysGrabObjectImpactDetector.BreakLight), nameof(PhysGrabObjectImpactDetector.BreakMedium), nameof(PhysGrabObjectImpactDetector.BreakHeavy) })
                harmony.Patch(AccessTools.Method(typeof(PhysGrabObjectImpactDetector), name), transpiler: durability);
        }

        /// <summary>
        /// Rewrites the int passed last to StartRoundLogic. The quota percent is applied and the
        /// result is capped at the larger of the original and the haul goal maximum. For example,
        /// 5000 at +20% is 6000, capped to 5500 when that is the available haul.
        /// </summary>
        static int AdjustRoundQuota(int original)
        {
            var adjusted = original;
            if (instance && GameManager.instance && RunManager.instance && SemiFunc.RunIsLevel() && SemiFunc.IsMasterClientOrSingleplayer() && instance.run.Active != null && instance.run.Active.Effect == "quota" && original > 0)
            {
                var percent = instance.run.Active.Amount;
                var available = RoundDirector.instance && AvailableHaul != null ? Math.Max(original, (int)AvailableHaul.GetValue(RoundDirector.instance)) : original;
                adjusted = (int)Math.Min(available, Math.Round(original * (1d + percent / 100d), MidpointRounding.AwayFromZero));
                instance.Logger.LogInfo($"Extraction goal: {original} -> {adjusted} (available {available})");
            }
            return adjusted;
        }

        /// <summary>
        /// Replaces reads of a valuable's durability during a durability card, clamped from 0 to
        /// 100. For example, 60 at +50% becomes 90 and 80 at +50% becomes 120, clamped to 100.
        /// Non-valuables keep their native value.
        /// </summary>
        static float EffectiveDurability(PhysGrabObjectImpactDetector detector)
        {
            var durability = detector.durability;
            if (!instance || !detector.isValuable || !GameManager.instance || !RunManager.instance || !SemiFunc.RunIsLevel() || !SemiFunc.IsMasterClientOrSingleplayer() || instance.run.Active == null || instance.run.Active.Effect != "durability")
                return durability;
            return Mathf.Clamp(durability * PercentMultiplier(instance.run.Active.Amount), 0f, 100f);
        }

        static IEnumerable<CodeInstruction> ModifyRoundQuota(IEnumerable<CodeInstruction> instructions)
        {
            var startLogic = AccessTools.Method(typeof(RoundDirector), nameof(RoundDirector.StartRoundLogic));
            var adjust = AccessTools.Method(typeof(Plugin), nameof(AdjustRoundQuota));
            foreach (var code in instructions)
            {
                if ((code.opcode == OpCodes.Call || code.opcode == OpCodes.Callvirt) && Equals(code.operand, startLogic))
                {
                    var adjustment = new CodeInstruction(OpCodes.Call, adjust) { labels = code.labels };
                    code.labels = new List<Label>();
                    yield return adjustment;
                }
                yield return code;
            }
        }

        /// <summary>
        /// A field load is replaced by a static call taking the same object, which keeps the stack
        /// shape.
        /// </summary>
        static IEnumerable<CodeInstruction> ReplaceDurabilityReads(IEnumerable<CodeInstruction> instructions)
        {
            var native = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), nameof(PhysGrabObjectImpactDetector.durability));
            var eventValue = AccessTools.Method(typeof(Plugin), nameof(EffectiveDurability));
            foreach (var code in instructions)
            {
                if (code.opcode == OpCodes.Ldfld && Equals(code.operand, native))
                {
                    code.opcode = OpCodes.Call;
                    code.operand = eventValue;
                }
                yield return code;
            }
        }

        static void InstallEnemyDamagePatches(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(HurtCollider), "PlayerHurt"), transpiler: new HarmonyMethod(typeof(Plugin), nameof(ReplaceEnemyDamageReads)));
            var direct = new HarmonyMethod(typeof(Plugin), nameof(ReplaceDirectEnemyHurtCalls));
            foreach (var name in new[] { nameof(EnemySnatcher.BackKickHitApply), nameof(EnemySnatcher.FrontPunchHitApply) })
                harmony.Patch(AccessTools.Method(typeof(EnemySnatcher), name), transpiler: direct);
            harmony.Patch(AccessTools.Method(typeof(EnemySpinny), "Update"), transpiler: direct);
        }

        /// <summary>
        /// Returns 0 outside a level, or in multiplayer without a usable room or after migration;
        /// otherwise it returns the effective enemy-attack percent.
        /// </summary>
        static int EnemyDamageModifier()
        {
            if (!instance || !GameManager.instance || !RunManager.instance || !SemiFunc.RunIsLevel() || (SemiFunc.IsMultiplayer() && (!instance.NetworkActive || instance.authorityChanged))) return 0;
            return instance.EffectiveModifier("enemyAttack");
        }

        /// <summary>
        /// Positive damage is scaled and rounded away from zero, capped at int.MaxValue. For
        /// example, 20 at +25% becomes 25 and 3 at -50% becomes 2; zero or negative damage is
        /// returned unchanged.
        /// </summary>
        static int ScaleEnemyDamage(int native, int modifier)
        {
            return native <= 0 || modifier == 0 ? native : (int)Math.Min(int.MaxValue, Math.Round(native * (1d + modifier / 100d), MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// Damage from colliders caused by a player is never scaled. Colliders with an enemy host,
        /// or found under an EnemyParent, are scaled.
        /// </summary>
        static int EffectiveColliderDamage(HurtCollider collider)
        {
            var modifier = EnemyDamageModifier();
            if (modifier == 0) return collider.playerDamage;
            var player = DamageSourcePlayer == null ? null : DamageSourcePlayer.GetValue(collider) as PlayerAvatar;
            if (player) return collider.playerDamage;
            var source = DamageSourceEnemy == null ? null : DamageSourceEnemy.GetValue(collider) as Enemy;
            return source || collider.GetComponentInParent<EnemyParent>() ? ScaleEnemyDamage(collider.playerDamage, modifier) : collider.playerDamage;
        }

        /// <summary>
        /// Same parameters as PlayerHealth.Hurt, with the instance first, so replaced call sites
        /// keep their argument order.
        /// </summary>
        static void HurtFromEnemy(PlayerHealth health, int damage, bool allowDeath, int enemyIndex, bool hurtFreeze)
        {
            health.Hurt(ScaleEnemyDamage(damage, EnemyDamageModifier()), allowDeath, enemyIndex, hurtFreeze);
        }

        static IEnumerable<CodeInstruction> ReplaceEnemyDamageReads(IEnumerable<CodeInstruction> instructions)
        {
            var native = AccessTools.Field(typeof(HurtCollider), nameof(HurtCollider.playerDamage));
            var replacement = AccessTools.Method(typeof(Plugin), nameof(EffectiveColliderDamage));
            foreach (var code in instructions)
            {
                if (code.opcode == OpCodes.Ldfld && Equals(code.operand, native))
                {
                    code.opcode = OpCodes.Call;
                    code.operand = replacement;
                }
                yield return code;
            }
        }

        static IEnumerable<CodeInstruction> ReplaceDirectEnemyHurtCalls(IEnumerable<CodeInstruction> instructions)
        {
            var native = AccessTools.Method(typeof(PlayerHealth), nameof(PlayerHealth.Hurt));
            var replacement = AccessTools.Method(typeof(Plugin), nameof(HurtFromEnemy));
            foreach (var code in instructions)
            {
                if ((code.opcode == OpCodes.Callvirt || code.opcode == OpCodes.Call) && Equals(code.operand, native))
                {
                    code.opcode = OpCodes.Call;
                    code.operand = replacement;
                }
                yield return code;
            }
        }
        static void InstallValuableValuePatches(Harmony harmony)
        {
            if (Appraised == null || OriginalValue == null || CurrentValue == null || ValuableView == null || AvailableHaul == null)
                throw new MissingFieldException("Valuable appraisal fields unavailable.");
            harmony.Patch(AccessTools.Method(typeof(ValuableObject), nameof(ValuableObject.DollarValueSetLogic)), new HarmonyMethod(typeof(Plugin), nameof(BeforeNativeAppraisal)), new HarmonyMethod(typeof(Plugin), nameof(AfterNativeAppraisal)));
        }

        bool ValueEffectActive() => GameManager.instance && RunManager.instance && SemiFunc.RunIsLevel() && SemiFunc.IsMasterClientOrSingleplayer() && run.Active != null && run.Active.Effect == "treasureValue";

        /// <summary>
        /// Scales valuables that were appraised before the value card took effect, and moves the
        /// available haul by each change in current value. For example, a current value going from
        /// 1000 to 1200 adds 200. In multiplayer, items without a network view, and items whose
        /// current value differs from the original, are skipped, and the new original is sent to
        /// other clients.
        /// </summary>
        void ReconcileExistingAppraisals()
        {
            if (!ValueEffectActive() || !RoundDirector.instance)
                return;
            var director = RoundDirector.instance;
            long available = (int)AvailableHaul.GetValue(director);
            foreach (var item in FindObjectsByType<ValuableObject>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (!(bool)Appraised.GetValue(item))
                    continue;
                var original = (float)OriginalValue.GetValue(item);
                var current = (float)CurrentValue.GetValue(item);
                PhotonView view = null;
                if (SemiFunc.IsMultiplayer())
                {
                    view = ValuableView.GetValue(item) as PhotonView;
                    if (view == null || view.ViewID == 0 || current != original)
                        continue;
                }
                if (ApplyAppraisal(item, original, current, out var adjusted))
                {
                    available += (long)(int)(float)CurrentValue.GetValue(item) - (int)current;
                    if (view)
                        view.RPC("DollarValueSetRPC", RpcTarget.Others, adjusted);
                }
            }
            // The haul total is kept in long while summing and clamped to the range 0 to
            // int.MaxValue when written back.
            AvailableHaul.SetValue(director, (int)Math.Max(0, Math.Min(int.MaxValue, available)));
        }

        /// <summary>
        /// Records whether the item was still unappraised, so only the first native appraisal gets
        /// scaled.
        /// </summary>
        static void BeforeNativeAppraisal(ValuableObject __instance, out bool __state)
        {
            __state = instance && instance.ValueEffectActive() && !(bool)Appraised.GetValue(__instance);
        }

        static void AfterNativeAppraisal(ValuableObject __instance, bool __state)
        {
            if (!__state || !instance || !instance.ValueEffectActive() || !(bool)Appraised.GetValue(__instance))
                return;
            instance.ApplyAppraisal(__instance, (float)OriginalValue.GetValue(__instance), (float)CurrentValue.GetValue(__instance), out _);
        }

        /// <summary>
        /// Scales an item's original and current value once. For example, original 500 with current
        /// 480 at +30% becomes 650 and 624; the original is floored at 1. Items already in the map,
        /// and items with a non-positive original, are left alone.
        /// </summary>
        bool ApplyAppraisal(ValuableObject item, float original, float current, out float adjusted)
        {
            adjusted = original;
            if (original <= 0f || valuableOriginalAppraisals.ContainsKey(item))
                return false;
            var multiplier = PercentMultiplier(run.Active.Amount);
            adjusted = Mathf.Max(1f, Mathf.Round(original * multiplier));
            valuableOriginalAppraisals.Add(item, original);
            OriginalValue.SetValue(item, adjusted);
            CurrentValue.SetValue(item, Mathf.Max(0f, Mathf.Round(current * multiplier)));
            if (debug.Value) Logger.LogInfo($"Valuable appraisal: {original} -> {adjusted}");
            return true;
        }

        static void InstallValuableMassPatches(Harmony harmony)
        {
            var native = new HarmonyMethod(typeof(Plugin), nameof(InterceptValuableMass));
            harmony.Patch(AccessTools.Method(typeof(PhysGrabObject), "OverrideTimersTick"), transpiler: native);
            harmony.Patch(AccessTools.Method(typeof(PhysGrabObject), "ResetMass"), transpiler: native);
        }

        /// <summary>
        /// Rescans valuables only when the mass percent changes, and restores every recorded mass
        /// when it drops to 0.
        /// </summary>
        void UpdateValuableMasses()
        {
            var modifier = EffectiveModifier("treasureMass");
            if (modifier == valuableMassModifier) return;
            if (modifier == 0) { RestoreValuableMasses(); return; }
            valuableMassModifier = modifier;
            foreach (var item in FindObjectsByType<ValuableObject>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                var held = item.GetComponent<PhysGrabObject>();
                if (held && held.rb)
                {
                    if (!valuableBaseMasses.TryGetValue(held.rb, out var native)) native = held.rb.mass;
                    SetValuableMass(held.rb, native, held);
                }
            }
        }

        void RestoreValuableMasses()
        {
            foreach (var pair in valuableBaseMasses)
                if (pair.Key) pair.Key.mass = pair.Value;
            valuableBaseMasses.Clear();
            valuableMassModifier = 0;
        }

        /// <summary>
        /// Replaces mass assignments in the patched methods. Non-valuables receive the assigned
        /// value as is; valuables store it as their base and get it scaled with a floor of 0.001.
        /// For example, 2 at -50% becomes 1.
        /// </summary>
        static void SetValuableMass(Rigidbody body, float native, PhysGrabObject owner)
        {
            if (!instance || instance.valuableMassModifier == 0 || !owner.GetComponent<ValuableObject>())
            {
                body.mass = native;
                return;
            }
            instance.valuableBaseMasses[body] = native;
            body.mass = Mathf.Max(0.001f, native * PercentMultiplier(instance.valuableMassModifier));
        }

        static IEnumerable<CodeInstruction> InterceptValuableMass(IEnumerable<CodeInstruction> instructions)
        {
            var setter = AccessTools.PropertySetter(typeof(Rigidbody), nameof(Rigidbody.mass));
            var replacement = AccessTools.Method(typeof(Plugin), nameof(SetValuableMass));
            foreach (var code in instructions)
            {
                if ((code.opcode == OpCodes.Callvirt || code.opcode == OpCodes.Call) && Equals(code.operand, setter))
                {
                    // Loading the object itself before the setter call gives the stack body,
                    // value, owner, which matches SetValuableMass. The setter's labels move to
                    // this first new instruction.
                    var owner = new CodeInstruction(OpCodes.Ldarg_0) { labels = code.labels };
                    code.labels = new List<Label>();
                    yield return owner;
                    code.opcode = OpCodes.Call;
                    code.operand = replacement;
                }
                yield return code;
            }
        }
        static void InstallEnemyAudioPatches(Harmony harmony)
        {
            if (SoundLowPass == null || LowPassVolume == null)
                throw new MissingFieldException("Enemy loop audio fields unavailable.");
            harmony.Patch(AccessTools.Method(typeof(EnemyParent), "SpawnRPC"), postfix: new HarmonyMethod(typeof(Plugin), nameof(RegisterEnemySounds)));
            var play = AccessTools.Method(typeof(Sound), nameof(Sound.Play), new[] { typeof(Vector3), typeof(float), typeof(float), typeof(float), typeof(float) });
            harmony.Patch(play, postfix: new HarmonyMethod(typeof(Plugin), nameof(AfterEnemySoundPlayed)));
            harmony.Patch(AccessTools.Method(typeof(Sound), nameof(Sound.PlayLoop)), transpiler: new HarmonyMethod(typeof(Plugin), nameof(InterceptEnemyLoopVolume)));
        }

        static void RegisterEnemySounds(EnemyParent __instance)
        {
            if (instance && GameManager.instance && RunManager.instance && SemiFunc.RunIsLevel())
                instance.RegisterSounds(__instance);
        }

        /// <summary>
        /// Records every Sound found in fields of type Sound, Sound[] or List&lt;Sound&gt; on any
        /// behaviour under the enemy, including inactive ones, and maps each to that enemy.
        /// </summary>
        void RegisterSounds(EnemyParent enemy)
        {
            foreach (var behaviour in enemy.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (!behaviour)
                    continue;
                var type = behaviour.GetType();
                if (!enemySoundFields.TryGetValue(type, out var fields))
                {
                    fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        .Where(field => field.FieldType == typeof(Sound) || field.FieldType == typeof(Sound[]) || field.FieldType == typeof(List<Sound>)).ToArray();
                    enemySoundFields.Add(type, fields);
                }
                foreach (var field in fields)
                {
                    var value = field.GetValue(behaviour);
                    if (value is Sound sound) enemySounds[sound] = enemy;
                    if (value is IEnumerable<Sound> sounds)
                        foreach (var item in sounds.Where(item => item != null))
                            enemySounds[item] = enemy;
                }
            }
        }

        bool IsEnemySound(Sound sound) => enemySounds.TryGetValue(sound, out var owner) && owner;
        
        /// <summary>
        /// The multiplier is clamped to the range 0 to 1, so the effect can only lower volume: -40
        /// gives 0.6 and +20 gives 1. On a change, loops that are already playing are rescaled from
        /// their native volume, while one-shot sounds are scaled as they play.
        /// </summary>
        void UpdateEnemyAudio()
        {
            var multiplier = Mathf.Clamp01(1f + EffectiveModifier("enemyAudio") / 100f);
            if (enemyAudioMultiplier == multiplier)
                return;
            enemyAudioMultiplier = multiplier;
            if (multiplier == 1f)
            {
                RestoreEnemyLoopVolumes();
                return;
            }
            // Enemies spawned before the patch-driven registration are picked up here by scanning
            // all enemy parents.
            foreach (var enemy in FindObjectsByType<EnemyParent>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                RegisterSounds(enemy);
            foreach (var sound in enemySounds.Keys)
                if (sound.Source && sound.Source.loop)
                {
                    if (!enemyLoopVolumes.TryGetValue(sound, out var native))
                        native = ReadLoopVolume(sound);
                    WriteLoopVolume(sound, ScaleTrackedLoopVolume(native, sound));
                }
        }

        void RestoreEnemyLoopVolumes()
        {
            foreach (var pair in enemyLoopVolumes)
                if (pair.Key.Source && pair.Key.Source.loop)
                    WriteLoopVolume(pair.Key, pair.Value);
            enemyLoopVolumes.Clear();
        }

        void RestoreEnemyAudio()
        {
            RestoreEnemyLoopVolumes();
            enemySounds.Clear();
            enemyAudioMultiplier = 1f;
        }

        static void AfterEnemySoundPlayed(Sound __instance, AudioSource __result)
        {
            if (instance && __result && instance.enemyAudioMultiplier != 1f && instance.IsEnemySound(__instance))
                __result.volume *= instance.enemyAudioMultiplier;
        }

        /// <summary>
        /// Loop volume lives in the low-pass logic when the sound has one, otherwise on the audio
        /// source.
        /// </summary>
        static float ReadLoopVolume(Sound sound)
        {
            return SoundLowPass.GetValue(sound) is AudioLowPassLogic logic && logic ? (float)LowPassVolume.GetValue(logic) : sound.Source.volume;
        }

        static void WriteLoopVolume(Sound sound, float volume)
        {
            if (SoundLowPass.GetValue(sound) is AudioLowPassLogic logic && logic)
                LowPassVolume.SetValue(logic, volume);
            else
                sound.Source.volume = volume;
        }

        /// <summary>
        /// Records the volume that the native code assigns as the base, then returns it multiplied.
        /// Non-enemy sounds, and any sound while the multiplier is 1, pass through unchanged.
        /// </summary>
        static float ScaleTrackedLoopVolume(float volume, Sound sound)
        {
            if (!instance || instance.enemyAudioMultiplier == 1f || !instance.IsEnemySound(sound))
                return volume;
            instance.enemyLoopVolumes[sound] = volume;
            return volume * instance.enemyAudioMultiplier;
        }

        static IEnumerable<CodeInstruction> InterceptEnemyLoopVolume(IEnumerable<CodeInstruction> instructions)
        {
            var setter = AccessTools.PropertySetter(typeof(AudioSource), nameof(AudioSource.volume));
            var replacement = AccessTools.Method(typeof(Plugin), nameof(ScaleTrackedLoopVolume));
            foreach (var code in instructions)
            {
                if ((code.opcode == OpCodes.Callvirt || code.opcode == OpCodes.Call) && Equals(code.operand, setter) ||
                    code.opcode == OpCodes.Stfld && Equals(code.operand, LowPassVolume))
                {
                    // The stack goes from target and value to target, value and the Sound; the
                    // call returns the scaled value, leaving target and scaled value for the
                    // original store.
                    var owner = new CodeInstruction(OpCodes.Ldarg_0) { labels = code.labels };
                    code.labels = new List<Label>();
                    yield return owner;
                    yield return new CodeInstruction(OpCodes.Call, replacement);
                }
                yield return code;
            }
        }
        static void InstallMapAndHunterAimPatches(Harmony harmony)
        {
            if (NativeMapActive == null || NativeMapParent == null)
                throw new MissingFieldException("Native map visibility fields unavailable.");
            harmony.Patch(AccessTools.Method(typeof(Map), nameof(Map.ActiveSet)), transpiler: new HarmonyMethod(typeof(Plugin), nameof(InterceptMapVisibility)));
            harmony.Patch(AccessTools.Method(typeof(EnemyHunter), "StateAim"), transpiler: new HarmonyMethod(typeof(Plugin), nameof(InterceptHunterAimClock)));
        }

        /// <summary>
        /// Clients take the card from the snapshot for this stage; the host and offline players use
        /// their own active card.
        /// </summary>
        bool MapJammed()
        {
            if (!GameManager.instance || !RunManager.instance || !SemiFunc.RunIsLevel() || SemiFunc.IsMultiplayer() && (!NetworkActive || authorityChanged)) return false;
            var card = run.Active;
            if (NetworkActive && !PhotonNetwork.IsMasterClient) card = SnapshotForStage ? networkSnapshot.Selected : null;
            return card != null && card.Effect == "mapJam";
        }

        /// <summary>
        /// Replaces the single SetActive call in Map.ActiveSet. While jammed the parent stays
        /// hidden and the map is remembered; otherwise the requested visibility passes through and
        /// a remembered map is forgotten.
        /// </summary>
        static void SetMapVisibility(GameObject parent, bool visible, Map map)
        {
            var jammed = instance && instance.MapJammed();
            if (instance)
            {
                if (jammed) instance.hiddenMap = map;
                else if (instance.hiddenMap == map) instance.hiddenMap = null;
            }
            parent.SetActive(visible && !jammed);
        }

        /// <summary>
        /// Hides the current map's display parent each frame while jammed, and restores it once the
        /// jam ends or the map changes.
        /// </summary>
        void UpdateMapVisibility()
        {
            if (!MapJammed()) { RestoreMapVisibility(); return; }
            var map = Map.Instance;
            if (!map || map == hiddenMap) return;
            RestoreMapVisibility();
            if (!(NativeMapParent.GetValue(map) is GameObject parent) || !parent) return;
            hiddenMap = map;
            parent.SetActive(false);
        }

        void RestoreMapVisibility()
        {
            var map = hiddenMap;
            hiddenMap = null;
            if (!map)
                return;
            // The parent is set back to the map's own Active value, not simply turned on.
            if (NativeMapParent.GetValue(map) is GameObject parent && parent)
                parent.SetActive((bool)NativeMapActive.GetValue(map));
        }

        /// <summary>
        /// Divides the frame time by 1 minus the percent during a hunter-aim card. At Amount 50
        /// each frame counts double, for example 0.016 becomes 0.032; negative amounts slow the
        /// timer.
        /// </summary>
        static float HunterAimDelta()
        {
            var native = Time.deltaTime;
            if (!instance || !GameManager.instance || !RunManager.instance || !SemiFunc.RunIsLevel() || !SemiFunc.IsMasterClientOrSingleplayer() || instance.authorityChanged)
                return native;
            var card = instance.run.Active;
            if (card == null || card.Effect != "hunterAim")
                return native;
            return native / (1f - card.Amount / 100f);
        }

        static IEnumerable<CodeInstruction> InterceptMapVisibility(IEnumerable<CodeInstruction> instructions)
        {
            var setActive = AccessTools.Method(typeof(GameObject), nameof(GameObject.SetActive), new[] { typeof(bool) });
            var replacement = AccessTools.Method(typeof(Plugin), nameof(SetMapVisibility));
            var replaced = 0;
            foreach (var code in instructions)
            {
                if (code.opcode == OpCodes.Callvirt && Equals(code.operand, setActive))
                {
                    var owner = new CodeInstruction(OpCodes.Ldarg_0) { labels = code.labels };
                    code.labels = new List<Label>();
                    yield return owner;
                    code.opcode = OpCodes.Call;
                    code.operand = replacement;
                    replaced++;
                }
                yield return code;
            }
            // Exactly one SetActive call is expected in ActiveSet; any other count throws during
            // patching, which makes Awake fail.
            if (replaced != 1) throw new InvalidOperationException("Unexpected native map visibility code.");
        }

        static IEnumerable<CodeInstruction> InterceptHunterAimClock(IEnumerable<CodeInstruction> instructions)
        {
            var native = AccessTools.PropertyGetter(typeof(Time), nameof(Time.deltaTime));
            var replacement = AccessTools.Method(typeof(Plugin), nameof(HunterAimDelta));
            var replaced = 0;
            foreach (var code in instructions)
            {
                if (code.opcode == OpCodes.Call && Equals(code.operand, native))
                {
                    code.operand = replacement;
                    replaced++;
                }
                yield return code;
            }
            // Exactly one deltaTime read is expected in StateAim, for the same reason.
            if (replaced != 1) throw new InvalidOperationException("Unexpected Huntsman aim timer code.");
        }
    }
}
