using RoR2;
using UnityEngine;

namespace CocoaBoss
{
    /// <summary>Named transforms of the boss model.</summary>
    public struct CocoaParts
    {
        /// <summary>
        /// Four legs, named front and back, left and right.
        /// </summary>
        public Transform Root, Head, Torso, LegFL, LegFR, LegBL, LegBR;
        public Vector3 HeadCenter, BodyCenter;
    }
}
