/*
 * Maps a card level to a display tier made of a name, a base colour and a glow colour; Get ignores
 * both arguments and always returns the single Draft tier.
 */
namespace Game.View
{
    using UnityEngine;

    public static class CardRarity
    {
        public struct Tier
        {
            public string name;
            public Color color;
            public Color glow;
            public bool isMax;
        }

        /// <summary>New draft cards: one flat tier for every level.</summary>
        public static Tier Get(int level, int maxLevel)
        {
            return Draft;
        }

        /// <summary>
        /// Channels are given as 0–255 integers and divided by 255 into opaque colours; every tier
        /// built here has isMax false.
        /// </summary>
        private static Tier Mk(string name, int r, int g, int b, int gr, int gg, int gb)
        {
            return new Tier
            {
                name = name,
                color = new Color(r / 255f, g / 255f, b / 255f, 1f),
                glow = new Color(gr / 255f, gg / 255f, gb / 255f, 1f),
                isMax = false
            };
        }

        private static readonly Tier Draft = Mk("DRAFT", 0xB9, 0x95, 0x5A, 0xF0, 0xDB, 0xA7);
    }
}
