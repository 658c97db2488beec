// Stand-in for Risk of Rain 2 (the RoR2 assembly): entity states and their machine, with the states
// whose drops the plugin hooks. Each drops at the machine or body that runs it.
using RoR2;
using UnityEngine;

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public EntityStates.EntityState state;

        /// <summary>
        /// Here the new state is entered at once and the old one gets no exit call, unlike Risk of
        /// Rain 2, where SetNextState only queues the state and the machine switches to it on a
        /// later update.
        /// </summary>
        public void SetNextState(EntityStates.EntityState next)
        {
            state = next;
            next.outer = this;
            next.OnEnter();
        }

        void FixedUpdate() => state?.FixedUpdate();

        // Stand-in only: the state machine of a game object, added on first use.
        public static EntityStateMachine On(GameObject go) =>
            go.TryGetComponent(out EntityStateMachine machine) ? machine : go.AddComponent<EntityStateMachine>();
    }
}

namespace EntityStates
{
    public class EntityState
    {
        public EntityStateMachine outer;
        public virtual void OnEnter() { }
        public virtual void FixedUpdate() { }

        // Stand-in only: drops a pickup where this state's object stands.
        protected void DropHere(UniquePickup pickup) => PickupDropletController.Drop(pickup, outer.transform.position);
    }
}

namespace EntityStates.Scrapper
{
    public class ScrappingToIdle : EntityState
    {
        public override void OnEnter() => DropHere(outer.GetComponent<ScrapperController>().pickup);
    }
}

namespace EntityStates.DroneScrapper
{
    public class DroneScrappingToIdle : EntityState
    {
        public override void OnEnter() => DropPickup();
        public void DropPickup() => DropHere(outer.GetComponent<DroneScrapperController>().pickup);
    }
}

namespace EntityStates.SolusVendorShrine
{
    public class DropItem : EntityState
    {
        public override void OnEnter() => DropHere(outer.GetComponent<SolusVendorShrineController>().pickup);
    }
}

namespace EntityStates.MealPrep
{
    public class CookingToIdle : EntityState
    {
        public override void OnEnter() => DropItem();

        public void DropItem()
        {
            var chef = outer.GetComponent<MealPrepController>();
            for (var i = 0; i < chef.cookedCount; i++) DropHere(new UniquePickup { pickupIndex = chef.cooked });
        }
    }
}

namespace EntityStates.Missions.RepurposedCrater
{
    public class PowerOrbEventIdle : EntityState
    {
        public void SpawnKey(DamageReport damageReport) => PowerOrbKeySpawner.DropKey(damageReport, "PowerPyramid");
    }

    public class PowerOrbEventSpawnOrb : EntityState
    {
        public void SpawnKey(DamageReport damageReport) => PowerOrbKeySpawner.DropKey(damageReport, "PowerOrbSphere");
    }
}

namespace EntityStates.Mimic
{
    public class Death : EntityState
    {
        public UniquePickup reward;
        public override void OnEnter() => SpawnDropletServer();
        public void SpawnDropletServer() => DropHere(reward);
    }
}

namespace EntityStates.Drifter
{
    // The Drifter salvages a temporary item.
    public class Salvage : EntityState
    {
        public UniquePickup salvaged;
        public override void OnEnter() => DropTempItemServer();
        public void DropTempItemServer() => DropHere(PickupDropletController.Temp(salvaged.pickupIndex));
    }
}

namespace EntityStates.Drifter.Hoard
{
    // A hoard breaking open drops random items, once.
    public class Destroy : EntityState
    {
        public int count = 3;
        bool dropped;

        public override void FixedUpdate()
        {
            if (dropped) return;
            dropped = true;
            var table = PickupDropTable.Of("Syringe", "Hoof", "Feather", "Behemoth");
            var rng = new Xoroshiro128Plus((ulong)Random.Range(0, int.MaxValue));
            for (var i = 0; i < count; i++) DropHere(table.GeneratePickup(rng));
        }
    }
}

namespace EntityStates.Drone.DroneJunk
{
    // The Junk Drone's Surprise!: a temporary item.
    public class Surprise : EntityState
    {
        public UniquePickup surprise;
        public override void OnEnter() => DropTempItemServer(Vector3.up * 10f);
        public void DropTempItemServer(Vector3 velocity) => DropHere(PickupDropletController.Temp(surprise.pickupIndex));
    }
}
