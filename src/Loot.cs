/*
 * Mutable record for one piece of loot being handed out: its source, item, recipient and chest,
 * flags for how it was produced, and whether it has been counted.
 */
using UnityEngine;
using RoR2;

namespace AutoLootDistribution
{
    internal sealed class Loot
    {
        public Vector3 origin;
        public ItemIndex itemIndex;
        public UniquePickup pickup;
        public CharacterMaster recipient;
        public int tierSlot;
        public bool commandCube;
        public bool recycled;
        public bool duplicated;
        public ChestBehavior chest;
        public Vector3? lastRecipientPosition;

        // The carried cube pickup
        public GenericPickupController.CreatePickupInfo cubeInfo;
        public bool counted;
    }
}
