/*
 * Patches the store-availability check with a postfix that changes the answer only for the
 * camera's shop item. Install resolves three types by name and returns quietly if any is absent;
 * when they exist but a method or field is missing, it logs a warning and skips patching. The
 * postfix reads the current terminal from a static field, forces false when the entry was removed
 * or no buy node reaches it, and turns false into true only when the item's metadata defines no
 * purchase predicate.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using LethalLib.Modules;
using UnityEngine;

namespace Quaroren.LethalSnapRewards
{
    // TerminalUtils' DawnLib compatibility can report the shop Polaroid as not
    // in store when Dawn's shop metadata is missing. The item is restored only
    // while the terminal still holds a live BUY command for it and Dawn defines
    // no purchase predicate.
    internal static class PolaroidTerminalCompatibility
    {
        /// <summary>
        /// Read with GetValue(null), so it must be a static field.
        /// </summary>
        private static FieldInfo currentTerminal;
        private static MethodInfo dawnItemInfo;
        private static Type cameraType;
        private static ManualLogSource log;
        /// <summary>
        /// Keeps the restore message to one log line for the process.
        /// </summary>
        private static bool reportedRestore;

        internal static void Install(Harmony harmony, ManualLogSource logger)
        {
            Type dawnLib = AccessTools.TypeByName(
                "TerminalUtils.Compatibility.DawnLibCompatibility");
            Type contentManager = AccessTools.TypeByName(
                "MrovLib.ContentManager");
            cameraType = AccessTools.TypeByName(
                "LethalSnapProject.Behaviour.PolaroidItem");
            if (dawnLib == null || contentManager == null
                || cameraType == null)
            {
                return;
            }

            // Both methods are bound only with a single Item parameter.
            MethodInfo availability = AccessTools.Method(
                dawnLib, "IsItemInStore", new[] { typeof(Item) });
            dawnItemInfo = AccessTools.Method(
                dawnLib, "GetItemDawnInfo", new[] { typeof(Item) });
            currentTerminal = AccessTools.Field(contentManager, "Terminal");

            if (availability == null || dawnItemInfo == null
                || currentTerminal == null)
            {
                logger.LogWarning(
                    "[LSREWARD] Polaroid terminal compatibility: unsupported"
                    + " TerminalUtils layout");
                return;
            }

            // The logger is stored before patching so the postfix can always write to it.
            log = logger;
            harmony.Patch(
                availability,
                postfix: new HarmonyMethod(
                    typeof(PolaroidTerminalCompatibility),
                    nameof(RestoreShopPolaroid)));
            logger.LogInfo(
                "[LSREWARD] Polaroid terminal compatibility installed (TerminalUtils"
                + " / TerminalFormatter)");
        }

        // Returns null when the target or the named property or field is
        // absent.
        private static object ReadMember(object target, string name)
        {
            if (target == null)
            {
                return null;
            }
            Type type = target.GetType();
            // A property wins over a field with the same name.
            PropertyInfo property = AccessTools.Property(type, name);
            if (property != null)
            {
                return property.GetValue(target, null);
            }
            FieldInfo field = AccessTools.Field(type, name);
            return field == null ? null : field.GetValue(target);
        }

        // Searches a node and its options, down to the given depth, for a
        // node that buys the item at the given index.
        private static bool HasBuyIndex(
            TerminalNode node, int index, int depth)
        {
            if (node == null)
            {
                return false;
            }
            // The buy index is the item's position in the terminal's buyable list.
            if (node.buyItemIndex == index)
            {
                return true;
            }
            // Depth limits the walk through option graphs; starting at 2, the node, its options'
            // results and their options' results are checked.
            if (depth == 0 || node.terminalOptions == null)
            {
                return false;
            }
            foreach (CompatibleNoun option in node.terminalOptions)
            {
                if (option != null && HasBuyIndex(
                        option.result, index, depth - 1))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool HasLiveBuyCommand(Terminal terminal, Item item)
        {
            if (terminal == null || terminal.buyableItemsList == null
                || terminal.terminalNodes == null
                || terminal.terminalNodes.allKeywords == null)
            {
                return false;
            }
            // An item missing from the buyable list has no index, so no buy command can point at
            // it.
            int index = Array.IndexOf(terminal.buyableItemsList, item);
            if (index < 0)
            {
                return false;
            }
            foreach (TerminalKeyword keyword in
                terminal.terminalNodes.allKeywords)
            {
                // The keyword text is compared case-insensitively with buy.
                if (keyword == null
                    || !string.Equals(
                        keyword.word, "buy",
                        StringComparison.OrdinalIgnoreCase)
                    || keyword.compatibleNouns == null)
                {
                    continue;
                }
                foreach (CompatibleNoun option in keyword.compatibleNouns)
                {
                    if (option != null && HasBuyIndex(
                            option.result, index, 2))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        // Postfix on IsItemInStore: hides a removed or unbuyable shop Polaroid
        // and restores a hidden one that still has a live BUY command.
        private static void RestoreShopPolaroid(Item __0, ref bool __result)
        {
            // __0 is the patched method's first argument; items without the camera component keep
            // the original answer.
            if (__0 == null || cameraType == null
                || __0.spawnPrefab == null
                || __0.spawnPrefab.GetComponent(cameraType) == null)
            {
                return;
            }
            // Only LethalLib shop registrations are searched, so the scrap copy keeps its original
            // answer.
            Items.ShopItem shopEntry = Items.shopItems.Find(entry =>
                entry.item == __0);
            if (shopEntry == null)
            {
                return;
            }
            // Without a current terminal, the original answer stands.
            Terminal terminal =
                currentTerminal.GetValue(null) as Terminal;
            if (terminal == null)
            {
                return;
            }
            // This runs before the restore check, so even an original true answer is overridden
            // for a removed or unreachable entry.
            if (shopEntry.wasRemoved || !HasLiveBuyCommand(terminal, __0))
            {
                __result = false;
                return;
            }
            if (__result)
            {
                return;
            }

            try
            {
                // The metadata method is invoked as static; ReadMember returns null at any missing
                // link, so absent shop metadata leaves no predicate and the item is restored.
                object info = dawnItemInfo.Invoke(null, new object[] { __0 });
                object purchase = ReadMember(
                    ReadMember(info, "ShopInfo"), "DawnPurchaseInfo");
                object predicate = ReadMember(
                    purchase, "PurchasePredicate");
                // A purchase predicate defined by Dawn stays in charge.
                if (predicate != null)
                {
                    return;
                }

                __result = true;
                if (!reportedRestore)
                {
                    reportedRestore = true;
                    log.LogInfo(
                        "[LSREWARD] Restored shop Polaroid visibility from"
                        + " its live BUY command; Dawn shop metadata is"
                        + " absent");
                }
            }
            catch (Exception failure)
            {
                // A failed lookup leaves the original false answer and logs on every call, not
                // just once.
                log.LogWarning(
                    "[LSREWARD] Polaroid store metadata lookup failed: "
                    + failure.Message);
            }
        }
    }
}
