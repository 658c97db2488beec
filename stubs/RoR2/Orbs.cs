// Stand-in for Risk of Rain 2 (the RoR2 assembly): orbs that fly over frames and arrive, effects
// spawned from prefabs, and the pickup orb effect that shows its pickup's icon.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class EffectData
    {
        public Vector3 origin, start;
        public float genericFloat;
        public uint genericUInt;
        public bool genericBool;
        public GameObject networkedObject;
        public HurtBox hurtBox;

        public void SetNetworkedObjectReference(GameObject networkedObject) => this.networkedObject = networkedObject;
        public void SetHurtBoxReference(HurtBox hurtBox) => this.hurtBox = hurtBox;
    }

    public class EffectComponent : MonoBehaviour
    {
        public EffectData effectData;
    }

    public static class EffectManager
    {
        /// <summary>
        /// The game sends the effect to clients when transmit is true. This stub ignores transmit
        /// and only spawns the effect locally.
        /// </summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            var effect = Object.Instantiate(effectPrefab);
            effect.transform.position = effectData.origin;
            effect.GetComponent<EffectComponent>().effectData = effectData;
            effect.SetActive(true);
        }
    }
}

namespace RoR2.Orbs
{
    public abstract class Orb
    {
        public Vector3 origin;
        public HurtBox target;
        public float duration;
        internal float age;

        public virtual void Begin() { }
        public virtual void OnArrival() { }
    }

    public class ItemTransferOrb : Orb
    {
        public ItemIndex itemIndex;
        public int stack;
        public NetworkIdentity orbEffectTargetObjectOverride;
        public float travelDuration = 1f;

        public override void Begin() => duration = travelDuration;
    }

    public class PickupTransferOrb : Orb
    {
        internal static GameObject orbEffectPrefab;
    }

    public class OrbManager : MonoBehaviour
    {
        public static OrbManager instance;
        readonly List<Orb> orbs = new List<Orb>();

        void OnEnable() => instance = this;
        void OnDisable() => instance = null;

        public void AddOrb(Orb orb)
        {
            orb.Begin();
            orbs.Add(orb);
        }

        void FixedUpdate()
        {
            foreach (var orb in orbs.ToArray())
                if ((orb.age += Time.fixedDeltaTime) >= orb.duration)
                {
                    orbs.Remove(orb);
                    orb.OnArrival();
                }
        }
    }

    public class PickupTakenOrbEffect : MonoBehaviour
    {
        public SpriteRenderer iconSpriteRenderer;
        public TrailRenderer trailToColor;
        public ParticleSystem[] particlesToColor = new ParticleSystem[0];
        public SpriteRenderer[] spritesToColor = new SpriteRenderer[0];
        float age;

        public void OnEnable()
        {
            var data = GetComponent<EffectComponent>().effectData;
            var def = PickupCatalog.GetPickupDef(new PickupIndex((int)data.genericUInt - 1));
            iconSpriteRenderer.sprite = def?.iconSprite;
        }

        // Gone once it has flown its duration.
        void Update()
        {
            if ((age += Time.fixedDeltaTime) >= GetComponent<EffectComponent>().effectData.genericFloat) Destroy(gameObject);
        }

        internal static GameObject MakePrefab()
        {
            var prefab = new GameObject("PickupTakenOrbEffect");
            prefab.SetActive(false);
            DontDestroyOnLoad(prefab);
            prefab.AddComponent<EffectComponent>();
            var effect = prefab.AddComponent<PickupTakenOrbEffect>();
            effect.iconSpriteRenderer = prefab.AddComponent<SpriteRenderer>();
            effect.trailToColor = prefab.AddComponent<TrailRenderer>();
            effect.particlesToColor = new[] { prefab.AddComponent<ParticleSystem>() };
            effect.spritesToColor = new[] { prefab.AddComponent<SpriteRenderer>() };
            return prefab;
        }
    }
}
