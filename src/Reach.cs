using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace McCraftReach;

/// <summary>
/// Crafting/upgrades run through Player.GetInventory() everywhere (the inventory GUI is
/// hardcoded to the player), so the only seam that covers recipe affordability, crafting,
/// upgrading AND tool upgrades is the inventory itself: the player's inventory reports
/// nearby containers' contents as its own while the recipe list is being refreshed, and
/// consumption pulls whatever the player's own stock lacks out of the containers.
/// </summary>
internal static class Reach
{
    /// <summary>
    /// Nesting depth of the recipe-refresh and crafting brackets; above zero, the player's
    /// inventory counts and consumes container stock. It is a counter, not a flag, so nested calls
    /// close correctly.
    /// </summary>
    internal static int CraftingDepth;

    private static readonly AccessTools.FieldRef<Container, ZNetView> CNview =
        AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");

    private static readonly AccessTools.FieldRef<Container, uint> CLastRev =
        AccessTools.FieldRefAccess<Container, uint>("m_lastRevision");

    private static readonly AccessTools.FieldRef<Container, Piece> CPiece =
        AccessTools.FieldRefAccess<Container, Piece>("m_piece");

    private static readonly MethodInfo CLoad =
        AccessTools.Method(typeof(Container), "Load");

    internal static Inventory PlayerInv =>
        Player.m_localPlayerExists ? Player.m_localPlayer.GetInventory() : null;

    /// <summary>
    /// Hits past 1024 colliders are dropped, so a crowded area can miss far containers.
    /// </summary>
    private static readonly Collider[] Buffer = new Collider[1024];
    private static int _pieceMask = -1;

    /// <summary>Nearby, accessible containers, closest first.</summary>
    private static List<Container> Nearby(Vector3 pos)
    {
        // LayerMask.GetMask needs the engine's layer table, so it is resolved on first use instead
        // of in a static initializer.
        if (_pieceMask < 0)
            _pieceMask = LayerMask.GetMask("piece", "piece_nonsolid", "vehicle");

        HashSet<Container> unique = [];
        List<Container> list = [];
        int hits = Physics.OverlapSphereNonAlloc(pos, McCraftReachPlugin.Range.Value, Buffer, _pieceMask);
        for (int i = 0; i < hits; i++)
        {
            // Several colliders can belong to one container; the set keeps each container once.
            Container c = Buffer[i].GetComponentInParent<Container>();
            if (c != null && unique.Add(c) && Accessible(c))
                list.Add(c);
        }

        // Closest first, so consumption empties near chests before far ones.
        list.Sort((a, b) => (a.transform.position - pos).sqrMagnitude.CompareTo((b.transform.position - pos).sqrMagnitude));
        return list;
    }

    private static bool Accessible(Container c)
    {
        ZNetView nv = CNview(c);
        if (nv == null || !nv.IsValid() || c.GetInventory() == null)
            return false;
        if (!McCraftReachPlugin.RespectPrivacy.Value)
            return true;
        // With privacy respected, warded areas the player lacks access to are skipped.
        if (c.m_checkGuardStone && !PrivateArea.CheckAccess(c.transform.position, 0f, false, false))
            return false;
        if (c.m_privacy == Container.PrivacySetting.Private)
        {
            Piece p = CPiece(c);
            // Private containers count only when the local player built them.
            if (p == null || p.GetCreator() != Game.instance.GetPlayerProfile().GetPlayerID())
                return false;
        }
        else if (c.m_privacy == Container.PrivacySetting.Group)
        {
            // Group containers are always skipped while privacy is respected.
            return false;
        }

        return true;
    }

    private static Vector3 _cachePos;

    /// <summary>Total amount of the named item across nearby containers. Coarsely cached: a
    /// build menu asks this per material, per tick; the cache moves when the player does.</summary>
    internal static int ContainerCount(string name)
    {
        if (!Player.m_localPlayerExists)
            return 0;

        Vector3 pos = Player.m_localPlayer.transform.position;
        // The cache is rebuilt after 0.5 s, once the player moves more than 4 m (16 is the
        // squared distance) or after containers were taken from.
        if (Time.time - _cacheTime > 0.5f || (pos - _cachePos).sqrMagnitude > 16f)
        {
            CountCache.Clear();
            foreach (Container c in Nearby(pos))
                foreach (ItemDrop.ItemData it in c.GetInventory().GetAllItems())
                {
                    string n = it.m_shared.m_name;
                    // A missing key leaves cur at 0, so the first stack starts the total.
                    CountCache.TryGetValue(n, out int cur);
                    CountCache[n] = cur + it.m_stack;
                }

            _cacheTime = Time.time;
            _cachePos = pos;
        }

        return CountCache.TryGetValue(name, out int v) ? v : 0;
    }

    private static readonly Dictionary<string, int> CountCache = new(StringComparer.Ordinal);
    private static float _cacheTime = -999f;

    /// <summary>Removes up to amount of the named item (optionally exact quality) from
    /// containers, nearest first. Returns the amount actually removed.</summary>
    internal static int RemoveFromContainers(string name, int amount, int quality)
    {
        if (amount <= 0 || !Player.m_localPlayerExists)
            return 0;

        int remaining = amount;
        foreach (Container c in Nearby(Player.m_localPlayer.transform.position))
        {
            Inventory inv = c.GetInventory();
            // A container holding none of the item is skipped before any ownership claim.
            int have = CountIn(inv, name, quality);
            if (have <= 0 || !Prepare(c))
                continue;

            // Only what is still missing is taken, counted after Prepare's reload; for example, 7
            // remaining with 5 here takes 5 and leaves 2.
            int take = Mathf.Min(CountIn(inv, name, quality), remaining);
            inv.RemoveItem(name, take, quality, true);
            remaining -= take;
            _cacheTime = -999f;
            if (remaining <= 0)
                break;
        }

        int removed = amount - remaining;
        if (removed > 0)
            McCraftReachPlugin.Log.LogInfo($"CraftReach: pulled {removed} {name} from containers.");
        return removed;
    }

    internal static int CountIn(Inventory inv, string name, int quality)
    {
        int n = 0;
        foreach (ItemDrop.ItemData it in inv.GetAllItems())
            if (it.m_shared.m_name == name && (quality <= 0 || it.m_quality == quality))
                n += it.m_stack;
        return n;
    }

    /// <summary>Makes a container safe to edit in place: empty (not in use by someone) and
    /// owned by the local client. Ownership matters because inventory edits
    /// on another client's object desync each other through the wsync RPCs.</summary>
    private static bool Prepare(Container c)
    {
        ZNetView nv = CNview(c);
        if (nv == null || !nv.IsValid())
            return false;
        // An owner reads its own in-use state; others read it from the shared ZDO flag.
        if (nv.IsOwner() ? c.IsInUse() : nv.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1)
            return false;
        if (!Accessible(c))
            return false;

        if (!nv.IsOwner())
        {
            nv.ClaimOwnership();
            if (!nv.IsOwner())
                return false;

            // ClaimOwnership does not redeliver the current ZDO data: force a full resend of
            // this object for our session, then reset the revision so Load picks it up.
            ZDOMan.instance.ForceSendZDO(ZDOMan.GetSessionID(), nv.GetZDO().m_uid);
            // Setting the revision to uint max makes Load treat the data as changed.
            CLastRev(c) = uint.MaxValue;
            CLoad?.Invoke(c, null);
        }

        return true;
    }
}

/// <summary>
/// While a recipe list is being refreshed, Player.GetInventory() reports nearby containers'
/// contents as its own: everything built on that path (can-craft, can-upgrade, tool upgrades)
/// reaches containers with no per-feature patches.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe))]
internal static class Patch_UpdateRecipe
{
    /// <summary>
    /// Finalizer runs even when the method throws, so the depth cannot get stuck above zero.
    /// </summary>
    private static void Prefix() { if (McCraftReachPlugin.ModEnabled.Value) Reach.CraftingDepth++; }
    private static void Finalizer() { if (Reach.CraftingDepth > 0) Reach.CraftingDepth--; }
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipeList))]
internal static class Patch_UpdateRecipeList
{
    private static void Prefix() { if (McCraftReachPlugin.ModEnabled.Value) Reach.CraftingDepth++; }
    private static void Finalizer() { if (Reach.CraftingDepth > 0) Reach.CraftingDepth--; }
}

/// <summary>Crafting itself is bracketed explicitly.</summary>
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
internal static class Patch_DoCrafting
{
    private static void Prefix() { if (McCraftReachPlugin.ModEnabled.Value) Reach.CraftingDepth++; }
    private static void Finalizer() { if (Reach.CraftingDepth > 0) Reach.CraftingDepth--; }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.CountItems))]
internal static class Patch_CountItems
{
    // Quality-filtered counts (weapon level vs repair/upgrade items) are queried per item by
    // their real game code; adding untyped container stacks to those would falsify levels.
    private static void Postfix(Inventory __instance, string name, int quality, ref int __result)
    {
        // Only the local player's inventory, inside a bracket, and only unfiltered or quality-1
        // counts get container totals added.
        if (Reach.CraftingDepth <= 0 || __instance != Reach.PlayerInv || quality > 1)
            return;
        __result += Reach.ContainerCount(name);
    }
}

/// <summary>
/// Consumption: every game rule (the exact stack vs any normal quality vs any level rule) is
/// applied by the real code against real inventories; afterwards, whatever it still needs is
/// pulled from containers. Non-craft removals (drops, eaten food, arrows) never reach this:
/// they only run with the bracket closed.
/// </summary>
[HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), [
    typeof(string), typeof(int), typeof(int), typeof(bool)])]
internal static class Patch_RemoveItem
{
    private static void Prefix(Inventory __instance, string name, int amount, int itemQuality, out int __state)
    {
        __state = 0;
        if (Reach.CraftingDepth <= 0 || __instance != Reach.PlayerInv)
            return;
        // Stock on hand before the real removal; the real code can take at most this much.
        __state = Reach.CountIn(__instance, name, itemQuality);
    }

    private static void Postfix(Inventory __instance, string name, int amount, int itemQuality, int __state)
    {
        if (Reach.CraftingDepth <= 0 || __instance != Reach.PlayerInv)
            return;
        // For example, 3 on hand and 10 needed leaves a shortfall of 7 to pull from containers.
        int taken = Mathf.Min(__state, amount);
        int shortfall = amount - taken;
        if (shortfall > 0)
            Reach.RemoveFromContainers(name, shortfall, itemQuality);
    }
}
