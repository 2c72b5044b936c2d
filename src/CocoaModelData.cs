/*
 * Holds a fixed model description as three static tables. Pivots arranges parts into a parent tree
 * with positions. Materials maps each material key to a colour and a smoothness value. Shapes
 * lists shapes, each tied to a part and a material, so a shape's part and mat act as keys into
 * Pivots and Materials.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CocoaBoss
{
    internal static class CocoaModelData
    {
        /// <summary>
        /// None has no Pivots entry of its own. It appears only as Root's parent, marking the top
        /// of the tree.
        /// </summary>
        public enum P
        {
            None,
            Root,
            Torso,
            Head,
            Jaw,
            Tongue,
            EarL,
            EarR,
            EyeL,
            EyeR,
            Tail,
            LegFL,
            LegFR,
            LegBL,
            LegBR
        }

        /// <summary>
        /// Each of the thirteen values has exactly one entry in Materials.
        /// </summary>
        public enum M
        {
            White,
            Cream,
            Ear,
            Beard,
            Apricot,
            Caramel,
            Champagne,
            Nose,
            Eye,
            Glint,
            Mouth,
            Tongue,
            Pad
        }

        /// <summary>
        /// An immutable shape record whose fields are set once in the constructor.
        /// </summary>
        public readonly struct S
        {
            public readonly P part;
            public readonly M mat;
            public readonly Vector3 center;
            public readonly Vector3 radii;
            public readonly Vector3 euler;
            public readonly float noise;
            public readonly int lat;
            public readonly int lon;
            public readonly int seed;

            /// <summary>
            /// Takes flat numbers and packs them in x, y, z order into the center, radii and euler
            /// vectors.
            /// </summary>
            public S(P part, M mat, float cx, float cy, float cz, float rx, float ry, float rz, float ex, float ey, float ez, float noise, int lat, int lon, int seed)
            {
                this.part = part;
                this.mat = mat;
                center = new Vector3(cx, cy, cz);
                radii = new Vector3(rx, ry, rz);
                euler = new Vector3(ex, ey, ez);
                this.noise = noise;
                this.lat = lat;
                this.lon = lon;
                this.seed = seed;
            }
        }

        /// <summary>
        /// Maps each part to its parent and a position. Positions share the frame of shape centers:
        /// the EyeL pivot (-1.2, 8.75, 6.25) and its eye shape's center (-1.2, 8.75, 6.4) differ
        /// only by 0.15 in z. Each parent is listed before its children. LegBL and LegBR hang from
        /// Root, not Torso.
        /// </summary>
        public static readonly Dictionary<P, (P parent, Vector3 pos)> Pivots = new Dictionary<P, (P parent, Vector3 pos)>
        {
            { P.Root, (P.None,  new Vector3(0f, 0f, 0f)) },
            { P.Torso, (P.Root,  new Vector3(0f, 2.8f, -3.6f)) },
            { P.Head, (P.Torso, new Vector3(0f, 6.3f, 3.0f)) },
            { P.Jaw, (P.Head,  new Vector3(0f, 6.9f, 5.7f)) },
            { P.Tongue, (P.Jaw,   new Vector3(0f, 6.8f, 6.3f)) },
            { P.EarL, (P.Head,  new Vector3(-2.55f, 9.2f, 3.4f)) },
            { P.EarR, (P.Head,  new Vector3(2.55f, 9.2f, 3.4f)) },
            { P.EyeL, (P.Head,  new Vector3(-1.2f, 8.75f, 6.25f)) },
            { P.EyeR, (P.Head,  new Vector3(1.2f, 8.75f, 6.25f)) },
            { P.Tail, (P.Torso, new Vector3(0f, 6.2f, -4.7f)) },
            { P.LegFL, (P.Torso, new Vector3(-1.9f, 3.6f, 2.4f)) },
            { P.LegFR, (P.Torso, new Vector3(1.9f, 3.6f, 2.4f)) },
            { P.LegBL, (P.Root,  new Vector3(-2.1f, 3.6f, -3.3f)) },
            { P.LegBR, (P.Root,  new Vector3(2.1f, 3.6f, -3.3f)) }
        };

        /// <summary>
        /// Colours use the three-argument Color constructor, so alpha is 1. The first seven entries
        /// share smoothness 0.05, and Eye has the highest at 0.95.
        /// </summary>
        public static readonly Dictionary<M, (Color color, float smooth)> Materials = new Dictionary<M, (Color color, float smooth)>
        {
            { M.White,     (new Color(0.97f, 0.96f, 0.93f), 0.05f) },
            { M.Cream,     (new Color(0.965f, 0.94f, 0.88f), 0.05f) },
            { M.Ear,       (new Color(0.94f, 0.88f, 0.76f), 0.05f) },
            { M.Beard,     (new Color(0.95f, 0.925f, 0.86f), 0.05f) },
            { M.Apricot,   (new Color(0.92f, 0.78f, 0.6f), 0.05f) },
            { M.Caramel,   (new Color(0.85f, 0.68f, 0.5f), 0.05f) },
            { M.Champagne, (new Color(0.95f, 0.88f, 0.75f), 0.05f) },
            { M.Nose,      (new Color(0.07f, 0.05f, 0.05f), 0.6f) },
            { M.Eye,       (new Color(0.1f, 0.06f, 0.04f), 0.95f) },
            { M.Glint,     (new Color(1f, 1f, 1f), 0.9f) },
            { M.Mouth,     (new Color(0.45f, 0.16f, 0.2f), 0.3f) },
            { M.Tongue,    (new Color(0.96f, 0.52f, 0.58f), 0.5f) },
            { M.Pad,       (new Color(0.25f, 0.2f, 0.2f), 0.2f) }
        };

        /// <summary>
        /// Every shape has noise 0, lat 20 and lon 28, and each has a distinct seed. Only the first
        /// has a rotation, -10 about x. Each eye has an Eye shape and a Glint shape: the left glint
        /// sits at (+0.22, +0.27, +0.46) from its eye's center.
        /// </summary>
        public static readonly S[] Shapes = new S[]
        {
            new S(P.Head, M.Nose, 0f, 8.05f, 7.75f, 0.68f, 0.5f, 0.45f, -10f, 0f, 0f, 0f, 20, 28, 1438),
            new S(P.Jaw, M.Mouth, 0f, 6.95f, 6.4f, 0.95f, 0.35f, 0.95f, 0f, 0f, 0f, 0f, 20, 28, 1508),
            new S(P.Tongue, M.Tongue, 0f, 6.85f, 6.9f, 0.55f, 0.16f, 0.9f, 0f, 0f, 0f, 0f, 20, 28, 1522),
            new S(P.EyeL, M.Eye, -1.2f, 8.75f, 6.4f, 0.74f, 0.74f, 0.5f, 0f, 0f, 0f, 0f, 20, 28, 1529),
            new S(P.EyeL, M.Glint, -0.98f, 9.02f, 6.86f, 0.17f, 0.17f, 0.08f, 0f, 0f, 0f, 0f, 20, 28, 1536),
            new S(P.EyeR, M.Eye, 1.2f, 8.75f, 6.4f, 0.74f, 0.74f, 0.5f, 0f, 0f, 0f, 0f, 20, 28, 1543),
            new S(P.EyeR, M.Glint, 1.42f, 9.02f, 6.86f, 0.17f, 0.17f, 0.08f, 0f, 0f, 0f, 0f, 20, 28, 1550)
        };
    }
}
