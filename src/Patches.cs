/*
 * Harmony patch bodies that raise the relic cap, keep duplicate relics out of drops and pickups,
 * and grow the relic forms' slot grids and data lists to the configured size. The three RelicMode
 * postfixes store the live RelicMode in CurrentRelicMode, which the drop, pickup and
 * list-extension code read; each of them falls back to vanilla behaviour while it is still null.
 * The AddRelic postfix records the last added relic id and tick, and the ShowDrop prefix reads
 * them to cancel an overflow drop of the same relic within 2000 ms. The form prefixes clone extra
 * slot objects and add them to the item lists before the game's own open or init code runs. The
 * RelicCompoundForm postfix then gives those clones the first slot's callbacks.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityGameFramework.Runtime;
using Wogame;
using Wogame.Combat;

namespace PassTheFearInventoryIncrease;

/// <summary>
/// Harmony patches that give the Relic bag more room.
///
/// The relic form grids are switched to a fixed column count, their containers
/// are widened, and extra item slots are cloned from the first child before the
/// form initialises.
/// </summary>
internal static class Patches
{
    /// <summary>The vanilla grid height in rows.</summary>
    private const int VanillaRows = 2;
    /// <summary>
    /// The most recent RelicMode that any of the three RelicMode postfixes ran on. It stays null
    /// until one of them fires, and every reader then returns early so the game's default path
    /// runs.
    /// </summary>
    internal static RelicMode CurrentRelicMode;

    // Pickup dedup state: id of the most recently added relic and when it
    // was added (ms tick).
    private static int _lastAddRelicId;
    /// <summary>
    /// Holds an Environment.TickCount64 value in milliseconds. It is only meaningful next to
    /// _lastAddRelicId, and both are written together in the AddRelic postfix.
    /// </summary>
    private static long _lastAddRelicTick;

    /// <summary>
    /// Sets maxRelicCount to the configured value unconditionally, so a config value smaller than
    /// the game's own cap lowers it. The OnPostLogin postfix only ever raises it.
    /// </summary>
    public static void RelicMode_SetMaxRelicCount_Postfix(RelicMode __instance)
    {
        CurrentRelicMode = __instance;
        __instance.maxRelicCount = Plugin.MaxRelicCount.Value;
    }

    public static void RelicMode_OnPostLogin_Postfix(RelicMode __instance)
    {
        CurrentRelicMode = __instance;

        int desired = Plugin.MaxRelicCount.Value;
        try
        {
            // Raise-only: a cap already at or above the configured value is left alone.
            if (__instance.maxRelicCount < desired) __instance.maxRelicCount = desired;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"  OnPostLogin write failed: {ex.GetBaseException().Message}");
        }
    }

    /// <summary>
    /// Only records the instance; __result is not modified, so the reported count is unchanged.
    /// </summary>
    public static void RelicMode_GetOwnRelicCount_Postfix(RelicMode __instance, ref int __result)
    {
        CurrentRelicMode = __instance;
    }

    // ----- Relic count tracking + duplicate suppression -----

    //  Called after RelicMode.AddRelic
    public static void RelicMode_AddRelic_Postfix(RelicMode __instance, int id, uint ownerClientIndex)
    {
        // The dedup state is written before the diagnostic call, so a throwing GetOwnRelicCount
        // still leaves the suppression window armed.
        _lastAddRelicId = id;
        _lastAddRelicTick = Environment.TickCount64;
        try
        {
            int count = __instance.GetOwnRelicCount();
            Plugin.Log.LogInfo($"  AddRelic(id={id}, owner={ownerClientIndex}) -> count now {count} (cap {Plugin.MaxRelicCount.Value}).");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"  AddRelic diag failed: {ex.GetBaseException().Message}");
        }
    }

    //  Suppresses the ground drop of a relic that was just added to the bag
    public static bool ShowEntityExtension_ShowDrop_Prefix(EntityComponent entityComponent, DropData data)
    {
        try
        {
            // A missing drop or a non-positive config id is never suppressed.
            if (data == null || data.ConfigId <= 0) return true;

            long nowTick = Environment.TickCount64;
            // Only the single most recent add is compared. Example: relic 37 added at tick 10000;
            // a drop of 37 at 11500 gives 1500 < 2000 and is cancelled, while one at 12000 gives
            // 2000 and goes through. A drop of any earlier-added relic is not caught here.
            if (data.ConfigId == _lastAddRelicId && nowTick - _lastAddRelicTick < 2000)
            {
                Plugin.Log.LogInfo($"  Suppressed duplicate drop: relic {data.ConfigId} added {nowTick - _lastAddRelicTick}ms ago (buy overflow drop).");
                return false; // suppress vanilla ground-drop
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"  ShowDrop suppression check failed: {ex.GetBaseException().Message}");
        }
        // Reached on no match and also after an exception, so a failing check still lets the
        // vanilla drop happen.
        return true;
    }

    /// <summary>
    /// Prefix that cancels a pickup when the picking player already owns a relic with the same id,
    /// and removes the lying entity instead. Returning true hands control to the original Pickup.
    /// </summary>
    public static bool DropComponent_Pickup_Prefix(
        DropComponent __instance, int playerId, int instanceId, int slot, int configId)
    {
        try
        {
            var rm = CurrentRelicMode;
            if (rm == null) return true;

            var entity = __instance.GetItemEntity(instanceId);
            var de = entity as DropEntity;
            // The configId argument is the fallback. When the entity is a DropEntity with an Item,
            // its mId wins.
            int itemId = configId;
            if (de != null && de.Item != null) itemId = de.Item.mId;

            Plugin.Log.LogInfo($"  Pickup check: instance={instanceId}, entity={entity?.GetType().Name ?? "NULL"}, de={(de != null ? "yes" : "no")}, item={(de != null && de.Item != null ? de.Item.mId.ToString() : "NULL")}, itemId={itemId}");

            if (itemId <= 0) return true;

            var relicList = rm.GetOwnRelicList();
            if (relicList == null) return true;

            Plugin.Log.LogInfo($"  Pickup check: owned count={relicList.Count}, looking for {itemId}");
            for (int i = 0; i < relicList.Count; i++)
            {
                var info = relicList[i];
                if (info == null || info.RelicData == null) continue;
                // Only a relic the picking player owns makes the pickup a duplicate.
                if (info.RelicData.ID == itemId && info.RelicData.OwnerClientIndex == (uint)playerId)
                {
                    Plugin.Log.LogInfo($"  Pickup skipped: relic {itemId} already in bag (duplicate drop).");
                    // A DropEntity is removed through OnDead and any other entity through Dispose.
                    // If the entity lookup returned null, nothing is removed, but the pickup is
                    // still cancelled.
                    if (de != null) de.OnDead();
                    else if (entity != null) entity.Dispose();
                    return false;
                }
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"  DropComponent.Pickup skip check failed: {ex.GetBaseException().Message}");
        }

        return true; // new relic – allow pickup
    }

    //  Prefix: suppress the ground drop of a relic that is already in the bag.
    public static bool DropComponent_DropItemEntity_Prefix(
        DropComponent __instance, ItemData itemData, Vector2 pos, int index, uint ownerClientIndex)
    {
        try
        {
            var rm = CurrentRelicMode;
            if (rm == null || itemData == null) return true;
            int itemId = itemData.mId;
            if (itemId <= 0) return true;

            var ownedList = rm.GetOwnRelicList();
            if (ownedList == null) return true;
            // Unlike the pickup check, no owner index is compared here. Any owned relic with the
            // same id cancels the drop, whatever ownerClientIndex is passed.
            for (int i = 0; i < ownedList.Count; i++)
            {
                var info = ownedList[i];
                if (info == null || info.RelicData == null) continue;
                if (info.RelicData.ID == itemId)
                {
                    Plugin.Log.LogInfo($"  Suppressed ground drop: relic {itemId} already in bag (duplicate from buy).");
                    // Returning false from a Harmony prefix skips this DropItem overload, so no
                    // entity is created for this item.
                    return false; // suppress duplicate ground-drop
                }
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"  DropItem(Entity) prefix failed: {ex.GetBaseException().Message}");
        }
        return true;
    }

    //  Diagnostic: trace when/what
    public static void DropComponent_DropItem_Postfix(
        DropComponent __instance, int dropId, uint clientIndex, DropRuleSource dropRuleSource)
    {
        try
        {
            // Log only; it neither reads nor changes any dedup state.
            Plugin.Log.LogInfo($"  DropItem done(source={dropRuleSource}, dropId={dropId}).");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"  DropItem postfix failed: {ex.GetBaseException().Message}");
        }
    }

    //  Diagnostic
    public static void DropComponent_Pickup_Postfix(
        DropComponent __instance, int playerId, int instanceId, int slot, int configId)
    {
        try
        {
            // Runs after the original Pickup, so with the prefix above it logs only pickups that
            // were not cancelled.
            Plugin.Log.LogInfo($"  DropComponent.Pickup(player={playerId}, instance={instanceId}, slot={slot}, config={configId}).");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"  DropComponent.Pickup diag failed: {ex.GetBaseException().Message}");
        }
    }


    /// <summary>
    /// Runs before InitRelic, so the cloned slots are already in battleSetRelicItems when the game
    /// binds them.
    /// </summary>
    public static void BattleSetForm_InitRelic_Prefix(BattleSetForm __instance)
    {
        try
        {
            var items = __instance.battleSetRelicItems;
            var container = __instance.mTrans_Relic;
            if (items == null || container == null) return;
            CloneAndWireBattleSetItems(container, items, "BattleSetForm");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"BattleSetForm.InitRelic prefix failed: {ex.GetBaseException().Message}");
        }
    }
    //  Extend formData.Relics  (List<RelicOnlineData>)
    public static void BattleSetForm_ShowFormContent_Prefix(BattleSetFormData formData)
    {
        try
        {
            // A null formData throws here, and the catch below logs it as a warning.
            ExtendRelicOnlineData(formData.Relics, "BattleSetForm");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"BattleSetForm.ShowFormContent prefix failed: {ex.GetBaseException().Message}");
        }
    }

    /// <summary>
    /// The UI slots are cloned before relicInfos is extended, so the original OnOpen sees both the
    /// enlarged slot list and the enlarged data in the same call.
    /// </summary>
    public static void RelicChangeForm_OnOpen_Prefix(RelicChangeForm __instance)
    {
        try
        {
            // Clone our UI
            var items = __instance.relicItems;
            var container = __instance.mTrans_Relic;
            if (items == null || container == null) return;
            CloneAndWireBattleSetItems(container, items, "RelicChangeForm");

            // Extend relicInfos so OnOpen can pick it up IMMEDIATELY.
            ExtendRelicInfoList(__instance.relicInfos, "RelicChangeForm");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"RelicChangeForm.OnOpen prefix failed: {ex.GetBaseException().Message}");
        }
    }

    public static void RelicCompoundForm_OnOpen_Prefix(RelicCompoundForm __instance)
    {
        try
        {
            var items = __instance.relicItems;
            var container = __instance.mTrans_Relic;
            if (items == null || container == null) return;
            CloneAndWireRelicItems(container, items, "RelicCompoundForm");

            // Extend relicInfos so the first open gets all owned relics.
            ExtendRelicInfoList(__instance.relicInfos, "RelicCompoundForm");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"RelicCompoundForm.OnOpen prefix failed: {ex.GetBaseException().Message}");
        }
    }

    /// <summary>
    /// Postfix that runs after the game has bound the original slots. Each later item with a null
    /// clickAction or enterAction receives the first item's delegate, which fills in cloned slots
    /// left unbound. It needs at least two items, and the log counts every later item even when
    /// nothing was copied.
    /// </summary>
    public static void RelicCompoundForm_OnOpen_Postfix(RelicCompoundForm __instance)
    {
        try
        {
            var items = __instance.relicItems;
            if (items == null || items.Count < 2) return;

            var first = items[0];
            if (first == null) return;

            // Copy the already-bound callbacks of the first item onto every
            // other item that has none.
            for (int i = 1; i < items.Count; i++)
            {
                var item = items[i];
                if (item == null) continue;
                if (item.clickAction == null && first.clickAction != null) item.clickAction = first.clickAction;
                if (item.enterAction == null && first.enterAction != null) item.enterAction = first.enterAction;
            }

            Plugin.Log.LogInfo($"  [RelicCompoundForm] Copied click/enter callbacks onto {items.Count - 1} item(s).");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"RelicCompoundForm.OnOpen postfix failed: {ex.GetBaseException().Message}");
        }
    }

    // grid widen -> clone -> add to item list
    private static void CloneAndWireBattleSetItems(
        RectTransform container, Il2CppSystem.Collections.Generic.List<BattleSetRelicItem> items,
        string label)
    {
        // Grid lookup tries the container first, then any child including inactive ones, and only
        // the first GridLayoutGroup found is used.
        int desired = Plugin.MaxRelicCount.Value;
        GridLayoutGroup grid = container.GetComponent<GridLayoutGroup>()
                            ?? container.GetComponentInChildren<GridLayoutGroup>(true);
        if (grid == null) { Plugin.Log.LogWarning($"  [{label}] No GridLayoutGroup; cannot reflow."); return; }

        Transform gridTransform = grid.transform;
        int existing = gridTransform.childCount;
        // Counts children of the grid, not entries in items. A second call after cloning therefore
        // finds existing >= desired and does nothing. An empty grid has no template to copy and is
        // left alone.
        if (existing <= 0 || existing >= desired) return;

        // Column count for a two-row grid. Example: desired 9 gives ceil(4.5) = 5 columns (10
        // cells), and desired 8 gives 4.
        int columns = (int)Math.Ceiling(desired / (double)VanillaRows);
        grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        grid.constraintCount = columns;
        Widen(gridTransform, columns, label);

        int missing = desired - existing;
        // Every clone copies the first child as it is at this moment, including whatever that slot
        // currently displays.
        GameObject template = gridTransform.GetChild(0).gameObject;

        for (int n = 0; n < missing; n++)
        {
            int slot = existing + n;
            GameObject clone = UnityEngine.Object.Instantiate(template, gridTransform, true);
            clone.name = template.name + "_" + slot;
            clone.SetActive(true);
            // BattleSetRelicItem is constructed around the clone's transform rather than fetched
            // as a component, and its bindings come from GetBindComponents.
            var item = new BattleSetRelicItem(clone.transform);
            item.GetBindComponents(clone);
            // Slots continue from the existing count. Example: 6 children and desired 9 give
            // clones for slots 6, 7 and 8.
            item.Slot = slot;
            items.Add(item);
        }
        Plugin.Log.LogInfo($"  [{label}] Cloned + added {missing} item(s): {existing} -> {desired} in item list, {columns} columns (game will bind them).");
    }

    // grid widen -> clone -> add to item list
    private static void CloneAndWireRelicItems(
        RectTransform container, Il2CppSystem.Collections.Generic.List<RelicItem> items,
        string label)
    {
        int desired = Plugin.MaxRelicCount.Value;
        GridLayoutGroup grid = container.GetComponent<GridLayoutGroup>()
                            ?? container.GetComponentInChildren<GridLayoutGroup>(true);
        if (grid == null) { Plugin.Log.LogWarning($"  [{label}] No GridLayoutGroup; cannot reflow."); return; }

        Transform gridTransform = grid.transform;
        int existing = gridTransform.childCount;
        if (existing <= 0 || existing >= desired) return;

        int columns = (int)Math.Ceiling(desired / (double)VanillaRows);
        grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        grid.constraintCount = columns;
        Widen(gridTransform, columns, label);

        int missing = desired - existing;
        GameObject template = gridTransform.GetChild(0).gameObject;

        for (int n = 0; n < missing; n++)
        {
            int slot = existing + n;
            GameObject clone = UnityEngine.Object.Instantiate(template, gridTransform, true);
            clone.name = template.name + "_" + slot;
            clone.SetActive(true);
            // Unlike the BattleSet variant, the item is a component on the clone. A clone without
            // one stays in the grid but is never added to items, so the list can end up shorter
            // than the child count.
            var item = clone.GetComponent<RelicItem>();
            if (item == null)
            {
                Plugin.Log.LogWarning($"  [{label}] Clone slot {slot} has no RelicItem component; skipping.");
                continue;
            }
            item.GetBindComponents(clone);
            item.slot = slot;

            items.Add(item);
        }
        Plugin.Log.LogInfo($"  [{label}] Cloned + added {missing} item(s): {existing} -> {desired} in item list, {columns} columns (game will bind them).");
    }

    // Extend the Relics data list from the owned relic list
    private static void ExtendRelicOnlineData(
        Il2CppSystem.Collections.Generic.List<RelicOnlineData> relics, string label)
    {
        int desired = Plugin.MaxRelicCount.Value;
        if (relics == null) return;
        var rm = CurrentRelicMode;
        if (rm == null) return;
        var ownList = rm.GetOwnRelicList();
        if (ownList == null) return;

        int existing = relics.Count;
        if (existing >= desired) return;
        // Capped both by the configured size and by how many owned relics lie past the current
        // end. Example: desired 10, 6 entries, 8 owned gives min(4, 2) = 2, taken from owned
        // indexes 6 and 7.
        int missing = Math.Min(desired - existing, ownList.Count - existing);
        if (missing <= 0) return;

        for (int i = 0; i < missing; i++)
        {
            var info = ownList[existing + i];
            var rd = info?.RelicData;
            // A null entry or one without RelicData is skipped without a replacement, so the list
            // can grow by fewer than missing.
            if (rd == null) continue;
            // Rebuild from the RelicData without an equip array.
            relics.Add(new RelicOnlineData(rd.ID, rd.KeyID, null, rd.OwnerClientIndex));
        }
        Plugin.Log.LogInfo($"  [{label}] Extended Relics data list: {existing} -> {relics.Count} entries.");
    }

    // Extend the RelicInfos instance list for (RelicCompoundForm/RelicChangeForm)
    private static void ExtendRelicInfoList(
        Il2CppSystem.Collections.Generic.List<RelicInfo> infos, string label)
    {
        int desired = Plugin.MaxRelicCount.Value;
        if (infos == null) return;
        var rm = CurrentRelicMode;
        if (rm == null) return;
        var ownList = rm.GetOwnRelicList();
        if (ownList == null) return;

        int existing = infos.Count;
        if (existing >= desired) return;
        // Same sizing rule as ExtendRelicOnlineData. Owned entries from index existing onward are
        // appended as RelicInfo objects, and null ones are skipped.
        int missing = Math.Min(desired - existing, ownList.Count - existing);
        if (missing <= 0) return;

        for (int i = 0; i < missing; i++)
        {
            var info = ownList[existing + i];
            if (info == null) continue;
            infos.Add(info);
        }
        Plugin.Log.LogInfo($"  [{label}] Extended relicInfos list: {existing} -> {infos.Count} entries.");
    }

    //  Widen the container so the grid can fit `columns` columns
    private static void Widen(Transform gridTransform, int columns, string label)
    {
        // Both components are read from the grid's own transform. A missing one leaves the size
        // unchanged, but the column constraint already set by the caller stays in place.
        RectTransform rt = gridTransform.GetComponent<RectTransform>();
        GridLayoutGroup grid = gridTransform.GetComponent<GridLayoutGroup>();
        if (rt == null || grid == null) return;

        Vector2 cell = grid.cellSize, spacing = grid.spacing;
        // Width for exactly `columns` cells with gaps only between them. Example: cell 100,
        // spacing 10 and 5 columns give 500 + 40 = 540.
        float neededWidth = cell.x * columns + spacing.x * (columns - 1);
        Vector2 before = rt.sizeDelta;
        // Only the x of sizeDelta changes; the height the grid already had is kept.
        rt.sizeDelta = new Vector2(neededWidth, before.y);
        Plugin.Log.LogInfo($"  [{label}] Grid container {before.x:F0}x{before.y:F0} -> {neededWidth:F0}x{before.y:F0} ({columns} cols).");
    }
}
