// Stand-in for the game (its relic bag, drops and relic forms) and the part of its framework that
// the plug-in names. Each hooked method does the least that makes its effect visible; hooked
// methods keep the game's parameter names, since Harmony binds patch parameters by name.
using System;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.UI;
using Wogame;
using Wogame.Combat;

namespace UnityGameFramework.Runtime
{
    public class EntityComponent
    {
        /// <summary>Every drop shown on the ground so far.</summary>
        public readonly Il2CppSystem.Collections.Generic.List<DropData> ShownDrops = new();
    }
}

namespace Wogame
{
    using UnityGameFramework.Runtime;

    public enum DestroyType { None }
    public enum DropRuleSource { Monster, Chest }

    public class RelicData
    {
        public int ID;
        public int KeyID;
        public uint OwnerClientIndex;
    }

    public class RelicInfo
    {
        public RelicData RelicData;
    }

    public class RelicOnlineData
    {
        public readonly int ID, KeyID;
        public readonly uint OwnerClientIndex;
        public RelicOnlineData(int id, int keyId, Il2CppStructArray<int> equips, uint ownerClientIndex) =>
            (ID, KeyID, OwnerClientIndex) = (id, keyId, ownerClientIndex);
    }

    public class ItemData
    {
        public int mId;
    }

    public class DropData
    {
        public int ConfigId;
    }

    public class RelicMode
    {
        private const int VanillaMax = 10;
        public int maxRelicCount;
        private readonly Il2CppSystem.Collections.Generic.List<RelicInfo> _own = new();
        private int _nextKey;

        public void SetMaxRelicCount() => maxRelicCount = VanillaMax;
        public void OnPostLogin() => maxRelicCount = VanillaMax;
        public int GetOwnRelicCount() => _own.Count;
        public Il2CppSystem.Collections.Generic.List<RelicInfo> GetOwnRelicList() => _own;

        /// <summary>Takes the relic while the bag holds fewer than maxRelicCount.</summary>
        public void AddRelic(int id, uint ownerClientIndex, bool notify, DestroyType destroyType, Il2CppStructArray<int> equips)
        {
            if (_own.Count < maxRelicCount)
                _own.Add(new RelicInfo { RelicData = new RelicData { ID = id, KeyID = ++_nextKey, OwnerClientIndex = ownerClientIndex } });
        }
    }

    public static class ShowEntityExtension
    {
        public static void ShowDrop(this EntityComponent entityComponent, DropData data) => entityComponent.ShownDrops.Add(data);
    }

    /// <summary>The relic grid as the forms' prefabs hold it: 5 columns of 100x100 cells 10 apart, 10 slots.</summary>
    internal static class RelicGrid
    {
        public static RectTransform Build(params Type[] slotComponents)
        {
            var root = new GameObject("Relic", typeof(RectTransform), typeof(GridLayoutGroup));
            var grid = root.GetComponent<GridLayoutGroup>();
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = 5;
            grid.cellSize = new Vector2(100, 100);
            grid.spacing = new Vector2(10, 10);
            var rect = (RectTransform)root.transform;
            rect.sizeDelta = new Vector2(540, 210);
            for (int i = 0; i < 10; i++)
                new GameObject("RelicItem", slotComponents.Prepend(typeof(RectTransform)).ToArray()).transform.SetParent(rect);
            return rect;
        }

        /// <summary>One item a slot child, numbered from 0.</summary>
        public static Il2CppSystem.Collections.Generic.List<BattleSetRelicItem> BattleSetItems(RectTransform rect)
        {
            var items = new Il2CppSystem.Collections.Generic.List<BattleSetRelicItem>();
            for (int i = 0; i < rect.childCount; i++)
            {
                var item = new BattleSetRelicItem(rect.GetChild(i));
                item.GetBindComponents(rect.GetChild(i).gameObject);
                item.Slot = i;
                items.Add(item);
            }
            return items;
        }
    }

    public class BattleSetRelicItem
    {
        public BattleSetRelicItem(Transform transform) => View = transform.gameObject;
        public GameObject View { get; private set; }
        public int Slot { get; set; }
        /// <summary>The relic the slot shows; 0 for none.</summary>
        public int RelicId { get; set; }
        public void GetBindComponents(GameObject go) => View = go;
    }

    public class RelicItem : MonoBehaviour
    {
        public int slot;
        public Action<RelicItem> clickAction, enterAction;
        /// <summary>The relic the slot shows; 0 for none.</summary>
        public int RelicId;
        public GameObject View;
        public void GetBindComponents(GameObject go) => View = go;
    }

    public class BattleSetFormData
    {
        public Il2CppSystem.Collections.Generic.List<RelicOnlineData> Relics = new();
    }

    public class BattleSetForm
    {
        public RectTransform mTrans_Relic;
        public Il2CppSystem.Collections.Generic.List<BattleSetRelicItem> battleSetRelicItems;
        private BattleSetFormData _formData;

        public BattleSetForm()
        {
            mTrans_Relic = RelicGrid.Build();
            battleSetRelicItems = RelicGrid.BattleSetItems(mTrans_Relic);
        }

        public void ShowFormContent(BattleSetFormData formData)
        {
            _formData = formData;
            InitRelic();
        }

        /// <summary>Binds formData.Relics[i] to item i.</summary>
        private void InitRelic()
        {
            for (int i = 0; i < battleSetRelicItems.Count; i++)
                battleSetRelicItems[i].RelicId = i < _formData.Relics.Count ? _formData.Relics[i].ID : 0;
        }
    }

    public class RelicChangeForm
    {
        public RectTransform mTrans_Relic;
        public Il2CppSystem.Collections.Generic.List<BattleSetRelicItem> relicItems;
        public Il2CppSystem.Collections.Generic.List<RelicInfo> relicInfos = new();

        public RelicChangeForm()
        {
            mTrans_Relic = RelicGrid.Build();
            relicItems = RelicGrid.BattleSetItems(mTrans_Relic);
        }

        /// <summary>Binds relicInfos[i] to item i.</summary>
        public void OnOpen(object userData)
        {
            for (int i = 0; i < relicItems.Count; i++)
                relicItems[i].RelicId = i < relicInfos.Count ? relicInfos[i].RelicData.ID : 0;
        }
    }

    public class RelicCompoundForm
    {
        public RectTransform mTrans_Relic;
        public Il2CppSystem.Collections.Generic.List<RelicItem> relicItems = new();
        public Il2CppSystem.Collections.Generic.List<RelicInfo> relicInfos = new();
        /// <summary>The item last clicked and the one last entered.</summary>
        public RelicItem Selected, Hovered;

        public RelicCompoundForm()
        {
            mTrans_Relic = RelicGrid.Build(typeof(RelicItem));
            for (int i = 0; i < mTrans_Relic.childCount; i++)
            {
                var item = mTrans_Relic.GetChild(i).GetComponent<RelicItem>();
                item.GetBindComponents(item.gameObject);
                item.slot = i;
                item.clickAction = clicked => Selected = clicked;
                item.enterAction = entered => Hovered = entered;
                relicItems.Add(item);
            }
        }

        /// <summary>Binds relicInfos[i] to item i.</summary>
        public void OnOpen(object userData)
        {
            for (int i = 0; i < relicItems.Count; i++)
                relicItems[i].RelicId = i < relicInfos.Count ? relicInfos[i].RelicData.ID : 0;
        }
    }
}

namespace Wogame.Combat
{
    /// <summary>An entity lying on the ground.</summary>
    public class ItemEntity
    {
        internal DropComponent Ground;
        internal int InstanceId;
        public void Dispose() => Ground.OnGround.Remove(InstanceId);
    }

    public class DropEntity : ItemEntity
    {
        public ItemData Item;
        public void OnDead() => Dispose();
    }

    public class DropComponent
    {
        private readonly RelicMode _relicMode;
        private int _nextInstanceId;
        /// <summary>The entities on the ground by instance id.</summary>
        public readonly System.Collections.Generic.Dictionary<int, ItemEntity> OnGround = new();

        public DropComponent(RelicMode relicMode) => _relicMode = relicMode;

        public ItemEntity GetItemEntity(int instanceId) => OnGround.TryGetValue(instanceId, out var e) ? e : null;

        /// <summary>Puts a DropEntity for the item on the ground.</summary>
        public void DropItem(ItemData itemData, Vector2 pos, int index, uint ownerClientIndex) =>
            Lay(new DropEntity { Item = itemData });

        /// <summary>Drops the item of that id.</summary>
        public void DropItem(int dropId, uint clientIndex, DropRuleSource dropRuleSource) =>
            DropItem(new ItemData { mId = dropId }, default, 0, clientIndex);

        /// <summary>Lays an entity on the ground under a new instance id.</summary>
        public int Lay(ItemEntity entity)
        {
            entity.Ground = this;
            entity.InstanceId = ++_nextInstanceId;
            OnGround.Add(entity.InstanceId, entity);
            return entity.InstanceId;
        }

        /// <summary>Takes the entity off the ground and its relic into the bag.</summary>
        public void Pickup(int playerId, int instanceId, int slot, int configId)
        {
            GetItemEntity(instanceId)?.Dispose();
            _relicMode.AddRelic(configId, (uint)playerId, true, DestroyType.None, null);
        }
    }
}
