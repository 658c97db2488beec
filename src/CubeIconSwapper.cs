/*
 * Replaces the icon of a pickup-taken orb effect with a command-cube sprite chosen from data
 * written into the effect. It tints the trail, particles and sparkles to match, then holds that
 * sprite in place while the effect lives. Attach adds one swapper per effect object and records
 * the trail's original colours at that time, so each tint multiplies the untinted colours.
 */
using UnityEngine;
using RoR2;
using RoR2.Orbs;

namespace AutoLootDistribution
{
    // ------------------------------------------------------------------ cube

    internal sealed class CubeIconSwapper : MonoBehaviour
    {
        PickupTakenOrbEffect effect;
        EffectComponent effectComponent;
        /// <summary>
        /// Trail colours as first seen when the swapper was added, used as the base for tinting.
        /// </summary>
        Color trailStart, trailEnd;

        public static void Attach(PickupTakenOrbEffect effect)
        {
            if (!effect.TryGetComponent(out CubeIconSwapper swapper))
            {
                swapper = effect.gameObject.AddComponent<CubeIconSwapper>();
                swapper.effect = effect;
                swapper.effectComponent = effect.GetComponent<EffectComponent>();
                if (effect.trailToColor)
                {
                    swapper.trailStart = effect.trailToColor.startColor;
                    swapper.trailEnd = effect.trailToColor.endColor;
                }
            }

            // Settings are checked on each Attach, so the swapper is created but no coroutine
            // starts while icons or the command artifact are off.
            if (!Settings.CommandIcons || !CubeIcons.CommandEnabled) return;
            swapper.StartCoroutine(swapper.Run());
        }

        System.Collections.IEnumerator Run()
        {
            // Let the game set the cube up before swapping.
            yield return null;
            // Two frames pass before the effect data and sprite are read.
            yield return null;

            CubeIcon icon = CubeIcons.Read(effectComponent ? effectComponent.effectData : null);
            if (icon == CubeIcon.None || !Settings.CommandIcons || !CubeIcons.CommandEnabled) yield break;
            SpriteRenderer renderer = effect.iconSpriteRenderer;
            if (!renderer) yield break;

            // Waits up to 30 frames for the game's sprite, whose width sizes the replacement; if
            // none arrives, GetSprite falls back to one world unit.
            for (int i = 0; i < 30 && !renderer.sprite; i++) yield return null;
            Sprite sprite = CubeIcons.GetSprite(icon, renderer.sprite);
            if (!sprite) yield break;

            renderer.sprite = sprite;
            if (Brateria.Shared.Log.Verbose)
                Brateria.Shared.Log.Info($"Command cube icon shown: {icon}");

            // Tint the trail and sparkles to match the icon
            Color tint = CubeIcons.ColorOf(icon);
            if (effect.trailToColor)
            {
                // Multiplying the stored originals rather than the current colours keeps a second
                // run from darkening the trail further.
                effect.trailToColor.startColor = trailStart * tint;
                effect.trailToColor.endColor = trailEnd * tint;
            }
            foreach (ParticleSystem particle in effect.particlesToColor)
                if (particle)
                {
                    ParticleSystem.MainModule main = particle.main;
                    main.startColor = tint;
                }
            foreach (SpriteRenderer sparkle in effect.spritesToColor)
                if (sparkle) sparkle.color = tint;

            // Keep the icon in case the game resets it.
            while (true)
            {
                if (renderer.sprite != sprite) renderer.sprite = sprite;
                yield return null;
            }
        }
    }
}
