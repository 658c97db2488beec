// Stand-in for the Just Drop Items plugin's API: it logs each printed or recycled item it is told
// of.
using System;
using RoR2;

namespace JustDropItems
{
    public static class Api
    {
        public static void ItemGranted(CharacterMaster master, ItemIndex item, bool recycled, bool duplicated) =>
            Console.WriteLine($"[Info   :JustDropItems] {master.name} was granted {ItemCatalog.GetItemDef(item).name} (recycled {recycled}, duplicated {duplicated})");
    }
}
