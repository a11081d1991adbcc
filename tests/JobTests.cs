/*
 * Checks the plug-in through the game's own methods after one Load, with the cap setting reset to
 * 12 before each test. Most tests log in with OnPostLogin and then SetMaxRelicCount, and buy
 * relics numbered from 101. Each test then asserts on one of four things: the relic bag, the drops
 * on the ground, the relic forms' grids and items, or the console text that the plug-in's log
 * writes. The grid checks start from the stub prefab of 10 slots, 5 columns and width 540, and
 * expect the setting to add slots and widen the grid.
 */
using PassTheFearInventoryIncrease;
using UnityEngine;
using UnityEngine.UI;
using UnityGameFramework.Runtime;
using Wogame;
using Wogame.Combat;
using Xunit;

namespace Tests;

/// <summary>
/// The jobs as the game reaches them: the loader's Load once for the run (Harmony patches are
/// process-wide), then the game's own methods. One class, so no two tests run at once.
/// </summary>
public class JobTests
{
    static JobTests() => new Plugin().Load();

    /// <summary>
    /// xUnit builds a new instance for each test, so this resets the setting that some tests change
    /// to 8, 13 or 7 before the next test runs.
    /// </summary>
    public JobTests() => Plugin.MaxRelicCount.Value = 12;

    /// <summary>
    /// With the setting at 12, both login steps are expected to leave the cap at 12.
    /// </summary>
    private static RelicMode LogIn()
    {
        var relicMode = new RelicMode();
        relicMode.OnPostLogin();
        relicMode.SetMaxRelicCount();
        return relicMode;
    }

    /// <summary>Logs in and buys relics 101, 102, … up to the count.</summary>
    private static RelicMode LogInOwning(int count)
    {
        var relicMode = LogIn();
        for (int id = 101; id < 101 + count; id++) Buy(relicMode, id);
        return relicMode;
    }

    private static void Buy(RelicMode relicMode, int id) => relicMode.AddRelic(id, 1, true, DestroyType.None, null);

    /// <summary>Sends the console, where the loader's log writes, to a string.</summary>
    private static StringWriter CaptureLog()
    {
        // Console.SetOut replaces the process-wide writer and is never restored here, so callers
        // capture only after setup such as login and earlier buys, whose output would otherwise
        // count.
        var log = new StringWriter();
        Console.SetOut(log);
        return log;
    }

    /// <summary>Opens the form with its data holding the first 10 owned relics, as the game fills it.</summary>
    private static BattleSetForm OpenBattleSet(RelicMode relicMode)
    {
        // Take(10) gives the data at most the first 10 owned relics, yet the battle set tests
        // expect every owned relic up to 12 on the form.
        var formData = new BattleSetFormData();
        foreach (var info in relicMode.GetOwnRelicList().Take(10))
            formData.Relics.Add(new RelicOnlineData(info.RelicData.ID, info.RelicData.KeyID, null, info.RelicData.OwnerClientIndex));
        var form = new BattleSetForm();
        form.ShowFormContent(formData);
        return form;
    }

    private static RelicChangeForm OpenRelicChange(RelicMode relicMode)
    {
        var form = new RelicChangeForm();
        form.relicInfos.AddRange(relicMode.GetOwnRelicList().Take(10));
        form.OnOpen(null);
        return form;
    }

    /// <summary>
    /// Width is columns × 110 − 10, for 100-wide cells 10 apart: 5 columns give 540, 6 give 650 and
    /// 7 give 760.
    /// </summary>
    private static void AssertGrid(RectTransform relics, int slots, int columns, float width)
    {
        Assert.Equal(slots, relics.childCount);
        Assert.Equal(columns, relics.GetComponent<GridLayoutGroup>().constraintCount);
        Assert.Equal(width, relics.sizeDelta.x);
    }

    [Fact]
    public void RelicCapTakesTheSettingsCountOfRelics()
    {
        // OnPostLogin alone is expected to reach 12, where the stub sets 10; the 13 buys then stop
        // at 12 because AddRelic takes a relic only below the cap.
        var relicMode = new RelicMode();
        relicMode.OnPostLogin();
        Assert.Equal(12, relicMode.maxRelicCount);
        relicMode.SetMaxRelicCount();
        for (int id = 101; id <= 113; id++) Buy(relicMode, id);

        Assert.Equal(12, relicMode.maxRelicCount);
        Assert.Equal(12, relicMode.GetOwnRelicCount());
    }

    [Fact]
    public void SetMaxRelicCountLowersTheCapWhileOnPostLoginOnlyRaisesIt()
    {
        // 8 is below the stub's 10: SetMaxRelicCount is expected to give 8, and a later
        // OnPostLogin gives 10 back.
        Plugin.MaxRelicCount.Value = 8;
        var relicMode = new RelicMode();
        relicMode.SetMaxRelicCount();
        Assert.Equal(8, relicMode.maxRelicCount);

        relicMode.OnPostLogin();
        Assert.Equal(10, relicMode.maxRelicCount);
    }

    [Fact]
    public void AddRelicLogsIdOwnerCountAndCap()
    {
        var relicMode = LogIn();
        var log = CaptureLog();
        relicMode.AddRelic(101, 3, true, DestroyType.None, null);

        // "count now 1" shows that the count in the log is read after the relic went in.
        Assert.Contains("AddRelic(id=101, owner=3) -> count now 1 (cap 12).", log.ToString());
    }

    [Fact]
    public void BuyOverflowDropOfTheRelicJustAddedIsNotShown()
    {
        var entities = new EntityComponent();
        Buy(LogIn(), 101);
        entities.ShowDrop(new DropData { ConfigId = 101 });

        // The stub's ShowDrop always adds to ShownDrops, so an empty list means the drop for the
        // id just bought was held back.
        Assert.Empty(entities.ShownDrops);
    }

    [Fact]
    public void DropsOfAnotherIdOrNoPositiveConfigIdAreShown()
    {
        var entities = new EntityComponent();
        // Buying relic 0 is expected to hold back neither a drop of 101 nor one with ConfigId 0.
        Buy(LogIn(), 0);
        entities.ShowDrop(new DropData { ConfigId = 101 });
        entities.ShowDrop(new DropData { ConfigId = 0 });

        Assert.Equal(2, entities.ShownDrops.Count);
    }

    [Fact]
    public void PickupOfAnOwnedRelicIsSkippedAndItsEntityRemoved()
    {
        var relicMode = LogIn();
        var drops = new DropComponent(relicMode);
        // The drop is laid before 101 is bought, so it reaches the ground; capturing after Buy
        // keeps Buy's own AddRelic line out of the check.
        drops.DropItem(new ItemData { mId = 101 }, default, 0, 1);
        Buy(relicMode, 101);
        var log = CaptureLog();
        int instanceId = drops.OnGround.Keys.Single();
        drops.Pickup(1, instanceId, 0, 101);

        Assert.Empty(drops.OnGround);
        Assert.Equal(1, relicMode.GetOwnRelicCount());
        Assert.Contains($"DropComponent.Pickup(player=1, instance={instanceId}, slot=0, config=101).", log.ToString());
    }

    [Fact]
    public void PickupTakesANewRelicAndDisposesAPlainEntityOfAnOwnedOne()
    {
        var relicMode = LogInOwning(1);
        var drops = new DropComponent(relicMode);
        int newRelic = drops.Lay(new DropEntity { Item = new ItemData { mId = 102 } });
        // A plain ItemEntity has no Item, yet its pickup with owned config 101 is expected to
        // empty the ground and add nothing.
        int plain = drops.Lay(new ItemEntity());
        drops.Pickup(1, newRelic, 0, 102);
        drops.Pickup(1, plain, 0, 101);
        Assert.Equal(new[] { 101, 102 }, relicMode.GetOwnRelicList().Select(info => info.RelicData.ID));
        Assert.Empty(drops.OnGround);

        // Another player takes a relic the local player owns.
        var log = CaptureLog();
        drops.Pickup(2, drops.Lay(new DropEntity { Item = new ItemData { mId = 101 } }), 0, 101);
        // The AddRelic line with owner=2 shows that another player's pickup of an owned relic
        // still reaches the bag.
        Assert.Contains("AddRelic(id=101, owner=2)", log.ToString());
    }

    [Fact]
    public void GroundDropOfAnOwnedRelicMakesNoEntity()
    {
        var drops = new DropComponent(LogInOwning(1));
        drops.DropItem(new ItemData { mId = 101 }, default, 0, 1);
        drops.DropItem(new ItemData { mId = 102 }, default, 0, 1);

        // Only 102 is expected on the ground: the drop of owned 101 makes no entity at all.
        Assert.Equal(102, ((DropEntity)Assert.Single(drops.OnGround).Value).Item.mId);
    }

    [Fact]
    public void DropTraceLogsSourceAndDropId()
    {
        var log = CaptureLog();
        // The source reaches only this three-argument overload, which forwards to the
        // four-argument one without it.
        new DropComponent(LogIn()).DropItem(205, 1, DropRuleSource.Chest);

        Assert.Contains("DropItem done(source=Chest, dropId=205).", log.ToString());
    }

    [Fact]
    public void BattleSetFormShowsEveryOwnedRelicInAWiderGrid()
    {
        var form = OpenBattleSet(LogInOwning(12));

        // 12 slots in 6 columns, that is half the setting, rounded up.
        AssertGrid(form.mTrans_Relic, 12, 6, 650);
        Assert.Equal(Enumerable.Range(0, 12), form.battleSetRelicItems.Select(item => item.Slot));
        Assert.Equal(Enumerable.Range(101, 12), form.battleSetRelicItems.Select(item => item.RelicId));
    }

    [Fact]
    public void RelicChangeFormShowsEveryOwnedRelicInAWiderGrid()
    {
        var form = OpenRelicChange(LogInOwning(12));

        AssertGrid(form.mTrans_Relic, 12, 6, 650);
        Assert.Equal(Enumerable.Range(0, 12), form.relicItems.Select(item => item.Slot));
        Assert.Equal(Enumerable.Range(101, 12), form.relicItems.Select(item => item.RelicId));
    }

    [Fact]
    public void RelicCompoundFormsNewSlotsShowRelicsAndAnswerClicks()
    {
        var relicMode = LogInOwning(12);
        var form = new RelicCompoundForm();
        form.relicInfos.AddRange(relicMode.GetOwnRelicList().Take(10));
        form.OnOpen(null);
        var last = form.relicItems[^1];
        // The action is invoked directly, so a null action on an added slot fails the test instead
        // of being skipped.
        last.clickAction(last);
        last.enterAction(last);

        AssertGrid(form.mTrans_Relic, 12, 6, 650);
        // relicInfos held 10 relics, yet slots 10 and 11 are expected to show 111 and 112.
        Assert.Equal(Enumerable.Range(101, 12), form.relicItems.Select(item => item.RelicId));
        Assert.Equal(11, last.slot);
        Assert.Same(last, form.Selected);
        Assert.Same(last, form.Hovered);
    }

    [Fact]
    public void FormListsStopAtTheOwnedCount()
    {
        var relicMode = LogInOwning(11);

        // The form has 12 slots but only 11 relics, so the last slot shows 0, and the change
        // form's relicInfos is expected to grow past the 10 it was given.
        Assert.Equal(Enumerable.Range(101, 11).Append(0), OpenBattleSet(relicMode).battleSetRelicItems.Select(item => item.RelicId));
        Assert.Equal(Enumerable.Range(101, 11), OpenRelicChange(relicMode).relicInfos.Select(info => info.RelicData.ID));
    }

    [Fact]
    public void GridTakesHalfTheSettingRoundedUpInColumnsAndClonesOnlyWhatIsMissing()
    {
        var relicMode = LogInOwning(12);
        // The setting is raised after the buys: 13 slots and 7 columns are expected, though only
        // 12 relics are owned.
        Plugin.MaxRelicCount.Value = 13;
        var form = OpenRelicChange(relicMode);
        // A second OnOpen on the same form is expected to keep 13 items, not add more.
        form.OnOpen(null);
        AssertGrid(form.mTrans_Relic, 13, 7, 760);
        Assert.Equal(13, form.relicItems.Count);

        // 7 is below the prefab's 10, so the stub grid is expected to stay as built, with nothing
        // removed.
        Plugin.MaxRelicCount.Value = 7;
        AssertGrid(OpenRelicChange(relicMode).mTrans_Relic, 10, 5, 540);
    }
}
