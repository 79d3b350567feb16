/*
 * Supplies one sprite per AttackType, preferring an image under Resources and otherwise drawing a
 * white glyph at runtime. GetAttackArt checks a static per-type cache, then TryLoadPng, then
 * BuildGlyph, and stores whichever result it gets, so each type is loaded or drawn at most once
 * per run. BuildGlyph rasterizes by asking Covered whether sample points in the unit square fall
 * inside the type's shape. Each shape is built from the Disc, Ring, Bar and Tri primitives joined
 * with and, or and not.
 */
namespace Game.View
{
    using Shell.Backend;
    using UnityEngine;

    public static class CardArt
    {
        /// <summary>
        /// tintable is true only for generated glyphs, whose pixels are pure white with coverage in
        /// alpha, so multiplying by a colour yields exactly that colour; loaded images keep their
        /// own colours and are flagged false.
        /// </summary>
        public struct Art
        {
            public Sprite sprite;
            public bool tintable;
        }

        /// <summary>
        /// Entries are never removed, so a missing image is looked up only once and the generated
        /// glyph is reused afterwards.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<AttackType, Art> cache = new();
        /// <summary>
        /// Edge length of the glyph texture in pixels; at the 100 pixels per unit passed to
        /// Sprite.Create the sprite is 0.96 units wide.
        /// </summary>
        private const int GlyphSize = 96;

        public static Art GetAttackArt(AttackType type)
        {
            if (cache.TryGetValue(type, out Art art))
                return art;

            // An image takes priority over the drawn glyph whenever one loads for this type's
            // name.
            Sprite png = TryLoadPng(type);
            if (png != null)
            {
                art = new Art { sprite = png, tintable = false };
            }
            else
            {
                art = new Art { sprite = BuildGlyph(type), tintable = true };
            }

            cache[type] = art;
            return art;
        }

        private static Sprite TryLoadPng(AttackType type)
        {
            string bp = "Icons/Attacks/" + type.ToString();
            // Loading as Sprite works when the asset is imported as a sprite; a plain texture
            // import returns null here, so it is loaded again as Texture2D and wrapped in a
            // full-size sprite with a centred pivot.
            Sprite s = Resources.Load<Sprite>(bp);
            if (s != null) return s;
            Texture2D t = Resources.Load<Texture2D>(bp);
            if (t == null) return null;
            return Sprite.Create(t,
                new Rect(0, 0, t.width, t.height),
                new Vector2(0.5f, 0.5f), 100f);
        }

        private static Sprite BuildGlyph(AttackType type)
        {
            int n = GlyphSize;
            // No mipmaps, and clamp wrapping keeps bilinear filtering from blending in pixels from
            // the opposite edge.
            Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;

            Color[] px = new Color[n * n];
            // Each pixel is sampled on a 3×3 grid, so the whole texture is tested at 288×288
            // points and cell is 1/288.
            const int S = 3;
            float cell = 1f / (n * S);
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    int hits = 0;
                    for (int sy = 0; sy < S; sy++)
                    {
                        for (int sx = 0; sx < S; sx++)
                        {
                            // Sample centres in 0..1: for pixel x=0 the samples sit at 0.5/288,
                            // 1.5/288 and 2.5/288, and the last sample of pixel 95 lands at
                            // 287.5/288, so no sample falls exactly on the border.
                            float fx = (x * S + sx + 0.5f) * cell;
                            float fy = (y * S + sy + 0.5f) * cell;
                            if (Covered(type, fx, fy)) hits++;
                        }
                    }

                    // Coverage becomes alpha for antialiased edges: all 9 samples inside gives 1,
                    // 4 of 9 gives about 0.44, none gives a fully transparent pixel.
                    float cov = hits / (float)(S * S);
                    px[y * n + x] = new Color(1f, 1f, 1f, cov);
                }
            }

            // SetPixels fills rows bottom to top, so the y that Covered receives grows upwards.
            tex.SetPixels(px);
            tex.Apply();
            Sprite sp = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
            sp.name = "CardArt.Glyph." + type.ToString();
            return sp;
        }

        /// <summary>
        /// x and y run 0..1 with y up. Shadow keeps points inside the first disc but outside an
        /// offset second disc, which leaves a crescent. Wind and BowArrow clip a ring with an x
        /// test so that only an arc remains.
        /// </summary>
        private static bool Covered(AttackType type, float x, float y)
        {
            switch (type)
            {
                case AttackType.Fire:
                    return (Disc(x, y, 0.5f, 0.40f, 0.225f) || Tri(x, y, 0.30f, 0.47f, 0.70f, 0.47f, 0.57f, 0.90f))
                           && !Tri(x, y, 0.42f, 0.10f, 0.58f, 0.10f, 0.50f, 0.43f);
                case AttackType.Water:
                    return Disc(x, y, 0.5f, 0.40f, 0.240f)
                           || Tri(x, y, 0.31f, 0.50f, 0.69f, 0.50f, 0.50f, 0.87f);
                case AttackType.Earth:
                    return Tri(x, y, 0.12f, 0.30f, 0.52f, 0.30f, 0.32f, 0.72f)
                           || Tri(x, y, 0.44f, 0.30f, 0.88f, 0.30f, 0.66f, 0.76f);
                case AttackType.Wind:
                {
                    if (Bar(x, y, 0.20f, 0.62f, 0.74f, 0.62f, 0.045f)) return true;
                    if (Bar(x, y, 0.20f, 0.50f, 0.66f, 0.50f, 0.045f)) return true;
                    if (Bar(x, y, 0.20f, 0.38f, 0.60f, 0.38f, 0.045f)) return true;
                    if (Ring(x, y, 0.74f, 0.50f, 0.10f, 0.045f) && x > 0.70f) return true;
                    return false;
                }
                case AttackType.Lightning:
                    return Bar(x, y, 0.58f, 0.86f, 0.40f, 0.56f, 0.060f)
                           || Bar(x, y, 0.40f, 0.56f, 0.60f, 0.50f, 0.060f)
                           || Bar(x, y, 0.60f, 0.50f, 0.42f, 0.14f, 0.060f);
                case AttackType.Light:
                    return Disc(x, y, 0.5f, 0.5f, 0.17f) || SunRays(x, y);
                case AttackType.Shadow:
                    return Disc(x, y, 0.48f, 0.50f, 0.27f) && !Disc(x, y, 0.62f, 0.45f, 0.245f);
                case AttackType.Healing:
                    return Bar(x, y, 0.50f, 0.23f, 0.50f, 0.77f, 0.085f)
                           || Bar(x, y, 0.27f, 0.50f, 0.73f, 0.50f, 0.085f);
                case AttackType.Gravity:
                    return Ring(x, y, 0.5f, 0.5f, 0.30f, 0.040f)
                           || Ring(x, y, 0.5f, 0.5f, 0.19f, 0.040f)
                           || Disc(x, y, 0.5f, 0.5f, 0.055f);
                case AttackType.Punch:
                    return Disc(x, y, 0.50f, 0.46f, 0.26f)
                           || Disc(x, y, 0.34f, 0.70f, 0.070f)
                           || Disc(x, y, 0.45f, 0.72f, 0.070f)
                           || Disc(x, y, 0.56f, 0.72f, 0.070f)
                           || Disc(x, y, 0.67f, 0.70f, 0.070f);
                case AttackType.SwordShield:
                    return Bar(x, y, 0.50f, 0.18f, 0.50f, 0.74f, 0.045f)
                           || Tri(x, y, 0.455f, 0.74f, 0.545f, 0.74f, 0.50f, 0.82f)
                           || Bar(x, y, 0.34f, 0.30f, 0.66f, 0.30f, 0.040f)
                           || Disc(x, y, 0.50f, 0.20f, 0.045f);
                case AttackType.Lance:
                    return Bar(x, y, 0.50f, 0.16f, 0.50f, 0.78f, 0.035f)
                           || Tri(x, y, 0.42f, 0.70f, 0.58f, 0.70f, 0.50f, 0.86f);
                case AttackType.TwoHandedAxe:
                    return Bar(x, y, 0.55f, 0.15f, 0.55f, 0.85f, 0.040f)
                           || Tri(x, y, 0.55f, 0.40f, 0.55f, 0.80f, 0.15f, 0.62f)
                           || Tri(x, y, 0.55f, 0.40f, 0.20f, 0.50f, 0.30f, 0.74f);
                case AttackType.Hammer:
                    return Bar(x, y, 0.50f, 0.14f, 0.50f, 0.70f, 0.045f)
                           || Bar(x, y, 0.31f, 0.74f, 0.69f, 0.74f, 0.115f);
                case AttackType.BowArrow:
                    return (Ring(x, y, 0.40f, 0.50f, 0.30f, 0.045f) && x < 0.46f)
                           || Bar(x, y, 0.28f, 0.50f, 0.80f, 0.50f, 0.030f)
                           || Tri(x, y, 0.74f, 0.42f, 0.74f, 0.58f, 0.90f, 0.50f);
                case AttackType.Boomerang:
                    return Bar(x, y, 0.28f, 0.68f, 0.55f, 0.38f, 0.075f)
                           || Bar(x, y, 0.55f, 0.38f, 0.72f, 0.66f, 0.075f);
            }

            // Any type without a case above is drawn as a centred disc of radius 0.24.
            return Disc(x, y, 0.5f, 0.5f, 0.24f);
        }

        private static bool SunRays(float x, float y)
        {
            // Eight rays 45° apart, each a bar from radius 0.24 to 0.36 about the centre; for i=2,
            // a=π/2, which gives a bar from (0.5, 0.74) to (0.5, 0.86).
            for (int i = 0; i < 8; i++)
            {
                float a = i * (Mathf.PI / 4f);
                float c = Mathf.Cos(a);
                float s = Mathf.Sin(a);
                if (Bar(x, y, 0.5f + c * 0.24f, 0.5f + s * 0.24f, 0.5f + c * 0.36f, 0.5f + s * 0.36f, 0.030f))
                    return true;
            }

            return false;
        }

        private static bool Disc(float x, float y, float cx, float cy, float r)
        {
            float dx = x - cx;
            float dy = y - cy;
            // Comparing squared distances avoids a square root; points exactly on the rim count as
            // inside.
            return dx * dx + dy * dy <= r * r;
        }

        private static bool Ring(float x, float y, float cx, float cy, float r, float half)
        {
            float dx = x - cx;
            float dy = y - cy;
            // Annulus test: a point is inside when its distance from the centre is within half of
            // r, so the band is 2·half wide.
            return Mathf.Abs(Mathf.Sqrt(dx * dx + dy * dy) - r) <= half;
        }

        /// <summary>
        /// Capsule test: the point is projected onto segment a→b, and the projection is clamped to
        /// the segment ends, which gives round caps.
        /// </summary>
        private static bool Bar(float x, float y, float ax, float ay, float bx, float by, float half)
        {
            float vx = bx - ax;
            float vy = by - ay;
            float len2 = vx * vx + vy * vy;
            // t is the clamped projection parameter; a segment shorter than 0.001 falls back to
            // the point a. For a→b = (0.2,0.5)→(0.66,0.5) and the point (0.7,0.52), t clamps to 1,
            // the squared distance is 0.002, and since half² = 0.002025 the point is inside the
            // cap.
            float t = len2 > 1e-6f ? Mathf.Clamp01(((x - ax) * vx + (y - ay) * vy) / len2) : 0f;
            float px = ax + t * vx;
            float py = ay + t * vy;
            float dx = x - px;
            float dy = y - py;
            return dx * dx + dy * dy <= half * half;
        }

        /// <summary>
        /// The point is inside when the cross products for all three edges share a sign, so the
        /// test works for triangles wound either way.
        /// </summary>
        private static bool Tri(float x, float y, float ax, float ay, float bx, float by, float cx, float cy)
        {
            bool d1 = Side(x, y, ax, ay, bx, by) >= 0f;
            bool d2 = Side(x, y, bx, by, cx, cy) >= 0f;
            bool d3 = Side(x, y, cx, cy, ax, ay) >= 0f;
            return d1 == d2 && d2 == d3;
        }

        private static float Side(float px, float py, float ax, float ay, float bx, float by)
        {
            // 2D cross product of a→b and a→p: positive when p lies to the left of a→b with y up.
            return (bx - ax) * (py - ay) - (by - ay) * (px - ax);
        }
    }
}
