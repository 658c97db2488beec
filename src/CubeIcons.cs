/*
 * Loads command-cube icon textures from the plugin folder and maps a pickup to an icon kind. The
 * kind travels inside an effect's EffectData: Mark writes a marker and the kind's number into
 * start and sets genericBool, and Read accepts only data carrying both. The receiving side then
 * calls GetSprite, which builds and caches one sprite per kind sized like the sprite it replaces,
 * and ColorOf, which picks a tint from the game's colour catalog.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using RoR2;
using RoR2.Orbs;
using RoR2.Artifacts;

namespace AutoLootDistribution
{
    // ------------------------------------------------------------------ icons

    internal static class CubeIcons
    {
        /// <summary>
        /// Indexed by the CubeIcon value as an int; slot 0 is null and Load starts at 1, so it
        /// never gets a texture.
        /// </summary>
        static readonly string[] FileNames =
        {
            null, "white", "green", "red", "yellow", "lunar", "equipment", "hallowed", "hex", "page",
            "void_white", "void_green", "void_red", "void_yellow"
        };

        static readonly Texture2D[] textures = new Texture2D[FileNames.Length];
        static readonly Sprite[] sprites = new Sprite[FileNames.Length];

        // Marker in start.x, with genericBool set, tells a marked cube from the game's own.
        public const float Marker = 7331001f;

        public static void Load(string pluginFolder)
        {
            Dictionary<string, string> found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Subfolders are searched too; when a file name appears more than once, matched
            // without regard to case, the first path found is kept.
            foreach (string path in Directory.GetFiles(pluginFolder, "cube_*.png", SearchOption.AllDirectories))
                if (!found.ContainsKey(Path.GetFileName(path))) found[Path.GetFileName(path)] = path;

            int loaded = 0;
            for (int i = 1; i < FileNames.Length; i++)
            {
                if (!found.TryGetValue("cube_" + FileNames[i] + ".png", out string path)) continue;
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear
                };
                // An undecodable file is skipped and counts as missing in the warning.
                if (!texture.LoadImage(File.ReadAllBytes(path))) continue;
                textures[i] = texture;
                loaded++;
            }
            // For example "10 of 13 loaded" when three files are absent or unreadable; those kinds
            // return no sprite from GetSprite.
            if (loaded < FileNames.Length - 1)
                Brateria.Shared.Log.Warn($"Command cube icons: {loaded} of {FileNames.Length - 1} loaded from {pluginFolder}; missing ones keep the vanilla icon.");
        }

        public static CubeIcon For(PickupDef def)
        {
            // Equipment first; lunar equipment gets the lunar icon
            if (def.equipmentIndex != EquipmentIndex.None)
            {
                EquipmentDef equipment = EquipmentCatalog.GetEquipmentDef(def.equipmentIndex);
                return equipment && equipment.isLunar ? CubeIcon.Lunar : CubeIcon.Equipment;
            }

            switch (def.itemTier)
            {
                case ItemTier.Tier1: return CubeIcon.White;
                case ItemTier.Tier2: return CubeIcon.Green;
                case ItemTier.Tier3: return CubeIcon.Red;
                case ItemTier.Boss: return CubeIcon.Yellow;
                case ItemTier.Lunar: return CubeIcon.Lunar;
                case ItemTier.AssignedAtRuntime: return CubeIcon.Equipment;
                case ItemTier.Hallowed: return CubeIcon.Hallowed;
                case ItemTier.Hex: return CubeIcon.Hex;
                case ItemTier.Page: return CubeIcon.Page;
                case ItemTier.VoidTier1: return CubeIcon.VoidWhite;
                case ItemTier.VoidTier2: return CubeIcon.VoidGreen;
                case ItemTier.VoidTier3: return CubeIcon.VoidRed;
                case ItemTier.VoidBoss: return CubeIcon.VoidYellow;
                // Tiers not listed, including NoTier, give None, and no cube icon is shown.
                default: return CubeIcon.None;
            }
        }

        public static void Mark(EffectData data, CubeIcon icon)
        {
            data.genericBool = true;
            // The kind is stored as a float in y beside the marker in x.
            data.start = new Vector3(Marker, (int)icon, 0f);
        }

        public static CubeIcon Read(EffectData data)
        {
            // Both genericBool and an exact marker match are required, so effect data without
            // these values reads as None.
            if (data == null || !data.genericBool || data.start.x != Marker) return CubeIcon.None;
            int value = Mathf.RoundToInt(data.start.y);
            // Rounding absorbs float error, and the range check turns anything outside the table
            // into None, e.g. a stored 20 reads as None.
            return value > (int)CubeIcon.None && value < FileNames.Length ? (CubeIcon)value : CubeIcon.None;
        }

        public static Sprite GetSprite(CubeIcon icon, Sprite like)
        {
            int i = (int)icon;
            Texture2D texture = textures[i];
            if (!texture) return null;

            if (!sprites[i])
            {
                // Same world size as the icon it replaces
                float worldWidth = like ? like.bounds.size.x : 1f;
                sprites[i] = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f), texture.width / worldWidth);
            }
            return sprites[i];
        }

        // Tint so the cube's light and trail match its icon
        public static Color ColorOf(CubeIcon icon)
        {
            switch (icon)
            {
                case CubeIcon.White: return ColorCatalog.GetColor(ColorCatalog.ColorIndex.Tier1Item);
                case CubeIcon.Green: return ColorCatalog.GetColor(ColorCatalog.ColorIndex.Tier2Item);
                case CubeIcon.Red: return ColorCatalog.GetColor(ColorCatalog.ColorIndex.Tier3Item);
                case CubeIcon.Yellow: return ColorCatalog.GetColor(ColorCatalog.ColorIndex.BossItem);
                case CubeIcon.Lunar: return ColorCatalog.GetColor(ColorCatalog.ColorIndex.LunarItem);
                case CubeIcon.Equipment: return ColorCatalog.GetColor(ColorCatalog.ColorIndex.Equipment);
                case CubeIcon.Hallowed: return ColorCatalog.GetColor(ColorCatalog.ColorIndex.Halloween);
                case CubeIcon.Hex: return ColorCatalog.GetColor(ColorCatalog.ColorIndex.HexParakeetTeal);
                case CubeIcon.Page: return ColorCatalog.GetColor(ColorCatalog.ColorIndex.PaletteRed);
                // Every kind not listed above, including the void kinds, falls through to the void
                // item colour.
                default: return ColorCatalog.GetColor(ColorCatalog.ColorIndex.VoidItem);
            }
        }

        /// <summary>
        /// True only during a run with the Command artifact enabled.
        /// </summary>
        public static bool CommandEnabled => RunArtifactManager.instance
            && CommandArtifactManager.IsCommandArtifactEnabled;
    }
}
