/*
 * Lets the host price each photo taken by the hard-dependency camera plugin from what the photo
 * captured, and books that price in a payout ledger. Awake loads settings, finds the camera
 * plugin's detection, picture and helper members by reflection, and patches the picture
 * coroutine's MoveNext with a prefix, a transpiler and a finalizer. Within one photo,
 * BeginPhotoStep opens a PhotoShot, SnapshotPhoto turns detected entities into captures and a
 * reward, PreparePrice reserves a payout that replaces the old picture value, ConfirmPhoto commits
 * it after the picture spawns, and EndPhotoStep releases whatever is still pending. A shared
 * epoch, bumped by every reset, voids shots that began before an orbit return, lobby end or new
 * round. Guests report ghost sightings to the host through a named message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using HarmonyLib;
using UnityEngine;

namespace Quaroren.LethalSnapRewards;

/// <summary>
/// The plugin loads only after the hard dependency. The two soft dependencies are optional: without
/// them the emote and bracken readers stay unconfigured and their bonuses are never detected.
/// </summary>
[BepInPlugin(PluginId, "Lethal Snap Rewards Addon", PluginVersion)]
[BepInDependency("LethalSnapReborn", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency(EmotePluginId, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(BrackenPluginId, BepInDependency.DependencyFlags.SoftDependency)]
public sealed class RewardsPreviewPlugin : BaseUnityPlugin
{
    public const string PluginId = "local.quaroren.lethalsnap.rewards.preview";
    public const string PluginVersion = "1.0.0";
    public const string EmotePluginId = "com.seeya.muchbetteremotes";
    /// <summary>
    /// Name of the custom message carrying ghost sightings from guests to the host. Sender and
    /// receiver both use this constant, so changing it keeps the two sides matched.
    /// </summary>
    private const string GhostPhotoMessage = "quaroren.lethalsnap.rewards.ghost-photo.v1";
    public const string BrackenPluginId = "Ovchinikov.SnatchinBracken.Main";
    private static ManualLogSource log = null!;
    private static PhotoRewardCalculator calculator = null!;
    private static RewardSettings settings = null!;
    /// <summary>
    /// Fallback price names keyed by exact enemy class. SnapshotPhoto passes the entry for the
    /// enemy's runtime type, or null when absent, to ResolveMonsterPriceName next to the enemy's
    /// own name. Subclasses of a listed type do not match, because the lookup uses GetType().
    /// </summary>
    private static readonly Dictionary<Type, string> VanillaPriceNames = new()
    {
        [typeof(SandSpiderAI)] = "Bunker Spider",
        [typeof(CentipedeAI)] = "Centipede",
        [typeof(HoarderBugAI)] = "Hoarding Bug",
        [typeof(CrawlerAI)] = "Crawler",
        [typeof(PufferAI)] = "Puffer",
        [typeof(FlowermanAI)] = "Flowerman",
        [typeof(SpringManAI)] = "Spring",
        [typeof(DressGirlAI)] = "Girl",
        [typeof(JesterAI)] = "Jester",
        [typeof(NutcrackerEnemyAI)] = "Nutcracker",
        [typeof(MaskedPlayerEnemy)] = "Masked",
        [typeof(ButlerEnemyAI)] = "Butler",
        [typeof(ButlerBeesEnemyAI)] = "Butler Bees",
        [typeof(BlobAI)] = "Blob",
        [typeof(CaveDwellerAI)] = "Maneater",
        [typeof(ClaySurgeonAI)] = "Clay Surgeon",
        [typeof(MouthDogAI)] = "MouthDog",
        [typeof(ForestGiantAI)] = "ForestGiant",
        [typeof(SandWormAI)] = "Earth Leviathan",
        [typeof(BaboonBirdAI)] = "Baboon Hawk",
        [typeof(FlowerSnakeEnemy)] = "Tulip Snake",
        [typeof(RedLocustBees)] = "Red Locust Bees",
        [typeof(DocileLocustBeesAI)] = "Docile Locust Bees",
        [typeof(DoublewingAI)] = "Manticoil",
        [typeof(RadMechAI)] = "Old Bird",
        [typeof(BushWolfEnemy)] = "Bush Wolf",
        [typeof(GiantKiwiAI)] = "GiantKiwi",
        [typeof(PumaAI)] = "Feiopar",
        [typeof(StingrayAI)] = "Backwater Gunkfish",
        [typeof(CadaverBloomAI)] = "Cadaver Bloom",
    };
    /// <summary>
    /// Members of the camera plugin's visible-entity type, bound in Awake after their field types
    /// are checked as ulong, string and bool. SnapshotPhoto reads them and CaptureCadaverGrowths
    /// writes them.
    /// </summary>
    private static FieldInfo? visibleId, visibleName, visiblePlayer;
    private static MethodInfo? findRig;
    private static PropertyInfo? currentEmote;
    /// <summary>
    /// Emote ids read from the emote plugin's constants. They stay null unless ConfigureEmotes
    /// succeeds, and findRig is null in the same case.
    /// </summary>
    private static HashSet<int>? specialEmotes;
    /// <summary>
    /// Private game fields read by reflection. Each one is null-checked before use, so a renamed
    /// field turns off only the special state that relies on it.
    /// </summary>
    private static readonly FieldInfo? NutcrackerInspecting = AccessTools.Field(typeof(NutcrackerEnemyAI), "isInspecting");
    private static readonly FieldInfo? ForestKeeperEating = AccessTools.Field(typeof(ForestGiantAI), "inEatingPlayerAnimation");
    private static readonly FieldInfo? ManeaterScrapEaten = AccessTools.Field(typeof(CaveDwellerAI), "scrapEaten");
    private static readonly FieldInfo? ManeaterTransforming = AccessTools.Field(typeof(CaveDwellerAI), "inTransformingAnimation");
    private static readonly FieldInfo? ManeaterLeaping = AccessTools.Field(typeof(CaveDwellerAI), "leaping");
    private static readonly FieldInfo? SpiderReachedWallPosition = AccessTools.Field(typeof(SandSpiderAI), "reachedWallPosition");
    private static readonly FieldInfo? SpiderWrappingBody = AccessTools.Field(typeof(SandSpiderAI), "spoolingPlayerBody");
    private static readonly FieldInfo? CoilHeadOnCooldown = AccessTools.Field(typeof(SpringManAI), "setOnCooldown");
    private static readonly FieldInfo? FoxDragging = AccessTools.Field(typeof(BushWolfEnemy), "dragging");
    private static readonly FieldInfo? FoxKilling = AccessTools.Field(typeof(BushWolfEnemy), "inKillAnimation");
    private static readonly FieldInfo? FeioparRelocating = AccessTools.Field(typeof(PumaAI), "relocatingToNewTree");
    private static readonly FieldInfo? BrackenKillAnimation = AccessTools.Field(typeof(FlowermanAI), "killAnimationCoroutine");
    private static PropertyInfo? brackenDataInstance, brackenBindings, brackenExecutionDistance;
    private static readonly PayoutLedger ledger = new PayoutLedger();
    /// <summary>
    /// One PhotoShot per picture state machine instance. The table is weakly keyed, so entries go
    /// away along with finished coroutines and need no clearing.
    /// </summary>
    private static readonly ConditionalWeakTable<object, PhotoShot> shots = new();
    private static NetworkManager? currentNetwork;
    private static StartOfRound? currentRound;
    /// <summary>
    /// Incremented by every ResetPayouts. A shot keeps the epoch from when it opened, and CanPrice
    /// rejects it once the two differ.
    /// </summary>
    private static long epoch;
    private static FieldInfo? cameraField, pictureField, photoIdField;
    private static MethodInfo? detectMethod, legacyPrice, descriptionMethod;
    private static FieldInfo? cameraDetector, detectorCamera, detectorMask;
    private static MethodInfo? detectorInRange, detectorInViewport;
    private static Type? visibleEntityType;
    /// <summary>
    /// Gives cadaver growth roots ids that stay the same across photos, keyed by exact root
    /// position, until the next reset clears them.
    /// </summary>
    private static readonly Dictionary<Vector3, ulong> growthIds = new();
    /// <summary>
    /// Latest ghost sighting reported by each guest, keyed by sender client id. A newer message
    /// overwrites an older one, and each entry is used at most once.
    /// </summary>
    private static readonly Dictionary<ulong, GhostPhoto> ghostPhotos = new();
    private static CustomMessagingManager? ghostMessages;
    private HarmonyLib.Harmony? harmony;

    private void Awake()
    {
        // The logger is stored first so the catch block below can report any failure that comes
        // later.
        log = Logger;
        try
        {
            // The settings file is written from the embedded defaults only when it is missing.
            // CreateNew throws if the file appears in between, and that disables the plugin
            // through the catch below.
            var path = Path.Combine(Paths.ConfigPath, "Quaroren.LethalSnapRewards.cfg");
            Directory.CreateDirectory(Paths.ConfigPath);
            if (!File.Exists(path))
            {
                using (var source = typeof(RewardsPreviewPlugin).Assembly.GetManifestResourceStream("LethalSnapRewards.Defaults.cfg")
                    ?? throw new InvalidOperationException("Missing embedded reward settings."))
                using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
                    source.CopyTo(output);
                log.LogInfo($"[LSREWARD] Created config {path}");
            }
            settings = RewardSettings.Parse(File.ReadAllText(path), message => log.LogWarning($"[LSREWARD] {message}"));
            calculator = new PhotoRewardCalculator(settings);
            var detectionType = AccessTools.TypeByName("LethalSnapProject.Behaviour.DetectionSystem");
            var detect = detectionType == null ? null : AccessTools.Method(detectionType, "GetVisibleEntities");
            // The visible-entity type is taken from the detection method's generic return type (a
            // list of entities), so its element type must exist for the layout checks below.
            if (detect is not { ReturnType.IsGenericType: true })
                throw new MissingMethodException("LethalSnapReborn.GetVisibleEntities");
            var entityType = detect.ReturnType.GetGenericArguments()[0];
            visibleEntityType = entityType;
            visibleId = AccessTools.Field(entityType, "networkID");
            visibleName = AccessTools.Field(entityType, "name");
            visiblePlayer = AccessTools.Field(entityType, "isPlayer");
            // A wrong member type here would make the later unboxing casts in SnapshotPhoto throw.
            // Failing now instead disables the whole plugin cleanly.
            if (visibleId == null || visibleName == null || visiblePlayer == null
                || visibleId.FieldType != typeof(ulong) || visibleName.FieldType != typeof(string)
                || visiblePlayer.FieldType != typeof(bool)) throw new MissingMemberException("LethalSnapReborn.VisibleEntity layout");
            // Both readers are set up before patching. Their failure only lowers what gets
            // detected and never stops loading.
            var emotesReady = ConfigureEmotes();
            var brackenReady = ConfigureBracken();
            harmony = new HarmonyLib.Harmony(PluginId);
            InstallPatches(harmony, detect);
            PolaroidSlots.Separate();
            PolaroidTerminalCompatibility.Install(harmony, log);
            log.LogInfo($"[LSREWARD] READY version={PluginVersion} mode=PAYOUT emoteReader={(emotesReady ? "READY" : "UNAVAILABLE")} brackenReader={(brackenReady ? "READY" : "UNAVAILABLE")}");
        }
        catch (Exception error)
        {
            // Any failed step, including a transpiler that throws during Patch, removes every
            // patch under this id, so the game never runs a half-patched photo path.
            harmony?.UnpatchAll(PluginId);
            log.LogError($"[LSREWARD] DISABLED {error}");
        }
    }

    /// <summary>
    /// Binds the bracken plugin's shared data singleton and its drag bindings and favorite-spot
    /// distance properties. It returns false without logging if any member is missing or has an
    /// unexpected type, and ReadBrackenSpecialState then always returns None.
    /// </summary>
    private static bool ConfigureBracken()
    {
        if (!Chainloader.PluginInfos.TryGetValue(BrackenPluginId, out var plugin) || plugin.Instance == null) return false;
        var shared = plugin.Instance.GetType().Assembly.GetType("SnatchinBracken.Patches.data.SharedData");
        brackenBindings = shared?.GetProperty("BindedDrags");
        brackenExecutionDistance = shared?.GetProperty("DistanceFromFavorite");
        if (brackenBindings == null || brackenBindings.PropertyType != typeof(Dictionary<FlowermanAI, PlayerControllerB>)
            || brackenExecutionDistance == null || brackenExecutionDistance.PropertyType != typeof(float)
            || BrackenKillAnimation == null || BrackenKillAnimation.FieldType != typeof(Coroutine)) return false;
        var instance = shared?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
        if (instance == null || instance.PropertyType != shared) return false;
        brackenDataInstance = instance;
        return true;
    }

    /// <summary>
    /// Accepts only emote plugin version 1.0.0 with a static Of(PlayerControllerB) that returns the
    /// rig and an int Current property. Every special emote id must be an int constant, so if even
    /// one of the fourteen is missing the reader is not enabled.
    /// </summary>
    private static bool ConfigureEmotes()
    {
        if (!Chainloader.PluginInfos.TryGetValue(EmotePluginId, out var plugin) || plugin.Instance == null)
        { log.LogWarning("[LSREWARD] MuchBetterEmotes unavailable."); return false; }
        if (plugin.Metadata.Version != new Version(1, 0, 0)) { log.LogWarning($"[LSREWARD] Unsupported MuchBetterEmotes version {plugin.Metadata.Version}"); return false; }
        var assembly = plugin.Instance.GetType().Assembly;
        var emoteRig = assembly.GetType("MuchBetterEmotes.EmoteRig");
        var emoteDefs = assembly.GetType("MuchBetterEmotes.EmoteDefs");
        var of = emoteRig == null ? null : AccessTools.Method(emoteRig, "Of", new[] { typeof(PlayerControllerB) });
        var current = emoteRig == null ? null : AccessTools.Property(emoteRig, "Current");
        if (emoteDefs == null || of is not { IsStatic: true } || of.ReturnType != emoteRig
            || current is not { PropertyType: var value } || value != typeof(int)) { log.LogWarning("[LSREWARD] Unsupported MuchBetterEmotes rig layout."); return false; }
        var emotes = new HashSet<int>();
        foreach (var id in new[] { "MiddleFinger", "Clap", "Shy", "Griddy", "Twerk", "Salute", "Prisyadka", "Sign", "ThumbsUp", "Wave", "SixSeven", "DoubleMiddleFinger", "DoubleClap", "SignShown" })
        {
            var field = AccessTools.Field(emoteDefs, id);
            if (field is not { IsLiteral: true, FieldType: var type } || type != typeof(int)) { log.LogWarning($"[LSREWARD] Missing special emote definition {id}"); return false; }
            // Literal fields have no storage, so the value comes from the metadata constant
            // instead of GetValue.
            emotes.Add((int)field.GetRawConstantValue()!);
        }
        // All three are assigned together only after every check passes, so ReadEmote never sees a
        // partial setup.
        findRig = of; currentEmote = current; specialEmotes = emotes;
        return true;
    }

    private static void InstallPatches(HarmonyLib.Harmony patches, MethodInfo detect)
    {
        var polaroid = AccessTools.TypeByName("LethalSnapProject.Behaviour.PolaroidItem");
        var helper = AccessTools.TypeByName("LethalSnapProject.Behaviour.PictureHelper");
        var pictureType = AccessTools.TypeByName("LethalSnapProject.Behaviour.PictureItem");
        if (polaroid == null || helper == null || pictureType == null) throw new TypeLoadException("LethalSnapReborn picture types");
        var spawn = AccessTools.Method(polaroid, "SpawnPicture");
        // The picture coroutine is async, so its body runs inside the state machine's MoveNext.
        // Patching that method is how the hooks reach the detection, price and spawn calls.
        var asyncAttribute = spawn == null ? null : spawn.GetCustomAttribute<AsyncStateMachineAttribute>();
        var state = asyncAttribute?.StateMachineType;
        // A value-type state machine would arrive as a fresh box on every step. Reference
        // identity, which the shot table relies on, would then not hold between steps.
        if (state == null || state.IsValueType) throw new TypeLoadException("LethalSnapReborn SpawnPicture state machine");
        // State machine fields that hold the camera item, the spawned picture and the picture id.
        // BeginPhotoStep, ConfirmPhoto and SnapshotPhoto read them later.
        cameraField = AccessTools.Field(state, "<>4__this");
        pictureField = AccessTools.Field(state, "<picture>5__5");
        photoIdField = AccessTools.Field(state, "pictureID");
        cameraDetector = AccessTools.Field(polaroid, "detectionSystem");
        detectorCamera = AccessTools.Field(detect.DeclaringType!, "_camera");
        detectorMask = AccessTools.Field(detect.DeclaringType!, "_layerMask");
        detectorInRange = AccessTools.Method(detect.DeclaringType!, "IsInRange");
        detectorInViewport = AccessTools.Method(detect.DeclaringType!, "IsInViewPort");
        detectMethod = detect;
        // Both helpers take the entity list plus a bool. The transpiler finds their call sites by
        // matching on these exact overloads.
        legacyPrice = AccessTools.Method(helper, "ComputePictureValue", new[] { detect.ReturnType, typeof(bool) });
        descriptionMethod = AccessTools.Method(helper, "MakePictureDescription", new[] { detect.ReturnType, typeof(bool) });
        var moveNext = AccessTools.Method(state, "MoveNext");
        var orbitReturn = AccessTools.Method(typeof(StartOfRound), "SetShipReadyToLand");
        var lobbyEnd = AccessTools.Method(typeof(StartOfRound), "OnDestroy");
        if (cameraField == null || pictureField == null || pictureField.FieldType != pictureType || photoIdField == null || legacyPrice == null
            || legacyPrice.ReturnType != typeof(int) || descriptionMethod == null || moveNext == null || orbitReturn == null || lobbyEnd == null)
            throw new MissingMemberException("LethalSnapReborn photo payout hooks");
        // The prefix opens the shot, the transpiler reroutes the calls, and the finalizer releases
        // an unconfirmed payout after each step, including steps that throw.
        patches.Patch(moveNext, prefix: new HarmonyMethod(typeof(RewardsPreviewPlugin), nameof(BeginPhotoStep)),
            transpiler: new HarmonyMethod(typeof(RewardsPreviewPlugin), nameof(PatchPhotoCalls)),
            finalizer: new HarmonyMethod(typeof(RewardsPreviewPlugin), nameof(EndPhotoStep)));
        patches.Patch(orbitReturn, postfix: new HarmonyMethod(typeof(RewardsPreviewPlugin), nameof(OnOrbitReturned)));
        patches.Patch(lobbyEnd, prefix: new HarmonyMethod(typeof(RewardsPreviewPlugin), nameof(OnLobbyEnded)));
        var startOfRound = AccessTools.Method(typeof(StartOfRound), "Start");
        // Registers the ghost message handler when a round starts. The TakePictureServerRpc prefix
        // runs on guests before the RPC leaves, so their sighting can reach the host ahead of the
        // photo.
        patches.Patch(startOfRound, postfix: new(typeof(RewardsPreviewPlugin), nameof(RegisterGhostPhotoHandler)));
        var takePicture = AccessTools.Method(polaroid, "TakePictureServerRpc", new[] { typeof(int), typeof(int) });
        patches.Patch(takePicture, prefix: new(typeof(RewardsPreviewPlugin), nameof(SendGuestGhostPhoto)));
    }

    /// <summary>
    /// Rewrites MoveNext through four phases. After detection, the list is duplicated for
    /// SnapshotPhoto. The description flag is forced to true. The old price call is replaced by
    /// PreparePrice(state). After Spawn, the network object is kept for ConfirmPhoto. Each call
    /// must come in order and lie outside exception-block boundaries, or Patch throws and Awake
    /// disables the plugin.
    /// </summary>
    private static IEnumerable<CodeInstruction> PatchPhotoCalls(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
    {
        var spawn = AccessTools.Method(typeof(NetworkObject), nameof(NetworkObject.Spawn), new[] { typeof(bool) })!;
        var snapshot = AccessTools.Method(typeof(RewardsPreviewPlugin), nameof(SnapshotPhoto))!;
        var price = AccessTools.Method(typeof(RewardsPreviewPlugin), nameof(PreparePrice))!;
        var confirm = AccessTools.Method(typeof(RewardsPreviewPlugin), nameof(ConfirmPhoto))!;
        var spawnedFlag = generator.DeclareLocal(typeof(bool));
        var result = new List<CodeInstruction>();
        var phase = 0;
        foreach (var instruction in instructions)
        {
            if (instruction.Calls(detectMethod!))
            {
                if (phase != 0 || instruction.blocks.Count != 0) throw new InvalidOperationException("Unexpected detection call");
                result.Add(instruction);
                // Stack after detection: [list]. Dup and ldarg_0 give [list, list, state],
                // SnapshotPhoto consumes two of those, and the original list is left for the
                // game's code.
                result.Add(new(OpCodes.Dup));
                result.Add(new(OpCodes.Ldarg_0));
                result.Add(new(OpCodes.Call, snapshot));
                phase = 1;
            }
            else if (instruction.Calls(descriptionMethod!))
            {
                if (phase != 1 || instruction.blocks.Count != 0) throw new InvalidOperationException("Unexpected description call");
                // The original bool argument is dropped and replaced with 1. Jump labels move to
                // the pop so branches that targeted the call still run the swap. Description calls
                // can repeat, so this step does not advance the phase.
                var popDescriptionFlag = new CodeInstruction(OpCodes.Pop) { labels = instruction.labels };
                instruction.labels = new();
                result.Add(popDescriptionFlag);
                result.Add(new(OpCodes.Ldc_I4_1));
                result.Add(instruction);
            }
            else if (instruction.Calls(legacyPrice!))
            {
                if (phase != 1 || instruction.blocks.Count != 0) throw new InvalidOperationException("Unexpected price call");
                var popPriceFlag = new CodeInstruction(OpCodes.Pop) { labels = instruction.labels };
                // Two pops remove the bool and the list from the stack. PreparePrice(state) then
                // leaves the int the old helper would have returned. The old call instruction is
                // left out, and its labels now sit on the first pop.
                result.Add(popPriceFlag); result.Add(new(OpCodes.Pop));
                result.Add(new(OpCodes.Ldarg_0));
                result.Add(new(OpCodes.Call, price));
                phase = 2;
            }
            else if (instruction.Calls(spawn))
            {
                if (phase != 2 || instruction.blocks.Count != 0) throw new InvalidOperationException("Unexpected spawn call");
                // Stack before Spawn(bool): [netObject, flag]. The flag is stored, the object
                // duplicated and the flag reloaded, so Spawn consumes one copy and
                // ConfirmPhoto(netObject, state) receives the other.
                var storeSpawnFlag = new CodeInstruction(OpCodes.Stloc, spawnedFlag) { labels = instruction.labels };
                instruction.labels = new();
                result.Add(storeSpawnFlag);
                result.Add(new(OpCodes.Dup)); result.Add(new(OpCodes.Ldloc, spawnedFlag)); result.Add(instruction);
                result.Add(new(OpCodes.Ldarg_0)); result.Add(new(OpCodes.Call, confirm));
                phase = 3;
            }
            else result.Add(instruction);
        }
        // If any call was never found, the method would be only partly rewritten, so patching
        // fails instead.
        if (phase != 3) throw new InvalidOperationException("Expected detection, price and spawn calls in order");
        return result;
    }

    /// <summary>
    /// Runs on every MoveNext step, on the host only. GetValue runs its factory only on the first
    /// step for a given state machine, so the shooter and expedition flag are recorded once, when
    /// the photo begins.
    /// </summary>
    private static void BeginPhotoStep(object __instance)
    {
        var network = NetworkManager.Singleton;
        var round = StartOfRound.Instance;
        if (network == null || !network.IsHost || round == null) return;
        // A different NetworkManager or StartOfRound instance means a new session, so earlier
        // payouts and the epoch are reset before this shot records its epoch.
        if (!ReferenceEquals(network, currentNetwork) || !ReferenceEquals(round, currentRound))
        { ResetPayouts(); currentNetwork = network; currentRound = round; }
        shots.GetValue(__instance, state => new PhotoShot
        {
            Epoch = epoch,
            Shooter = ((GrabbableObject)cameraField!.GetValue(state)!).playerHeldBy,
            StartedInExpedition = !round.inShipPhase,
        });
    }

    /// <summary>
    /// A shot can be priced only if it began outside the ship phase, is still in the current epoch,
    /// and the same host session and round are active and still off the ship phase.
    /// </summary>
    private static bool CanPrice(PhotoShot shot) => shot.StartedInExpedition && shot.Epoch == epoch && currentNetwork != null
        && currentNetwork.IsHost && ReferenceEquals(currentNetwork, NetworkManager.Singleton) && currentRound != null
        && ReferenceEquals(currentRound, StartOfRound.Instance) && !currentRound.inShipPhase;

    /// <summary>
    /// Runs right after detection with the live entity list. Entries it removes or adds here change
    /// what the description helper receives afterwards. A failure is logged and leaves Reward null,
    /// which makes PreparePrice return 0.
    /// </summary>
    private static void SnapshotPhoto(IList entities, object state)
    {
        if (entities == null || !shots.TryGetValue(state, out var shot) || !CanPrice(shot)) return;
        // If the camera has changed hands since the photo began, nothing is priced.
        if (shot.Shooter == null || ((GrabbableObject)cameraField!.GetValue(state)!).playerHeldBy != shot.Shooter) return;
        try
        {
            var monsters = new List<MonsterCapture>();
            var players = new List<PlayerCapture>();
            // This is read even when no ghost is in view, so a matching report is removed from the
            // table in any case.
            var guestGhost = ConsumeGuestGhostPhoto(shot.Shooter, (GrabbableObject)cameraField.GetValue(state)!, (int)photoIdField!.GetValue(state)!);
            for (var index = 0; index < entities.Count; index++)
            {
                var entity = entities[index]!;
                var networkId = (ulong)visibleId!.GetValue(entity)!;
                // Ids that are no longer spawned are skipped, as are destroyed objects, because
                // Unity's overloaded == makes them equal null.
                if (!currentNetwork!.SpawnManager.SpawnedObjects.TryGetValue(networkId, out var spawned)
                    || spawned == null) continue;
                if ((bool)visiblePlayer!.GetValue(entity)!)
                {
                    // The shooter never counts toward the player captures.
                    if (networkId == shot.Shooter.NetworkObjectId) continue;
                    var player = spawned.GetComponent<PlayerControllerB>();
                    if (player == null) continue;
                    var emote = settings.EmoteEnabled ? ReadEmote(player) : null;
                    // A player counts as emoting only when emotes are enabled, either through a
                    // vanilla emote or a rig emote from the special set.
                    var emoting = settings.EmoteEnabled && (IsVanillaEmote(player) || emote.HasValue && specialEmotes!.Contains(emote.Value));
                    players.Add(new PlayerCapture(networkId, player.health, emoting, PositionOf(player.transform.position)));
                }
                else
                {
                    var enemy = spawned.GetComponent<EnemyAI>();
                    if (enemy == null || enemy.isEnemyDead) continue;
                    // Cadaver growth enemies are taken out of the list, and their visible roots
                    // are added back later by CaptureCadaverGrowths. The decrement makes the next
                    // pass check the element that moved into this slot: removing at index 3 means
                    // index 3 is checked again.
                    if (enemy is CadaverGrowthAI) { entities.RemoveAt(index--); continue; }
                    if (enemy.GetType().FullName == "Observers.ObserversAI")
                    {
                        // This modded enemy, matched by full type name, is only captured while in
                        // behaviour state 2. In any other state it is left out of the captures
                        // completely.
                        var activeChaser = !enemy.isEnemyDead && enemy.currentBehaviourStateIndex == 2;
                        log.LogInfo($"[LSREWARD] OBSERVER netId={networkId} state={enemy.currentBehaviourStateIndex} activeChaser={activeChaser}");
                        if (!activeChaser) continue;
                    }
                    var cave = enemy as CaveDwellerAI;
                    var transforming = cave != null && ManeaterTransforming != null && (bool)ManeaterTransforming.GetValue(cave)!;
                    // A maneater counts as adult in any non-zero behaviour state unless it is
                    // transforming. Scrap eaten is read only for the non-adult form and is 0
                    // otherwise.
                    var adult = cave != null && cave.currentBehaviourStateIndex != 0 && !transforming;
                    var entityName = (string)visibleName!.GetValue(entity)!;
                    var priceName = enemy.enemyType != null ? enemy.enemyType.enemyName : entityName;
                    var special = ReadMonsterSpecialState(enemy, shot.Shooter, transforming, adult);
                    // A guest's verified ghost report takes priority over whatever special state
                    // was read locally for this DressGirlAI.
                    if (enemy is DressGirlAI && !enemy.isEnemyDead && guestGhost == networkId) special = MonsterSpecialState.GhostGirlChasingShooter;
                    // The instance id is cast through uint, so negative ids still give distinct
                    // values within 32 bits. For example, -2 becomes 4294967294. The top bit stays
                    // clear, so these ids cannot collide with growth ids.
                    var objectId = (ulong)(uint)spawned.GetInstanceID();
                    var scrapEaten = cave != null && !adult && ManeaterScrapEaten != null ? (int)ManeaterScrapEaten.GetValue(cave)! : 0;
                    var leviathan = enemy as SandWormAI;
                    var burrowed = leviathan != null && !leviathan.emerged;
                    VanillaPriceNames.TryGetValue(enemy.GetType(), out var vanillaPriceName);
                    var monsterPriceName = settings.ResolveMonsterPriceName(priceName ?? entityName, vanillaPriceName);
                    monsters.Add(new MonsterCapture(objectId, monsterPriceName, PositionOf(spawned.transform.position), special, false, scrapEaten, adult, burrowed));
                    if (leviathan != null) log.LogInfo($"[LSREWARD] LEVIATHAN netId={networkId} emerged={leviathan.emerged}");
                    if (cave != null) log.LogInfo($"[LSREWARD] MANEATER netId={networkId} form={(transforming ? "TRANSFORMING" : adult ? "ADULT" : "BABY")} scrapEaten={scrapEaten}");
                    if (special != MonsterSpecialState.None) log.LogInfo($"[LSREWARD] SPECIAL netId={networkId} monster={entityName} state={special}");
                }
            }
            CaptureCadaverGrowths(cameraField.GetValue(state)!, entities, monsters);
            // The reward is kept on the shot and turned into a payout only when PreparePrice runs.
            shot.Reward = calculator.Calculate(monsters, players, shot.Shooter.NetworkObjectId);
        }
        catch (Exception error) { log.LogError($"[LSREWARD] SNAPSHOT_ERROR {error}"); }
    }

    private static int PreparePrice(object state)
    {
        // Returns 0 when no reward exists or the shot is stale. That 0 replaces the picture's old
        // value, and no payout is reserved.
        if (!shots.TryGetValue(state, out var shot) || !CanPrice(shot) || shot.Reward == null) return 0;
        try { shot.Payout = ledger.Prepare(shot.Reward.Appraisals); return shot.Payout.Value; }
        catch (Exception error) { log.LogError($"[LSREWARD] PRICE_ERROR {error}"); return 0; }
    }

    /// <summary>
    /// Counts each cadaver growth plant root that the camera's detector would accept. The
    /// detector's own range and viewport checks are reused, then a linecast with its layer mask
    /// tests for occlusion. Each accepted root becomes a capture and a synthetic visible entity, so
    /// the description helper also lists it.
    /// </summary>
    private static void CaptureCadaverGrowths(object polaroid, IList entities, List<MonsterCapture> monsters)
    {
        if (cameraDetector == null || detectorCamera == null || detectorMask == null || detectorInRange == null || detectorInViewport == null) return;
        var detector = cameraDetector.GetValue(polaroid);
        if (detector == null) return;
        if (detectorCamera.GetValue(detector) is not Camera camera) return;
        var origin = camera.transform.position;
        var mask = (int)(LayerMask)detectorMask.GetValue(detector)!;
        var captured = new HashSet<ulong>();
        // The argument arrays are reused for every Invoke to avoid an allocation for each root.
        var range = new object[2];
        var viewport = new object[1];
        foreach (var growth in UnityEngine.Object.FindObjectsOfType<CadaverGrowthAI>())
        {
            if (growth.GrowthTiles == null) continue;
            foreach (var tile in growth.GrowthTiles)
            {
                if (tile == null || tile.eradicated || tile.plantPositions == null) continue;
                foreach (var root in tile.plantPositions)
                {
                    // The aim point is raised 0.35 units above the root position before testing
                    // range, viewport and line of sight.
                    var target = root + Vector3.up * 0.35f; var distance = Vector3.Distance(origin, target);
                    range[0] = target; range[1] = distance; viewport[0] = target;
                    if (!(bool)detectorInRange.Invoke(detector, range) || !(bool)detectorInViewport.Invoke(detector, viewport) || Physics.Linecast(origin, target, mask, QueryTriggerInteraction.Ignore)) continue;
                    // The top bit marks growth ids. The first root seen in an epoch gets
                    // 0x8000000000000000, and the sixth gets 0x8000000000000005.
                    if (!growthIds.TryGetValue(root, out var id)) { id = 0x8000_0000_0000_0000 | (uint)growthIds.Count; growthIds.Add(root, id); }
                    // One root is counted once per photo, even if several growths list it.
                    if (!captured.Add(id)) continue;
                    monsters.Add(new MonsterCapture(id, "Cadaver Growth", PositionOf(root), MonsterSpecialState.None, false));
                    // isPlayer keeps its default of false, so the description helper treats the
                    // added entry as a non-player.
                    var entity = Activator.CreateInstance(visibleEntityType!)!;
                    visibleId!.SetValue(entity, id); visibleName!.SetValue(entity, "Cadaver Growth"); entities.Add(entity);
                }
            }
        }
        if (captured.Count > 0) log.LogInfo($"[LSREWARD] GROWTHS count={captured.Count}");
    }

    /// <summary>
    /// Host-only postfix on StartOfRound.Start. It starts a fresh payout session for this round and
    /// moves the handler to the current messaging manager, after unregistering from any previous
    /// one.
    /// </summary>
    private static void RegisterGhostPhotoHandler(StartOfRound __instance)
    {
        var network = NetworkManager.Singleton;
        if (network == null || !network.IsHost || network.CustomMessagingManager == null) return;
        ResetPayouts(); currentNetwork = network; currentRound = __instance;
        ghostMessages?.UnregisterNamedMessageHandler(GhostPhotoMessage);
        ghostMessages = network.CustomMessagingManager;
        ghostMessages.RegisterNamedMessageHandler(GhostPhotoMessage, ReceiveGuestGhostPhoto);
    }

    /// <summary>
    /// Runs on a guest as it takes a picture. It reports the first ghost it owns that is chasing
    /// this shooter and visible to the camera's culling mask, using the picture id and camera id so
    /// the host can match the report to the photo.
    /// </summary>
    private static void SendGuestGhostPhoto(GrabbableObject __instance, int id, int cullingMask)
    {
        var network = NetworkManager.Singleton;
        if (network == null || !network.IsClient || network.IsHost || network.CustomMessagingManager == null) return;
        var shooter = __instance.playerHeldBy;
        if (shooter == null || !shooter.IsOwner || shooter.isPlayerDead) return;
        foreach (var ghost in UnityEngine.Object.FindObjectsOfType<DressGirlAI>())
        {
            if (!IsVisibleChasingGhost(ghost, shooter, cullingMask)) continue;
            // 20 bytes: a 4-byte picture id, then the 8-byte camera network id, then the 8-byte
            // ghost network id. ReceiveGuestGhostPhoto reads from offsets 0, 4 and 12.
            using var writer = new FastBufferWriter(20, Unity.Collections.Allocator.Temp);
            writer.WriteBytesSafe(BitConverter.GetBytes(id));
            writer.WriteBytesSafe(BitConverter.GetBytes(__instance.NetworkObjectId));
            writer.WriteBytesSafe(BitConverter.GetBytes(ghost.NetworkObjectId));
            network.CustomMessagingManager.SendNamedMessage(GhostPhotoMessage, NetworkManager.ServerClientId, writer);
            break;
        }
    }

    private static void ReceiveGuestGhostPhoto(ulong sender, FastBufferReader reader)
    {
        // Reports are ignored from unknown clients, when the size is wrong, and while the ship
        // phase is active.
        if (currentNetwork == null || !currentNetwork.IsHost || currentRound == null || currentRound.inShipPhase
            || !currentNetwork.ConnectedClients.ContainsKey(sender) || reader.Length != 20) return;
        var bytes = reader.ToArray();
        ghostPhotos[sender] = new GhostPhoto { PhotoId = BitConverter.ToInt32(bytes, 0), CameraId = BitConverter.ToUInt64(bytes, 4), GhostId = BitConverter.ToUInt64(bytes, 12), ReceivedAt = Time.realtimeSinceStartup };
    }

    /// <summary>
    /// Returns the ghost id only when the sender's latest report matches this picture id and
    /// camera, arrived within 5 seconds, and names a spawned object owned by the shooter's client.
    /// For example, a report received at 100.0 is accepted at 104.9 and rejected at 105.1.
    /// </summary>
    private static ulong? ConsumeGuestGhostPhoto(PlayerControllerB shooter, GrabbableObject camera, int photoId)
    {
        var shooterId = shooter.actualClientId;
        if (!ghostPhotos.TryGetValue(shooterId, out var photo) || photo.PhotoId != photoId || photo.CameraId != camera.NetworkObjectId) return null;
        // A matching report is removed before the freshness checks, so a stale report cannot be
        // used for a later photo.
        ghostPhotos.Remove(shooterId);
        return Time.realtimeSinceStartup - photo.ReceivedAt <= 5
            && currentNetwork!.SpawnManager.SpawnedObjects.TryGetValue(photo.GhostId, out var ghost)
            && ghost != null && ghost.OwnerClientId == shooterId ? photo.GhostId : null;
    }

    /// <summary>
    /// Commits the payout only if the spawned object is the picture stored in the state machine and
    /// its scrap value equals the prepared amount. After a mismatch the payout stays pending, and
    /// EndPhotoStep releases it.
    /// </summary>
    private static void ConfirmPhoto(NetworkObject? spawned, object state)
    {
        if (!shots.TryGetValue(state, out var shot) || shot.Payout == null || !CanPrice(shot) || spawned == null || !spawned.IsSpawned) return;
        if (pictureField!.GetValue(state) is not GrabbableObject picture || spawned != picture.NetworkObject || picture.scrapValue != shot.Payout.Value)
        { log.LogError("[LSREWARD] Spawned picture or price did not match prepared payout"); return; }
        if (!ledger.Complete(shot.Payout, true)) return;
        // Clearing Payout here keeps the finalizer from completing it a second time as unpaid.
        shot.Payout = null;
        var reward = shot.Reward!;
        log.LogInfo($"[LSREWARD] PAID photo={photoIdField!.GetValue(state)} scrapValue={picture.scrapValue} monsters={reward.Appraisals.Count} countBonus={Number(reward.PlayerCountBonus)} emoteBonus={Number(reward.EmoteBonus)} healthBonus={Number(reward.HealthBonus)} monsterCountBonus={Number(reward.MonsterCountBonus)} commonMultiplier={Number(reward.CommonMultiplier)}");
    }

    /// <summary>
    /// Harmony finalizer that runs after every MoveNext step. A payout that is still unconfirmed is
    /// completed as not paid, and the original exception, if there was one, is passed through
    /// unchanged.
    /// </summary>
    private static Exception? EndPhotoStep(object __instance, Exception __exception)
    {
        if (!shots.TryGetValue(__instance, out var shot) || shot.Payout == null) return __exception;
        ledger.Complete(shot.Payout, false); shot.Payout = null;
        return __exception;
    }

    private static void OnOrbitReturned()
    {
        ResetPayouts(); if (NetworkManager.Singleton is { IsHost: true }) log.LogInfo("[LSREWARD] RESET reason=ORBIT");
    }

    /// <summary>
    /// Runs before StartOfRound is destroyed. It unregisters the ghost handler and drops the
    /// session references, so the next BeginPhotoStep or round start begins a new session.
    /// </summary>
    private static void OnLobbyEnded()
    {
        ghostMessages?.UnregisterNamedMessageHandler(GhostPhotoMessage);
        ghostMessages = null;
        ResetPayouts();
        currentNetwork = null; currentRound = null;
    }

    /// <summary>
    /// Bumping the epoch voids every shot in flight, and the ledger, growth ids and ghost reports
    /// are all cleared together.
    /// </summary>
    private static void ResetPayouts()
    {
        epoch++; ledger.Reset(); growthIds.Clear(); ghostPhotos.Clear();
    }

    /// <summary>
    /// The first matching rule sets the state. Two modded enemies, identified by full type name,
    /// are tested first and only in behaviour state 2. Where two states can hold at once,
    /// HigherSpecial keeps the one with the larger configured bonus.
    /// </summary>
    private static MonsterSpecialState ReadMonsterSpecialState(EnemyAI enemy, PlayerControllerB shooter, bool maneaterTransforming, bool maneaterAdult)
    {
        if (enemy == null || enemy.isEnemyDead) return MonsterSpecialState.None;
        if (enemy.currentBehaviourStateIndex == 2)
        {
            switch (enemy.GetType().FullName)
            {
                case "Locker.MonoBehaviours.LockerAI": return MonsterSpecialState.LockerChasing;
                case "ShyGuy.AI.ShyGuyAI": return MonsterSpecialState.ShyGuyChasing;
            }
        }
        if (enemy is FlowermanAI bracken)
            return bracken.enemyType != null && string.Equals(bracken.enemyType.enemyName, "Floating head", StringComparison.OrdinalIgnoreCase)
                ? MonsterSpecialState.None : ReadBrackenSpecialState(bracken);
        // On the host this only succeeds for ghosts the host owns. Guest-owned ghosts are handled
        // through the reported sighting in SnapshotPhoto instead.
        if (enemy is DressGirlAI ghost && shooter.gameplayCamera != null && IsVisibleChasingGhost(ghost, shooter, shooter.gameplayCamera.cullingMask)) return MonsterSpecialState.GhostGirlChasingShooter;
        if (enemy is JesterAI { currentBehaviourStateIndex: 2 }) return MonsterSpecialState.JesterPoppedOut;
        if (enemy is ForestGiantAI && ForestKeeperEating != null && (bool)ForestKeeperEating.GetValue(enemy)!) return MonsterSpecialState.ForestKeeperEating;
        if (enemy is ButlerEnemyAI && enemy.creatureAnimator != null && enemy.creatureAnimator.GetInteger("HeldItem") == 1) return MonsterSpecialState.ButlerKnifeDrawn;
        if (enemy is SandSpiderAI spider)
        {
            var wrapping = SpiderWrappingBody != null && (bool)SpiderWrappingBody.GetValue(spider)!;
            var climbing = spider.currentBehaviourStateIndex == 1 && spider.lookingForWallPosition && SpiderReachedWallPosition != null && (bool)SpiderReachedWallPosition.GetValue(spider)!;
            return HigherSpecial(wrapping ? MonsterSpecialState.BunkerSpiderWrappingBody : MonsterSpecialState.None, climbing ? MonsterSpecialState.BunkerSpiderWaitingOnWall : MonsterSpecialState.None);
        }
        if (enemy is CentipedeAI { clingingToPlayer: { isPlayerDead: false } }) return MonsterSpecialState.SnareFleaClinging;
        if (enemy is FlowerSnakeEnemy snake && IsTulipSnakeLiftingPlayer(snake)) return MonsterSpecialState.TulipSnakeLiftingPlayer;
        if (enemy is BushWolfEnemy { draggingPlayer: { isPlayerDead: false } } fox && FoxDragging != null && (bool)FoxDragging.GetValue(fox)! && FoxKilling != null && !(bool)FoxKilling.GetValue(fox)!)
            return MonsterSpecialState.KidnapperFoxDraggingPlayer;
        if (enemy is PumaAI puma && puma.treeState == TreeState.Idle && FeioparRelocating != null && !(bool)FeioparRelocating.GetValue(puma)!)
            return MonsterSpecialState.FeioparDroppingToAttack;
        if (enemy is CadaverBloomAI bloom && bloom.burstPlayer != null && bloom.hasBurst && bloom.inSpecialAnimation)
            return MonsterSpecialState.CadaverBloomBursting;
        if (enemy is MaskedPlayerEnemy masked && masked.inSpecialAnimation && masked.inSpecialAnimationWithPlayer != null && !masked.inSpecialAnimationWithPlayer.isPlayerDead
            && masked.maskFloodParticle != null && masked.maskFloodParticle.isEmitting) return MonsterSpecialState.MaskedInfectingPlayer;
        if (enemy is SpringManAI spring)
        {
            var cooldown = CoilHeadOnCooldown != null && (bool)CoilHeadOnCooldown.GetValue(spring)!;
            return HigherSpecial(cooldown ? MonsterSpecialState.CoilHeadOnCooldown : MonsterSpecialState.None, spring.stunNormalizedTimer > 0f ? MonsterSpecialState.CoilHeadStunned : MonsterSpecialState.None);
        }
        if (enemy is CaveDwellerAI)
        {
            if (maneaterTransforming) return MonsterSpecialState.ManeaterTransforming;
            if (maneaterAdult && ManeaterLeaping != null && (bool)ManeaterLeaping.GetValue(enemy)!) return MonsterSpecialState.ManeaterAdultLeaping;
            if (!maneaterAdult && enemy is CaveDwellerAI { holdingBaby: true }) return MonsterSpecialState.ManeaterBabyHeld;
        }
        if (enemy is GiantKiwiAI { currentBehaviourStateIndex: 2 }) return MonsterSpecialState.GiantKiwiChasing;
        if (enemy is MouthDogAI { currentBehaviourStateIndex: 3 }) return MonsterSpecialState.EyelessDogLunging;
        if (enemy is NutcrackerEnemyAI && enemy.currentBehaviourStateIndex == 2) return MonsterSpecialState.NutcrackerEngaging;
        if (enemy is NutcrackerEnemyAI && enemy.currentBehaviourStateIndex == 1 && NutcrackerInspecting != null && (bool)NutcrackerInspecting.GetValue(enemy)!) return MonsterSpecialState.NutcrackerInspecting;
        if (enemy is HoarderBugAI hoarder)
        {
            // Only a held item marked as scrap counts as carrying. Carrying and chasing together
            // outrank either one alone.
            var carries = hoarder.heldItem?.itemGrabbableObject is { itemProperties.isScrap: true };
            var chases = hoarder.currentBehaviourStateIndex == 2;
            if (carries && chases) return MonsterSpecialState.HoardingBugCarryingAndChasing;
            if (carries) return MonsterSpecialState.HoardingBugCarrying;
            if (chases) return MonsterSpecialState.HoardingBugChasing;
        }
        return MonsterSpecialState.None;
    }

    /// <summary>
    /// A vanilla emote counts only for a living player whose body animator reports emoteNumber 1 or
    /// 2.
    /// </summary>
    private static bool IsVanillaEmote(PlayerControllerB player) => !player.isPlayerDead && player.performingEmote && player.playerBodyAnimator != null
        && player.playerBodyAnimator.GetInteger("emoteNumber") is 1 or 2;

    /// <summary>
    /// Returns null when the emote plugin is not set up or the player has no rig. The rig is tested
    /// with Unity's null comparison, so a destroyed rig also gives null.
    /// </summary>
    private static int? ReadEmote(PlayerControllerB player)
    {
        if (findRig == null) return null;
        var rig = findRig.Invoke(null, new object[] { player });
        if (rig as UnityEngine.Object == null) return null;
        return (int)currentEmote!.GetValue(rig, null)!;
    }

    /// <summary>
    /// Returns None while the bracken is carrying a body. The bound state needs a living player in
    /// the plugin's drag bindings for this bracken. Executing needs a kill animation with a
    /// coroutine running on a living victim within the plugin's configured distance of the favorite
    /// spot.
    /// </summary>
    private static MonsterSpecialState ReadBrackenSpecialState(FlowermanAI bracken)
    {
        if (brackenDataInstance == null || bracken.bodyBeingCarried != null) return MonsterSpecialState.None;
        var data = brackenDataInstance.GetValue(null, null);
        if (data == null) return MonsterSpecialState.None;
        var bindings = (Dictionary<FlowermanAI, PlayerControllerB>)brackenBindings!.GetValue(data, null)!;
        var bound = bindings != null && bindings.TryGetValue(bracken, out var target) && target != null && !target.isPlayerDead;
        var victim = bracken.inSpecialAnimationWithPlayer;
        var executing = bracken.inKillAnimation && victim != null && !victim.isPlayerDead && bracken.favoriteSpot != null
            && BrackenKillAnimation!.GetValue(bracken) != null
            && Vector3.Distance(bracken.transform.position, bracken.favoriteSpot.position) <= (float)brackenExecutionDistance!.GetValue(data, null)!;
        return HigherSpecial(bound ? MonsterSpecialState.BrackenCarryingPlayer : MonsterSpecialState.None,
            executing ? MonsterSpecialState.BrackenExecutingAtNest : MonsterSpecialState.None);
    }

    /// <summary>
    /// If first is None, second is returned. Otherwise second replaces first only when its
    /// configured bonus is strictly higher, so ties keep first.
    /// </summary>
    private static MonsterSpecialState HigherSpecial(MonsterSpecialState first, MonsterSpecialState second)
        => first == MonsterSpecialState.None ? second
        : settings.SpecialBonus(second) > settings.SpecialBonus(first) ? second : first;

    /// <summary>
    /// Needs a ghost owned locally, alive, haunting the shooter and in behaviour state 1, with at
    /// least one renderer on a layer the camera mask includes.
    /// </summary>
    private static bool IsVisibleChasingGhost(DressGirlAI ghost, PlayerControllerB shooter, int cameraMask)
        => ghost.IsOwner && !ghost.isEnemyDead && ghost.hauntingPlayer == shooter && ghost.currentBehaviourStateIndex == 1
            && (HasVisibleMesh(ghost.skinnedMeshRenderers, cameraMask) || HasVisibleMesh(ghost.meshRenderers, cameraMask));

    private static bool HasVisibleMesh(Renderer[]? renderers, int cameraMask)
    {
        if (renderers == null) return false;
        foreach (var renderer in renderers)
            if (renderer != null && renderer.enabled && renderer.gameObject.activeInHierarchy
                && (cameraMask & (1 << renderer.gameObject.layer)) != 0) return true;
        return false;
    }

    /// <summary>
    /// Needs a snake in flight holding a living player whose jetpack controls are active. The
    /// owner's client asks the character controller. Other clients raycast 0.45 down from 0.2 above
    /// the feet, so ground within 0.25 below the feet counts as not lifted.
    /// </summary>
    private static bool IsTulipSnakeLiftingPlayer(FlowerSnakeEnemy snake)
    {
        var player = snake.clingingToPlayer;
        if (!snake.activatedFlight || player == null || player.isPlayerDead || !player.jetpackControls || player.disablingJetpackControls) return false;
        if (player.IsOwner) return player.thisController != null && !player.thisController.isGrounded;
        var origin = player.transform.position + Vector3.up * 0.2f;
        return !Physics.Raycast(origin, Vector3.down, 0.45f, currentRound!.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
    }

    private static CapturePosition PositionOf(Vector3 position) => new CapturePosition(position.x, position.y, position.z);

    private static string Number(decimal value) => value.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Per-photo state shared by the prefix, the injected calls and the finalizer for one state
    /// machine.
    /// </summary>
    private sealed class PhotoShot
    {
        public long Epoch;
        public PlayerControllerB? Shooter;
        public bool StartedInExpedition;
        public PhotoReward? Reward;
        public PayoutLedger.Payout? Payout;
    }
    /// <summary>
    /// A guest's sighting as received: picture id, camera and ghost network ids, and the host's
    /// realtime at arrival, used for the 5-second window.
    /// </summary>
    private struct GhostPhoto { public int PhotoId; public ulong CameraId, GhostId; public float ReceivedAt; }
}
