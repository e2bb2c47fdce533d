// Stand-in for the LethalSnapReborn camera mod: a Polaroid whose detection system lists the
// spawned enemies and crew in front of its camera and in range, and whose SpawnPicture describes,
// prices and spawns a picture in one step. It registers its Polaroid with LethalLib once as a shop
// item and once as scrap.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using BepInEx;
using GameNetcodeStuff;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;

namespace LethalSnapProject
{
    [BepInPlugin("LethalSnapReborn", "LethalSnapReborn", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            var prefab = new GameObject("Polaroid");
            prefab.AddComponent<Behaviour.PolaroidItem>();
            var polaroid = new Item { itemName = "Polaroid", spawnPrefab = prefab };
            Items.RegisterShopItem(polaroid, 60);
            Items.RegisterScrap(polaroid, 10);
        }
    }
}

namespace LethalSnapProject.Behaviour
{
    public sealed class VisibleEntity
    {
        public ulong networkID;
        public string name;
        public bool isPlayer;
    }

    public sealed class DetectionSystem
    {
        public Camera _camera;
        public LayerMask _layerMask = -1;
        public float _maxDistance = 30;

        public bool IsInRange(Vector3 position, float distance) => distance <= _maxDistance;

        public bool IsInViewPort(Vector3 position)
            => Vector3.Angle(_camera.transform.forward, position - _camera.transform.position) <= _camera.fieldOfView / 2;

        public List<VisibleEntity> GetVisibleEntities()
        {
            var visible = new List<VisibleEntity>();
            var origin = _camera.transform.position;
            foreach (var spawned in NetworkManager.Singleton.SpawnManager.SpawnedObjects.Values)
            {
                var enemy = spawned.GetComponent<EnemyAI>();
                var player = spawned.GetComponent<PlayerControllerB>();
                var target = spawned.transform.position;
                if (enemy == null && player == null || !IsInRange(target, Vector3.Distance(origin, target)) || !IsInViewPort(target)
                    || Physics.Linecast(origin, target, _layerMask, QueryTriggerInteraction.Ignore)) continue;
                var name = player != null ? player.playerUsername : enemy.enemyType != null ? enemy.enemyType.enemyName : spawned.gameObject.name;
                visible.Add(new VisibleEntity { networkID = spawned.NetworkObjectId, name = name, isPlayer = player != null });
            }
            return visible;
        }
    }

    public static class PictureHelper
    {
        public static string MakePictureDescription(List<VisibleEntity> entities, bool withIds)
            => string.Join(", ", entities.Select(entity => withIds ? $"{entity.name}#{entity.networkID}" : entity.name));

        /// <summary>The camera's own flat price: 20 a monster and 5 a crew member.</summary>
        public static int ComputePictureValue(List<VisibleEntity> entities, bool countPlayers)
            => entities.Sum(entity => entity.isPlayer ? countPlayers ? 5 : 0 : 20);
    }

    public sealed class PictureItem : GrabbableObject
    {
        public string description;
    }

    public sealed class PolaroidItem : GrabbableObject
    {
        public DetectionSystem detectionSystem = new();

        public override void EquipItem() => detectionSystem._camera = playerHeldBy.gameplayCamera;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakePictureServerRpc(int id, int cullingMask) => RunOnServer(() => _ = SpawnPicture(id));

#pragma warning disable CS1998 // the stand-in renders nothing, so there is nothing to wait for
        public async Task SpawnPicture(int pictureID)
        {
            var entities = detectionSystem.GetVisibleEntities();
            var description = PictureHelper.MakePictureDescription(entities, false);
            var value = PictureHelper.ComputePictureValue(entities, true);
            var frame = new GameObject("Picture");
            var picture = frame.AddComponent<PictureItem>();
            frame.AddComponent<NetworkObject>();
            picture.description = description;
            picture.scrapValue = value;
            picture.NetworkObject.Spawn(false);
        }
#pragma warning restore CS1998
    }
}
