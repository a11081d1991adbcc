// The host's part: the loader loads the plug-in, then the game plays on the relic ids given.
using PassTheFearInventoryIncrease;
using UnityEngine;
using UnityEngine.UI;
using UnityGameFramework.Runtime;
using Wogame;
using Wogame.Combat;

if (args.Length == 0) { Console.WriteLine("usage: dotnet run --project example -- 101 102 103 ..."); return; }
int[] ids = args.Select(int.Parse).ToArray();

// The loader: construct the plug-in and load it before any game call.
new Plugin().Load();

// 1. Log in.
var relicMode = new RelicMode();
relicMode.OnPostLogin();
relicMode.SetMaxRelicCount();
Console.WriteLine($"Logged in: relic cap {relicMode.maxRelicCount}.");

// 2. Buy every id but the last; the game follows each buy with the relic's overflow drop.
var entities = new EntityComponent();
foreach (int id in ids[..^1])
{
    relicMode.AddRelic(id, 1, true, DestroyType.None, null);
    entities.ShowDrop(new DropData { ConfigId = id });
}
Console.WriteLine($"Bought {ids.Length - 1}: bag {relicMode.GetOwnRelicCount()}, drops shown {entities.ShownDrops.Count}.");

// 3. A monster drops the last id twice and the first once; the player picks up all on the ground.
var drops = new DropComponent(relicMode);
foreach (int id in new[] { ids[^1], ids[^1], ids[0] }) drops.DropItem(id, 1, DropRuleSource.Monster);
var ground = drops.OnGround.ToArray();
foreach (var (instanceId, entity) in ground) drops.Pickup(1, instanceId, 0, ((DropEntity)entity).Item.mId);
Console.WriteLine($"Monster drop: {ground.Length} on the ground, {drops.OnGround.Count} left after pickup, bag {relicMode.GetOwnRelicCount()}.");

// 4. The relic forms, filled as the game fills them with the first 10 owned relics.
var firstTen = relicMode.GetOwnRelicList().Take(10).ToList();
var battleSet = new BattleSetForm();
var formData = new BattleSetFormData();
foreach (var info in firstTen)
    formData.Relics.Add(new RelicOnlineData(info.RelicData.ID, info.RelicData.KeyID, null, info.RelicData.OwnerClientIndex));
battleSet.ShowFormContent(formData);
Show("Battle set form", battleSet.mTrans_Relic, battleSet.battleSetRelicItems.Select(item => item.RelicId));

var change = new RelicChangeForm();
change.relicInfos.AddRange(firstTen);
change.OnOpen(null);
Show("Relic change form", change.mTrans_Relic, change.relicItems.Select(item => item.RelicId));

var compound = new RelicCompoundForm();
compound.relicInfos.AddRange(firstTen);
compound.OnOpen(null);
Show("Relic compound form", compound.mTrans_Relic, compound.relicItems.Select(item => item.RelicId));

var last = compound.relicItems[^1];
last.clickAction?.Invoke(last);
Console.WriteLine(compound.Selected == null
    ? $"Clicked slot {last.slot}: nothing happened."
    : $"Clicked slot {last.slot}: the form selected slot {compound.Selected.slot} (relic {compound.Selected.RelicId}).");

static void Show(string form, RectTransform relics, IEnumerable<int> shown)
{
    var grid = relics.GetComponent<GridLayoutGroup>();
    Console.WriteLine($"{form}: {shown.Count()} slots, {grid.constraintCount} columns, width {relics.sizeDelta.x}, {shown.Count(id => id != 0)} showing a relic.");
}
