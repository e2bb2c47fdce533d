// Stand-in for the TerminalUtils and MrovLib mods: DawnLib's item metadata, by which an item is in
// store only while its purchase predicate allows it, and the terminal MrovLib keeps.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace TerminalUtils.Compatibility
{
    public static class DawnLibCompatibility
    {
        public static readonly Dictionary<Item, DawnItemInfo> ItemInfos = new();

        public static DawnItemInfo GetItemDawnInfo(Item item) => ItemInfos.TryGetValue(item, out var info) ? info : null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsItemInStore(Item item) => GetItemDawnInfo(item)?.ShopInfo?.DawnPurchaseInfo?.PurchasePredicate?.Invoke() ?? false;
    }

    public sealed class DawnItemInfo { public DawnShopInfo ShopInfo; }
    public sealed class DawnShopInfo { public DawnPurchaseInfo DawnPurchaseInfo; }
    public sealed class DawnPurchaseInfo { public Func<bool> PurchasePredicate; }
}

namespace MrovLib
{
    public static class ContentManager
    {
        public static Terminal Terminal;
    }
}
