using PassTheFearInventoryIncrease;
using Wogame;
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

    private static void Buy(RelicMode relicMode, int id) => relicMode.AddRelic(id, 1, true, DestroyType.None, null);

    [Fact]
    public void RelicCapTakesTheSettingsCountOfRelics()
    {
        var relicMode = LogIn();
        for (int id = 101; id <= 113; id++) Buy(relicMode, id);

        Assert.Equal(12, relicMode.maxRelicCount);
        Assert.Equal(12, relicMode.GetOwnRelicCount());
    }
}
