/*
 * Reads a configurable relic slot total and installs Harmony hooks from the Patches class onto
 * game methods for relic counting, item drops, pickups and the relic UI forms. Load sets the
 * static logger and binds the config entry before any hook is installed. It then wraps each
 * Patches method in a HarmonyMethod and hands every target to TryPatch. TryPatch logs and skips a
 * target that is missing or fails to patch, so the remaining hooks still go in.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace PassTheFearInventoryIncrease;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public class Plugin : BasePlugin
{
    private const string PluginGuid = "welvinor.PassTheFearInventoryIncrease";
    private const string PluginName = "PassTheFearInventoryIncrease";
    private const string PluginVersion = "1.0.0";
    /// <summary>
    /// Used here only in the config description text and the load message.
    /// </summary>
    private const int VanillaMax = 10;

    /// <summary>
    /// The new modifier hides the inherited instance Log with a static field, so code without a
    /// plugin instance can log. It stays null until Load assigns it.
    /// </summary>
    internal static new ManualLogSource Log;
    /// <summary>
    /// Bound in Load with a default of 12 and a declared acceptable range of 1 to 60.
    /// </summary>
    internal static ConfigEntry<int> MaxRelicCount;

    public override void Load()
    {
        // Must come first, because TryPatch and the load messages write through this static field.
        Log = base.Log;

        // Total number of relic/tarot inventory slots. Vanilla PtF = 10 (5x2 grid).
        MaxRelicCount = Config.Bind(
            "Relic Inventory", "MaxRelicCount", 12,
            new ConfigDescription(
                $"Total number of relic/tarot inventory slots. Vanilla is {VanillaMax} " +
                "(5x2 grid). Default 12 = 6x2. The mod reflows the grid to the needed " +
                "column count and clones slot GameObjects to reach this total (1-60).",
                new AcceptableValueRange<int>(1, 60)));

        // The Harmony instance id reuses the plugin GUID.
        var harmony = new Harmony(PluginGuid);

        // Each wrapper looks up a method of Patches by name; nameof makes a renamed Patches member
        // a compile error rather than a silent miss.
        var postSetMax     = new HarmonyMethod(AccessTools.Method(typeof(Patches), nameof(Patches.RelicMode_SetMaxRelicCount_Postfix)));
        var postLogin      = new HarmonyMethod(AccessTools.Method(typeof(Patches), nameof(Patches.RelicMode_OnPostLogin_Postfix)));
        var postOwn        = new HarmonyMethod(AccessTools.Method(typeof(Patches), nameof(Patches.RelicMode_GetOwnRelicCount_Postfix)));
        var postAdd        = new HarmonyMethod(AccessTools.Method(typeof(Patches), nameof(Patches.RelicMode_AddRelic_Postfix)));
        var prePickup      = new HarmonyMethod(AccessTools.Method(typeof(Patches), nameof(Patches.DropComponent_Pickup_Prefix)));
        var postPickup     = new HarmonyMethod(AccessTools.Method(typeof(Patches), nameof(Patches.DropComponent_Pickup_Postfix)));
        var preDropItem    = new HarmonyMethod(AccessTools.Method(typeof(Patches), nameof(Patches.DropComponent_DropItemEntity_Prefix)));
        var postDropItem   = new HarmonyMethod(AccessTools.Method(typeof(Patches), nameof(Patches.DropComponent_DropItem_Postfix)));
        var preShowDrop    = new HarmonyMethod(AccessTools.Method(typeof(Patches), nameof(Patches.ShowEntityExtension_ShowDrop_Prefix)));
        var preInitRelic   = new HarmonyMethod(AccessTools.Method(typeof(Patches), nameof(Patches.BattleSetForm_InitRelic_Prefix)));
        var preShowContent = new HarmonyMethod(AccessTools.Method(typeof(Patches), nameof(Patches.BattleSetForm_ShowFormContent_Prefix)));
        var preRelicChange = new HarmonyMethod(AccessTools.Method(typeof(Patches), nameof(Patches.RelicChangeForm_OnOpen_Prefix)));
        var preRelicComp   = new HarmonyMethod(AccessTools.Method(typeof(Patches), nameof(Patches.RelicCompoundForm_OnOpen_Prefix)));
        var postRelicComp  = new HarmonyMethod(AccessTools.Method(typeof(Patches), nameof(Patches.RelicCompoundForm_OnOpen_Postfix)));

        TryPatch(harmony,
            AccessTools.Method(typeof(Wogame.RelicMode), nameof(Wogame.RelicMode.SetMaxRelicCount)),
            postfix: postSetMax, label: "RelicMode.SetMaxRelicCount");

        // A string name is used here and for the form methods below: nameof needs an accessible
        // member, while AccessTools also finds non-public methods by name.
        TryPatch(harmony,
            AccessTools.Method(typeof(Wogame.RelicMode), "OnPostLogin"),
            postfix: postLogin, label: "RelicMode.OnPostLogin");

        TryPatch(harmony,
            AccessTools.Method(typeof(Wogame.RelicMode), nameof(Wogame.RelicMode.GetOwnRelicCount)),
            postfix: postOwn, label: "RelicMode.GetOwnRelicCount");

        // The explicit parameter list selects a single AddRelic overload: int, uint, bool,
        // DestroyType and an IL2CPP int array. The array type must be the interop proxy type, or
        // the lookup returns null and the hook is skipped.
        TryPatch(harmony,
            AccessTools.Method(typeof(Wogame.RelicMode), nameof(Wogame.RelicMode.AddRelic), new[]
            {
                typeof(int), typeof(uint), typeof(bool),
                typeof(Wogame.DestroyType), typeof(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<int>)
            }),
            postfix: postAdd, label: "RelicMode.AddRelic(int,...)");

        // Two DropItem overloads are hooked, each picked by its parameter list: the one taking an
        // ItemData, a Vector2, an int and a uint gets the prefix, the dropId one the trace postfix.
        TryPatch(harmony,
            AccessTools.Method(typeof(Wogame.Combat.DropComponent), nameof(Wogame.Combat.DropComponent.DropItem), new[]
            {
                typeof(Wogame.ItemData), typeof(UnityEngine.Vector2), typeof(int), typeof(uint)
            }),
            prefix: preDropItem, label: "DropComponent.DropItem(ItemData)");

        // This overload takes an int, a uint and a DropRuleSource. It gets only a postfix, which
        // runs after the original.
        TryPatch(harmony,
            AccessTools.Method(typeof(Wogame.Combat.DropComponent), nameof(Wogame.Combat.DropComponent.DropItem), new[]
            {
                typeof(int), typeof(uint), typeof(Wogame.DropRuleSource)
            }),
            postfix: postDropItem, label: "DropComponent.DropItem(int)");

        TryPatch(harmony,
            AccessTools.Method(typeof(Wogame.ShowEntityExtension), nameof(Wogame.ShowEntityExtension.ShowDrop)),
            prefix: preShowDrop, label: "ShowEntityExtension.ShowDrop");

        // Pickup gets both hooks: the prefix runs before the original body and the postfix after
        // it.
        TryPatch(harmony,
            AccessTools.Method(typeof(Wogame.Combat.DropComponent), nameof(Wogame.Combat.DropComponent.Pickup)),
            prefix: prePickup, postfix: postPickup, label: "DropComponent.Pickup");


        TryPatch(harmony,
            AccessTools.Method(typeof(Wogame.BattleSetForm), "InitRelic"),
            prefix: preInitRelic, label: "BattleSetForm.InitRelic");

        TryPatch(harmony,
            AccessTools.Method(typeof(Wogame.BattleSetForm), "ShowFormContent"),
            prefix: preShowContent, label: "BattleSetForm.ShowFormContent");

        TryPatch(harmony,
            AccessTools.Method(typeof(Wogame.RelicChangeForm), "OnOpen"),
            prefix: preRelicChange, label: "RelicChangeForm.OnOpen");

        // The second form hooked on both sides. It is the last target, so the messages below print
        // once every patch attempt has finished.
        TryPatch(harmony,
            AccessTools.Method(typeof(Wogame.RelicCompoundForm), "OnOpen"),
            prefix: preRelicComp, postfix: postRelicComp, label: "RelicCompoundForm.OnOpen");

        Log.LogInfo($"{PluginName} v{PluginVersion} loaded.");
        // Reports the config value as read at load time.
        Log.LogInfo($"  Relic inventory target = {MaxRelicCount.Value} slots (vanilla {VanillaMax} = 5x2).");
    }

    /// <summary>
    /// Either prefix or postfix may be null; Harmony then installs only the one given.
    /// </summary>
    private void TryPatch(Harmony harmony, MethodInfo original,
        HarmonyMethod prefix = null, HarmonyMethod postfix = null, string label = "")
    {
        // A null original means AccessTools found no method matching the name and parameter list.
        if (original == null) { Log.LogWarning($"  Target {label} not found, skipping."); return; }
        try
        {
            harmony.Patch(original, prefix: prefix, postfix: postfix);
            Log.LogInfo($"  Patched {label}.");
        }
        catch (Exception e)
        {
            // GetBaseException unwraps nested exceptions, so the log shows the innermost cause
            // rather than a wrapper.
            Log.LogWarning($"  Could not patch {label}: {e.GetBaseException().Message}");
        }
    }
}
