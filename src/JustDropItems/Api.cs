/*
 * Public entry point that forwards item-grant notifications, with recycled and duplicated flags,
 * to Recycling.
 */
using RoR2;

namespace JustDropItems
{
    public static class Api
    {
        public static void ItemGranted(CharacterMaster master, ItemIndex item, bool recycled, bool duplicated)
        {
            Recycling.OnGranted(master, item, recycled, duplicated);
        }
    }
}
