/*
 * Runs a scripted lobby for the plug-in. The static LoadPlugins must run first, because the
 * constructor and ShopPolaroid read the item registry that loading fills. The constructor starts a
 * host NetworkManager, a StartOfRound, the shooter and a Terminal. Each Execute call parses one
 * space-separated command and dispatches it: to spawn enemies or crew members whose fields come
 * from field=value words through reflection, to take a photo from the host or a lazily created
 * guest client and print each resulting PictureItem, to switch the round phase, or to alter the
 * store listing. Each GameObject the host creates itself goes through Make, so End can destroy
 * them all after the round and the network managers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using LethalLib.Modules;
using LethalSnapProject.Behaviour;
using Locker.MonoBehaviours;
using MrovLib;
using MuchBetterEmotes;
using SnatchinBracken.Patches.data;
using TerminalUtils.Compatibility;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Quaroren.LethalSnapRewards.Example
{
    /// <summary>
    /// The host's part: loads the stand-in mods and the plug-in, starts a host session with a
    /// shooter holding a Polaroid at the origin looking along +z, and runs typed commands.
    /// </summary>
    public sealed class ExampleHost
    {
        /// <summary>
        /// Every subclass of EnemyAI in the game's assembly and in LockerAI's assembly. Enemy
        /// matches on the simple class name and takes the first hit, so a name found in both
        /// assemblies resolves to the game's type.
        /// </summary>
        private static readonly Type[] EnemyTypes = typeof(EnemyAI).Assembly.GetTypes().Concat(typeof(LockerAI).Assembly.GetTypes())
            .Where(type => type.IsSubclassOf(typeof(EnemyAI))).ToArray();
        /// <summary>
        /// Every GameObject created through Make, kept so that End can destroy them together.
        /// </summary>
        private readonly List<GameObject> made = new();
        /// <summary>
        /// Players added by the "player" command. A player's index here is what Crew parses. Its
        /// client id is 100 plus its index at creation, so the first is 100 and the second is 101.
        /// </summary>
        private readonly List<PlayerControllerB> crew = new();
        private readonly NetworkManager network;
        private readonly StartOfRound round;
        private readonly PolaroidItem camera;
        /// <summary>
        /// Null until Guest first runs (for "photo guest" or a "guest" value), after which both
        /// stay set for the rest of the session.
        /// </summary>
        private NetworkManager guestNetwork;
        private PolaroidItem guestCamera;
        /// <summary>
        /// Incremented before each photo, so the first photo is id 1.
        /// </summary>
        private int photoId;

        /// <summary>Loads the mods, then the plug-in, once per process.</summary>
        public static void LoadPlugins(string configPath)
        {
            // PluginInfos is static, so any entry means a loaded process and a second call does
            // nothing.
            if (Chainloader.PluginInfos.Count > 0) return;
            // Set before loading so that the path is in place when the plug-ins start, which
            // happens inside LoadPlugins.
            Paths.ConfigPath = configPath;
            Chainloader.LoadPlugins(typeof(PolaroidItem).Assembly);
            // Loaded second, so the mods' plug-ins are already in PluginInfos when the plug-in
            // starts.
            Chainloader.LoadPlugins(typeof(RewardsPreviewPlugin).Assembly);
        }

        public ExampleHost()
        {
            network = Make("NetworkManager").AddComponent<NetworkManager>();
            // StartHost makes the host the Singleton, which the Spawn calls in Player and Polaroid
            // rely on.
            network.StartHost();
            round = Make("StartOfRound").AddComponent<StartOfRound>();
            // Host shooter: client id 0, health 100, at the origin. Polaroid reads ShopPolaroid,
            // so loading must have registered the Polaroid shop item.
            camera = Polaroid(Player(NetworkManager.ServerClientId, 100, default));
            var terminal = Make("Terminal").AddComponent<Terminal>();
            // Index 1 is the registered Polaroid copy, matching buyItemIndex 1 in the buy node
            // below, so the "buy" keyword's noun points at the Polaroid.
            terminal.buyableItemsList = new[] { new Item { itemName = "Flashlight" }, ShopPolaroid.item };
            var buy = new TerminalKeyword { word = "buy", compatibleNouns = new[] { new CompatibleNoun { result = new TerminalNode { buyItemIndex = 1 } } } };
            terminal.terminalNodes = new TerminalNodesList { allKeywords = new[] { buy } };
            ContentManager.Terminal = terminal;
            Console.WriteLine("host started: shooter with a Polaroid at (0, 0, 0) looking along +z, round in ship phase");
        }

        /// <summary>
        /// Single requires exactly one registered shop item whose prefab carries a PolaroidItem.
        /// </summary>
        public static Items.ShopItem ShopPolaroid => Items.shopItems.Single(entry => entry.item.spawnPrefab.GetComponent<PolaroidItem>() != null);

        /// <summary>
        /// Only argument, format and index errors are reported. Any other exception leaves Execute
        /// and ends Program's input loop. For example, "enemy FlowermanAI 1" fails on words[2..5],
        /// whose ArgumentOutOfRangeException is an ArgumentException, so it prints "bad command".
        /// </summary>
        public void Execute(string line)
        {
            // Values are split on spaces, so no value can contain one.
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            try
            {
                switch (words[0])
                {
                    case "enemy": Enemy(words); break;
                    case "player": CrewMember(words); break;
                    // Only an exact second word "guest" uses the guest's camera. Anything else
                    // uses the host's.
                    case "photo": Photo(words.Length > 1 && words[1] == "guest"); break;
                    // Land writes the field directly, while orbit goes through SetShipReadyToLand.
                    case "land": round.inShipPhase = false; Console.WriteLine("landed: expedition"); break;
                    case "orbit": round.SetShipReadyToLand(); Console.WriteLine("in orbit: ship phase"); break;
                    case "store": Store(words.Skip(1)); break;
                    default: Console.WriteLine($"unknown command: {words[0]}"); break;
                }
            }
            catch (Exception error) when (error is ArgumentException or FormatException or IndexOutOfRangeException)
            {
                Console.WriteLine($"bad command: {error.Message}");
            }
        }

        /// <summary>Ends the lobby: the round is destroyed first, then the session's objects.</summary>
        public void End()
        {
            // Destroying the round runs its OnDestroy while both managers are still running.
            Object.Destroy(round.gameObject);
            // The guest exists only if Guest ever ran. It is shut down before the host.
            guestNetwork?.Shutdown();
            network.Shutdown();
            made.ForEach(Object.Destroy);
        }

        private void Enemy(string[] words)
        {
            // Format: "enemy Type x y z field=value…". For example, "enemy FlowermanAI 0 0 10"
            // places a bracken 10 units ahead of the shooter along +z.
            var type = EnemyTypes.FirstOrDefault(found => found.Name == words[1]) ?? throw new ArgumentException($"unknown enemy type: {words[1]}");
            var body = Make(type.Name, Vector(string.Join(",", words[2..5])));
            // The NetworkObject must exist before the AI, because NetworkBehaviour.NetworkObject
            // looks it up with GetComponent.
            body.AddComponent<NetworkObject>();
            var enemy = (EnemyAI)body.AddComponent(type);
            // Fields are set before Spawn, so the spawned enemy already carries them.
            foreach (var assignment in words.Skip(5)) Set(enemy, assignment);
            // This spawns into the host's table, since Photo always restores the host as
            // Singleton.
            enemy.NetworkObject.Spawn();
            // A ghost girl belongs to the player it haunts.
            if (enemy is DressGirlAI { hauntingPlayer: { } haunted }) enemy.NetworkObject.ChangeOwnership(haunted.actualClientId);
            Console.WriteLine($"{type.Name} netId={enemy.NetworkObjectId}");
        }

        private void CrewMember(string[] words)
        {
            // Format: "player health x y z field=value…".
            var player = Player((ulong)(100 + crew.Count), int.Parse(words[1]), Vector(string.Join(",", words[2..5])));
            foreach (var assignment in words.Skip(5)) Set(player, assignment);
            // The player is added only after its assignments, so it cannot name itself. Its own
            // index is still out of range in crew.
            crew.Add(player);
            Console.WriteLine($"player {crew.Count - 1} netId={player.NetworkObjectId}");
        }

        /// <summary>
        /// The Singleton is switched to the taker's manager so the RPC is issued from that client.
        /// The finally block puts the host back even if the RPC throws. The id is consumed either
        /// way.
        /// </summary>
        private void Photo(bool guest)
        {
            var polaroid = guest ? Guest() : camera;
            var id = ++photoId;
            (guest ? guestNetwork : network).SetSingleton();
            // The Camera added in Player keeps its default mask unless an assignment changed it.
            try { polaroid.TakePictureServerRpc(id, polaroid.playerHeldBy.gameplayCamera.cullingMask); }
            finally { network.SetSingleton(); }
            // Prints every active PictureItem and destroys it, so the next photo lists only its
            // own pictures. If the RPC made none, nothing is printed.
            foreach (var picture in Object.FindObjectsOfType<PictureItem>())
            {
                Console.WriteLine($"photo {id} scrapValue={picture.scrapValue} ({picture.description})");
                Object.Destroy(picture.gameObject);
            }
        }

        private void Store(IEnumerable<string> changes)
        {
            // Changes apply in order and have no undo: "removed" marks the shop entry, and "nobuy"
            // drops every "buy" keyword for the rest of the session.
            var shop = ShopPolaroid;
            foreach (var change in changes)
            {
                if (change == "removed") shop.wasRemoved = true;
                else if (change == "nobuy") ContentManager.Terminal.terminalNodes.allKeywords = ContentManager.Terminal.terminalNodes.allKeywords.Where(keyword => keyword.word != "buy").ToArray();
                else throw new ArgumentException($"unknown store change: {change}");
            }
            // The scrap registration of the same original Item. Single requires exactly one, and
            // both copies are then printed side by side.
            var scrap = Items.scrapItems.Single(entry => entry.origItem == shop.origItem).item;
            foreach (var (slot, item) in new[] { ("shop", shop.item), ("scrap", scrap) })
                Console.WriteLine($"store {slot} Polaroid: isScrap={item.isScrap} disallowUtilitySlot={item.disallowUtilitySlot} inStore={DawnLibCompatibility.IsItemInStore(item)}");
        }

        /// <summary>The guest client, its player at (2, 0, 0) looking along +z, and its Polaroid.</summary>
        private PolaroidItem Guest()
        {
            // Lazy, so the guest client and its player exist only after the first use.
            if (guestCamera != null) return guestCamera;
            guestNetwork = Make("GuestNetworkManager").AddComponent<NetworkManager>();
            // StartClient leaves the host as Singleton, so the guest's player and Polaroid spawn
            // into the shared host table.
            guestNetwork.StartClient();
            return guestCamera = Polaroid(Player(guestNetwork.LocalClientId, 100, new Vector3(2, 0, 0)));
        }

        private PlayerControllerB Player(ulong clientId, int health, Vector3 position)
        {
            // Player's body must hold a NetworkObject before PlayerControllerB for the same
            // GetComponent reason as enemies.
            var body = Make("Player", position);
            body.AddComponent<NetworkObject>();
            var player = body.AddComponent<PlayerControllerB>();
            player.playerUsername = $"Player{clientId}";
            player.actualClientId = clientId;
            player.health = health;
            player.gameplayCamera = body.AddComponent<Camera>();
            player.playerBodyAnimator = body.AddComponent<Animator>();
            player.thisController = body.AddComponent<CharacterController>();
            player.NetworkObject.Spawn();
            // Ownership goes to clientId after spawning, so IsOwner is true only while that
            // client's manager is Singleton.
            player.NetworkObject.ChangeOwnership(clientId);
            return player;
        }

        private PolaroidItem Polaroid(PlayerControllerB holder)
        {
            // Polaroid's itemProperties is the registered shop copy. EquipItem runs only after
            // spawn and ownership, so the item already has its holder and owner.
            var body = Make("Polaroid", holder.transform.position);
            body.AddComponent<NetworkObject>();
            var polaroid = body.AddComponent<PolaroidItem>();
            polaroid.itemProperties = ShopPolaroid.item;
            polaroid.playerHeldBy = holder;
            polaroid.NetworkObject.Spawn();
            polaroid.NetworkObject.ChangeOwnership(holder.actualClientId);
            polaroid.EquipItem();
            return polaroid;
        }

        private void Set(object target, string assignment)
        {
            // Split at the first '=' only, so a value may itself contain '='. No '=' or an empty
            // name (split 0) is rejected.
            var split = assignment.IndexOf('=');
            if (split <= 0) throw new ArgumentException($"expected field=value: {assignment}");
            var (name, text) = (assignment[..split], assignment[(split + 1)..]);
            // "emote" on a player and "boundPlayer" on a bracken are handled specially. For
            // example, "boundPlayer=guest" maps the bracken to the guest's player in SharedData.
            // Every other name goes to a field.
            if (target is PlayerControllerB player && name == "emote") Emote(player, int.Parse(text));
            else if (target is FlowermanAI bracken && name == "boundPlayer") SharedData.Instance.BindedDrags[bracken] = Crew(text);
            else
            {
                // GetField(name) finds only public fields, so properties and non-public fields are
                // reported as unknown.
                var field = target.GetType().GetField(name) ?? throw new ArgumentException($"unknown field: {name}");
                field.SetValue(target, Value(field.FieldType, text));
            }
        }

        /// <summary>Emotes 1 and 2 are the game's own; any other id is played on a MuchBetterEmotes rig.</summary>
        private static void Emote(PlayerControllerB player, int id)
        {
            // Game emotes set performingEmote and the animator's "emoteNumber". Any other id adds
            // a new EmoteRig on each call.
            if (id is 1 or 2)
            {
                player.performingEmote = true;
                player.playerBodyAnimator.SetInteger("emoteNumber", id);
            }
            else player.gameObject.AddComponent<EmoteRig>().Current = id;
        }

        /// <summary>
        /// "guest" creates the guest if needed. Anything else is an index into crew, and a bad
        /// index throws ArgumentOutOfRangeException, which Execute reports.
        /// </summary>
        private PlayerControllerB Crew(string text) => text == "guest" ? Guest().playerHeldBy : crew[int.Parse(text)];

        /// <summary>
        /// Builds a field value from text. Examples: a Transform from "0,0,5" becomes a new Spot
        /// object there, "Some_name" becomes an EnemyType named "Some name", "true" gives a
        /// non-null Coroutine, "3" gives three renderers, and "name:4" gives an Animator with that
        /// integer set.
        /// </summary>
        private object Value(Type type, string text)
        {
            if (type == typeof(PlayerControllerB)) return Crew(text);
            if (type == typeof(Transform)) return Make("Spot", Vector(text)).transform;
            if (type == typeof(EnemyType)) return new EnemyType { enemyName = text.Replace('_', ' ') };
            if (type == typeof(Coroutine)) return bool.Parse(text) ? new Coroutine() : null;
            if (type == typeof(Renderer[])) return Enumerable.Range(0, int.Parse(text)).Select(_ => Make("Mesh").AddComponent<Renderer>()).ToArray();
            // "scrap" gives a held item marked as scrap. Any other text gives a non-scrap one.
            if (type == typeof(HoarderBugItem))
            {
                var held = Make("HeldItem").AddComponent<GrabbableObject>();
                held.itemProperties = new Item { isScrap = text == "scrap" };
                return new HoarderBugItem { itemGrabbableObject = held };
            }
            if (type == typeof(Animator))
            {
                var animator = Make("Animator").AddComponent<Animator>();
                var pair = text.Split(':');
                animator.SetInteger(pair[0], int.Parse(pair[1]));
                return animator;
            }
            if (type == typeof(ParticleSystem))
            {
                var particles = Make("Particles").AddComponent<ParticleSystem>();
                if (bool.Parse(text)) particles.Play();
                return particles;
            }
            // Tiles are split by '|', plants by ';' and coordinates by ','. For example,
            // "0,0,1;0,0,2|5,0,0" gives two tiles, the first with two plants.
            if (type == typeof(GrowthTile[]))
                return text.Split('|').Select(tile => new GrowthTile { plantPositions = tile.Split(';').Select(Vector).ToList() }).ToArray();
            // Enums parse by name. Other types use the invariant culture, so "1.5" reads as one
            // and a half regardless of locale.
            return type.IsEnum ? Enum.Parse(type, text) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static Vector3 Vector(string text)
        {
            // Needs at least three parts and ignores extras. Fewer throw IndexOutOfRangeException,
            // which Execute reports.
            var parts = text.Split(',').Select(part => float.Parse(part, CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(parts[0], parts[1], parts[2]);
        }

        private GameObject Make(string name, Vector3 position = default)
        {
            var body = new GameObject(name);
            body.transform.position = position;
            made.Add(body);
            return body;
        }
    }
}
