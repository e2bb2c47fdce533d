// Stand-in for the game's own types the plug-in reads: enemies with the fields it uses, the crew
// member, grabbable items, the round, the terminal, and LethalLib's item registry. Game fields are
// plain fields, since the plug-in reads several of them by name.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername = "Player";
        public ulong actualClientId;
        public int health = 100;
        public bool isPlayerDead;
        public bool performingEmote;
        public Animator playerBodyAnimator;
        public Camera gameplayCamera;
        public CharacterController thisController;
        public bool jetpackControls;
        public bool disablingJetpackControls;
    }
}

public class Item : ScriptableObject
{
    public string itemName;
    public bool isScrap;
    public bool disallowUtilitySlot;
    public GameObject spawnPrefab;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public PlayerControllerB playerHeldBy;
    public int scrapValue;

    public virtual void EquipItem()
    {
    }
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public bool isEnemyDead;
    public int currentBehaviourStateIndex;
    public Animator creatureAnimator;
    public bool inSpecialAnimation;
    public PlayerControllerB inSpecialAnimationWithPlayer;
    public float stunNormalizedTimer;
}

public class SandSpiderAI : EnemyAI { public bool lookingForWallPosition, reachedWallPosition, spoolingPlayerBody; }
public class CentipedeAI : EnemyAI { public PlayerControllerB clingingToPlayer; }
public class HoarderBugItem { public GrabbableObject itemGrabbableObject; }
public class HoarderBugAI : EnemyAI { public HoarderBugItem heldItem; }
public class CrawlerAI : EnemyAI { }
public class PufferAI : EnemyAI { }
public class DeadBodyInfo : MonoBehaviour { }

public class FlowermanAI : EnemyAI
{
    public DeadBodyInfo bodyBeingCarried;
    public bool inKillAnimation;
    public Transform favoriteSpot;
    public Coroutine killAnimationCoroutine;
}

public class SpringManAI : EnemyAI { public bool setOnCooldown; }

public class DressGirlAI : EnemyAI
{
    public PlayerControllerB hauntingPlayer;
    public Renderer[] skinnedMeshRenderers;
    public Renderer[] meshRenderers;
}

public class JesterAI : EnemyAI { }
public class NutcrackerEnemyAI : EnemyAI { public bool isInspecting; }
public class MaskedPlayerEnemy : EnemyAI { public ParticleSystem maskFloodParticle; }
public class ButlerEnemyAI : EnemyAI { }
public class ButlerBeesEnemyAI : EnemyAI { }
public class BlobAI : EnemyAI { }
public class CaveDwellerAI : EnemyAI { public int scrapEaten; public bool holdingBaby, inTransformingAnimation, leaping; }
public class ClaySurgeonAI : EnemyAI { }
public class MouthDogAI : EnemyAI { }
public class ForestGiantAI : EnemyAI { public bool inEatingPlayerAnimation; }
public class SandWormAI : EnemyAI { public bool emerged; }
public class BaboonBirdAI : EnemyAI { }
public class FlowerSnakeEnemy : EnemyAI { public PlayerControllerB clingingToPlayer; public bool activatedFlight; }
public class RedLocustBees : EnemyAI { }
public class DocileLocustBeesAI : EnemyAI { }
public class DoublewingAI : EnemyAI { }
public class RadMechAI : EnemyAI { }
public class BushWolfEnemy : EnemyAI { public PlayerControllerB draggingPlayer; public bool dragging, inKillAnimation; }
public class GiantKiwiAI : EnemyAI { }
public enum TreeState { None, Idle }
public class PumaAI : EnemyAI { public TreeState treeState; public bool relocatingToNewTree; }
public class StingrayAI : EnemyAI { }
public class CadaverBloomAI : EnemyAI { public PlayerControllerB burstPlayer; public bool hasBurst; }
public class GrowthTile { public bool eradicated; public List<Vector3> plantPositions = new(); }
public class CadaverGrowthAI : EnemyAI { public GrowthTile[] GrowthTiles; }

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public bool inShipPhase = true;
    public int collidersAndRoomMaskAndDefault = -1;

    private void Awake() => Instance = this;

    /// <summary>
    /// Start does nothing here, unlike the game's StartOfRound, which sets up the ship and round
    /// when it starts.
    /// </summary>
    private void Start()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetShipReadyToLand() => inShipPhase = true;

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }
}

public class TerminalNode : ScriptableObject
{
    public int buyItemIndex = -1;
    public CompatibleNoun[] terminalOptions;
}

public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public CompatibleNoun[] compatibleNouns;
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords;
}

public class Terminal : MonoBehaviour
{
    public Item[] buyableItemsList;
    public TerminalNodesList terminalNodes;
}

namespace LethalLib.Modules
{
    /// <summary>
    /// Each registration keeps the mod's original Item and lists its own copy of it, with its own
    /// prefab, so a shop and a scrap registration of one Item stay two separate entries.
    /// </summary>
    public static class Items
    {
        public static List<ShopItem> shopItems = new();
        public static List<ScrapItem> scrapItems = new();

        public static void RegisterShopItem(Item shopItem, int price)
            => shopItems.Add(new ShopItem { item = Copy(shopItem), origItem = shopItem, price = price });

        public static void RegisterScrap(Item spawnableItem, int rarity)
            => scrapItems.Add(new ScrapItem { item = Copy(spawnableItem), origItem = spawnableItem, rarity = rarity });

        private static Item Copy(Item original)
        {
            var copy = Object.Instantiate(original);
            copy.spawnPrefab = Object.Instantiate(original.spawnPrefab);
            return copy;
        }

        public class ShopItem
        {
            public Item item;
            public Item origItem;
            public int price;
            public bool wasRemoved;
        }

        public class ScrapItem
        {
            public Item item;
            public Item origItem;
            public int rarity;
        }
    }
}
