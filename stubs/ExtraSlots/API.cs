// Stand-in for the optional ExtraSlots add-on's public API (ExtraSlots.API in assembly ExtraSlots), written for
// HeimToolz's start and tests; not the add-on's code. The add-on gives the local player rows of extra slots below the
// vanilla 8x4 backpack (a test or host adds them by raising the inventory's height); the first cells of the first
// extra row are its food slots.
using System.Collections.Generic;

namespace ExtraSlots
{
    public static class API
    {
        public const int VanillaRows = 4;
        public const int FoodSlotCount = 3;

        /// <summary>The local player's items that sit in the food slots.</summary>
        public static List<ItemDrop.ItemData> GetFoodSlotsItems()
        {
            var items = new List<ItemDrop.ItemData>();
            Player player = Player.m_localPlayer;
            if (player == null) return items;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (item.m_gridPos.y == VanillaRows && item.m_gridPos.x < FoodSlotCount) items.Add(item);
            return items;
        }

        /// <summary>True for an item in any extra slot.</summary>
        public static bool IsItemInSlot(ItemDrop.ItemData item)
        {
            return item != null && item.m_gridPos.y >= VanillaRows;
        }
    }
}
