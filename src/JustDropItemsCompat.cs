using System;
using System.Reflection;
using Brateria.Shared;
using RoR2;

namespace AutoLootDistribution
{
    /// <summary>
    /// Optional integration with Just Drop Items.
    ///
    /// It only tells JDI, through JustDropItems.Api.ItemGranted, that something was
    /// printed or recycled. With JDI absent the call simply never happens: it is a
    /// listener, not a dependency, and the mod still works alone.
    /// </summary>
    internal static class JustDropItemsCompat
    {
        private static System.Action<CharacterMaster, ItemIndex, bool, bool> itemGranted;
        /// <summary>
        /// Set on the first lookup whatever its outcome, so a missing or unusable API is searched
        /// for only once.
        /// </summary>
        private static bool searched;

        /// <summary>Reports a printed or recycled item.</summary>
        public static void Notify(CharacterMaster master, ItemIndex item, bool recycled,
            bool duplicated)
        {
            // Only printed or recycled grants are reported. A destroyed or null master (Unity's
            // bool test) or ItemIndex.None ends the call.
            if (!(recycled || duplicated) || !master || item == ItemIndex.None)
                return;

            System.Action<CharacterMaster, ItemIndex, bool, bool> action = Find();
            if (action == null)
                return;

            // A fault inside JDI is logged and swallowed, so the grant that called Notify still
            // completes.
            try
            {
                action(master, item, recycled, duplicated);
            }
            catch (Exception e)
            {
                Log.Warn("JustDropItems.Api.ItemGranted: " + e.Message);
            }
        }

        private static System.Action<CharacterMaster, ItemIndex, bool, bool> Find()
        {
            if (searched)
                return itemGranted;
            searched = true;

            // JDI may not be loaded. Resolve it at the first use rather than at plugin
            // load, and without referencing its assembly.
            Type apiType = Type.GetType("JustDropItems.Api, JustDropItems");
            // Type.GetType needs the exact assembly name. Failing that, every loaded assembly is
            // scanned.
            if (apiType == null)
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    apiType = assembly.GetType("JustDropItems.Api", false);
                    if (apiType != null)
                        break;
                }

            // Only a public static overload taking exactly these four parameters and returning
            // void can be bound to the Action.
            MethodInfo mi = apiType?.GetMethod("ItemGranted",
                BindingFlags.Public | BindingFlags.Static, null,
                new[] { typeof(CharacterMaster), typeof(ItemIndex), typeof(bool), typeof(bool) }, null);
            if (mi == null || mi.ReturnType != typeof(void))
                return null;
            try
            {
                itemGranted = (System.Action<CharacterMaster, ItemIndex, bool, bool>)Delegate.CreateDelegate(
                    typeof(System.Action<CharacterMaster, ItemIndex, bool, bool>), mi);
            }
            catch (Exception e)
            {
                Log.Warn("JustDropItems.Api.ItemGranted found but not usable: " + e.Message);
                return null;
            }
            Log.Info("Just Drop Items found: printed and recycled items are reported to it.");
            return itemGranted;
        }
    }
}
