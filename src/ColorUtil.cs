/*
 * Static lookup tables and small helpers that map card colours, card types and phase names to
 * Unity colours, display strings and asset names. Most per-colour tables are dictionaries keyed by
 * CardColor, each with entries for the same six colours, so reading one with the indexer for any
 * other value throws KeyNotFoundException. The two switch helpers give Glaube and Gold a dark tone
 * and every other colour white; those two have the palest pip fills. The UI and Keep colours are
 * expression-bodied properties, so each read builds a new Color value.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MelraVex
{
    public static class ColorUtil
    {
        /// <summary>
        /// Base colour per card colour, given as RGB, so the Color constructor leaves alpha at 1.
        /// GoldAccent further down repeats the values of the Gold entry here.
        /// </summary>
        public static readonly Dictionary<CardColor, Color> CardColors = new Dictionary<CardColor, Color>
        {
            { CardColor.Waffen, new Color(0.75f, 0.22f, 0.17f) },
            { CardColor.Macht, new Color(0.56f, 0.27f, 0.68f) },
            { CardColor.Laender, new Color(0.15f, 0.68f, 0.38f) },
            { CardColor.Glaube, new Color(0.74f, 0.76f, 0.78f) },
            { CardColor.Wissen, new Color(0.16f, 0.50f, 0.73f) },
            { CardColor.Gold, new Color(0.95f, 0.77f, 0.06f) },
        };

        public static readonly Dictionary<CardColor, string> ColorNames = new Dictionary<CardColor, string>
        {
            { CardColor.Waffen, "Waffen" },
            { CardColor.Macht, "Macht" },
            { CardColor.Laender, "Laender" },
            { CardColor.Glaube, "Glaube" },
            { CardColor.Wissen, "Wissen" },
            { CardColor.Gold, "Gold" },
        };

        /// <summary>
        /// Name stems for symbol assets. They match ColorNames except for Laender, which maps to
        /// "Land", so the two tables cannot be swapped for one another.
        /// </summary>
        public static readonly Dictionary<CardColor, string> SymbolFiles = new Dictionary<CardColor, string>
        {
            { CardColor.Waffen, "Waffen" },
            { CardColor.Macht, "Macht" },
            { CardColor.Laender, "Land" },
            { CardColor.Glaube, "Glaube" },
            { CardColor.Wissen, "Wissen" },
            { CardColor.Gold, "Gold" },
        };

        /// <summary>
        /// A fill and outline pair for each colour's pip, read through the tuple fields bg and
        /// stroke. GenericPipColors below has the same shape but is a single pair that is not keyed
        /// by colour.
        /// </summary>
        public static readonly Dictionary<CardColor, (Color bg, Color stroke)> PipColors = new Dictionary<CardColor, (Color, Color)>
        {
            { CardColor.Waffen, (new Color(0.91f, 0.31f, 0.31f), new Color(0.63f, 0.06f, 0.06f)) },
            { CardColor.Macht, (new Color(0.50f, 0.38f, 0.66f), new Color(0.19f, 0.09f, 0.28f)) },
            { CardColor.Laender, (new Color(0.31f, 0.72f, 0.35f), new Color(0.06f, 0.47f, 0.09f)) },
            { CardColor.Glaube, (new Color(1.0f, 0.98f, 0.91f), new Color(0.85f, 0.81f, 0.69f)) },
            { CardColor.Wissen, (new Color(0.31f, 0.56f, 0.91f), new Color(0.06f, 0.25f, 0.63f)) },
            { CardColor.Gold, (new Color(1.0f, 0.84f, 0.25f), new Color(0.78f, 0.59f, 0.04f)) },
        };

        /// <summary>
        /// Icon names per colour. Like SymbolFiles, Laender uses "land" here, and Gold maps to
        /// "pip_geld" rather than to its enum name.
        /// </summary>
        public static readonly Dictionary<CardColor, string> PipIconFiles = new Dictionary<CardColor, string>
        {
            { CardColor.Waffen, "pip_waffen" },
            { CardColor.Macht, "pip_macht" },
            { CardColor.Laender, "pip_land" },
            { CardColor.Glaube, "pip_glaube" },
            { CardColor.Wissen, "pip_wissen" },
            { CardColor.Gold, "pip_geld" },
        };

        public static Color GetPipIconColor(CardColor color)
        {
            // Glaube and Gold share one near-black brown, since their pip fills above are the
            // lightest. Every other colour, including any value not listed, falls through the
            // discard arm to white.
            return color switch
            {
                CardColor.Glaube => new Color(0.10f, 0.07f, 0.03f),
                CardColor.Gold => new Color(0.10f, 0.07f, 0.03f),
                _ => Color.white,
            };
        }

        public static readonly (Color bg, Color stroke) GenericPipColors = (new Color(0.83f, 0.81f, 0.77f), new Color(0.66f, 0.64f, 0.6f));

        /// <summary>
        /// bg is the darker tone and fg the brighter one in every colour.
        /// </summary>
        public static readonly Dictionary<CardColor, (Color bg, Color fg)> FrameColors = new Dictionary<CardColor, (Color, Color)>
        {
            { CardColor.Waffen, (new Color(0.42f, 0.13f, 0.13f), new Color(0.78f, 0.25f, 0.25f)) },
            { CardColor.Macht, (new Color(0.13f, 0.06f, 0.18f), new Color(0.38f, 0.25f, 0.63f)) },
            { CardColor.Laender, (new Color(0.10f, 0.31f, 0.13f), new Color(0.25f, 0.63f, 0.28f)) },
            { CardColor.Glaube, (new Color(0.63f, 0.56f, 0.44f), new Color(0.91f, 0.86f, 0.75f)) },
            { CardColor.Wissen, (new Color(0.10f, 0.23f, 0.48f), new Color(0.25f, 0.50f, 0.82f)) },
            { CardColor.Gold, (new Color(0.54f, 0.41f, 0.06f), new Color(0.83f, 0.66f, 0.25f)) },
        };

        // UI colors
        public static Color BgBoard => new Color(0.12f, 0.09f, 0.06f);
        public static Color BgBattlefield => new Color(0.16f, 0.13f, 0.09f);
        public static Color BgLaneAlt => new Color(0.14f, 0.11f, 0.07f);
        public static Color BgDark => new Color(0.08f, 0.06f, 0.04f);
        public static Color BgPanel => new Color(0.12f, 0.10f, 0.07f);
        public static Color BgBorder => new Color(0.25f, 0.20f, 0.14f);
        /// <summary>
        /// LaneDivider and OverlayBg are the only UI colours here with alpha below 1 (0.6 and 0.9),
        /// so they blend with whatever is drawn beneath them. The backgrounds above them are fully
        /// opaque dark browns.
        /// </summary>
        public static Color LaneDivider => new Color(0.4f, 0.32f, 0.2f, 0.6f);
        public static Color OverlayBg => new Color(0.08f, 0.06f, 0.04f, 0.9f);
        public static Color Parchment => new Color(0.96f, 0.94f, 0.88f);
        public static Color TextBlack => new Color(0.1f, 0.1f, 0.1f);
        public static Color TextGray => new Color(0.6f, 0.55f, 0.48f);
        public static Color TextLight => new Color(0.85f, 0.80f, 0.72f);
        public static Color AccentBlue => new Color(0.12f, 0.43f, 0.92f);
        public static Color AccentGreen => new Color(0.14f, 0.53f, 0.21f);
        public static Color AccentRed => new Color(0.85f, 0.21f, 0.2f);
        public static Color GoldAccent => new Color(0.95f, 0.77f, 0.06f);

        // Keep-specific colors
        public static Color KeepHealthGreen => new Color(0.18f, 0.55f, 0.25f);
        public static Color KeepHealthYellow => new Color(0.85f, 0.65f, 0.13f);
        public static Color KeepHealthRed => new Color(0.75f, 0.2f, 0.15f);
        public static Color KeepRevealed => new Color(0.12f, 0.22f, 0.1f);
        public static Color KeepDestroyed => new Color(0.28f, 0.1f, 0.08f);
        public static Color KeepHidden => new Color(0.18f, 0.15f, 0.12f);

        /// <summary>
        /// Identity map: each phase key maps to the same string, so a lookup returns its key, and
        /// an unknown key throws when read with the indexer.
        /// </summary>
        public static readonly Dictionary<string, string> PhaseNames = new Dictionary<string, string>
        {
            { "Draw", "Draw" },
            { "Upkeep", "Upkeep" },
            { "Attack", "Attack" },
            { "Block", "Block" },
            { "Damage", "Damage" },
            { "Build", "Build" },
            { "End", "End" },
        };

        // Type display
        public static readonly Dictionary<CardType, string> TypeNames = new Dictionary<CardType, string>
        {
            { CardType.Army, "Army" },
            { CardType.Reaction, "Reaction" },
            { CardType.Tactic, "Tactic" },
            { CardType.Keep, "Keep" },
        };

        // Text colors for contrast
        public static Color GetFgColor(CardColor color)
        {
            // Same split as GetPipIconColor, but with a dark slate tone instead of brown: Glaube
            // and Gold get dark text and all other colours get white.
            return color switch
            {
                CardColor.Glaube => new Color(0.17f, 0.24f, 0.31f),
                CardColor.Gold => new Color(0.17f, 0.24f, 0.31f),
                _ => Color.white,
            };
        }
    }
}
