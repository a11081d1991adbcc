using System;
using System.IO;
using PassTheFearInventoryIncrease;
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

    public JobTests() => Plugin.MaxRelicCount.Value = 12;

    private static RelicMode LogIn()
    {
        var relicMode = new RelicMode();
        relicMode.OnPostLogin();
        relicMode.SetMaxRelicCount();
        return relicMode;
    }

    /// <summary>Sends the console, where the loader's log writes, to a string.</summary>
    private static StringWriter CaptureLog()
    {
        var log = new StringWriter();
        Console.SetOut(log);
        return log;
    }

    private static void Buy(RelicMode relicMode, int id) => relicMode.AddRelic(id, 1, true, DestroyType.None, null);

    [Fact]
    public void RelicCapTakesTheSettingsCountOfRelics()
    {
        var relicMode = LogIn();
        for (int id = 101; id <= 113; id++) Buy(relicMode, id);

        Assert.Equal(12, relicMode.maxRelicCount);
        Assert.Equal(12, relicMode.GetOwnRelicCount());
    }

    [Fact]
    public void DropTraceLogsSourceAndDropId()
    {
        var log = CaptureLog();
        new DropComponent(LogIn()).DropItem(205, 1, DropRuleSource.Chest);

        Assert.Contains("DropItem done(source=Chest, dropId=205).", log.ToString());
    }
}
