/*
 * Finds the camera component type by name, then demands exactly one LethalLib shop entry whose
 * prefab carries it and exactly one scrap entry that also carries it and shares the shop entry's
 * original item. Enumerable.Single throws on zero or several matches, and the explicit check
 * throws when both entries share an Item or prefab, so the flags are written only for two distinct
 * entries.
 */
using System;
using System.Linq;
using HarmonyLib;
using LethalLib.Modules;

namespace Quaroren.LethalSnapRewards
{
    // LethalSnapReborn registers its Polaroid both as a LethalLib shop item
    // and as a separate scrap item. The shop copy is marked as a non-scrap
    // item allowed in utility slots, the scrap copy as scrap kept out of them.
    internal static class PolaroidSlots
    {
        internal static void Separate()
        {
            Type camera = AccessTools.TypeByName(
                "LethalSnapProject.Behaviour.PolaroidItem");
            if (camera == null)
            {
                throw new TypeLoadException(
                    "LethalSnapReborn PolaroidItem");
            }

            var shop = Enumerable.Single(Items.shopItems, entry =>
                IsCamera(entry.item, camera));
            var scrap = Enumerable.Single(Items.scrapItems, entry =>
                IsCamera(entry.item, camera) && entry.origItem == shop.origItem);
            if (shop.item == scrap.item || shop.item.spawnPrefab
                == scrap.item.spawnPrefab)
            {
                throw new InvalidOperationException(
                    "Expected separate LethalLib shop and scrap Polaroids");
            }

            // Both flags go onto the shared Item objects.
            shop.item.isScrap = false;
            shop.item.disallowUtilitySlot = false;
            scrap.item.isScrap = true;
            scrap.item.disallowUtilitySlot = true;
        }

        /// <summary>
        /// A null item or prefab counts as not a camera.
        /// </summary>
        private static bool IsCamera(Item item, Type camera)
        {
            return item != null && item.spawnPrefab != null
                && item.spawnPrefab.GetComponent(camera) != null;
        }
    }
}
