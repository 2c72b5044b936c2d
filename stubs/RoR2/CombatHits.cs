// Stand-in for the game's hit detection (not the real one): hurtboxes registered while enabled,
// BlastAttack hitting every body with a hurtbox inside its radius that its team may hit, BullseyeSearch
// finding bullseye hurtboxes by team, distance and angle, and the fixed layer numbers.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public partial struct LayerIndex
    {
        public readonly int intVal;
        private LayerIndex(int intVal) { this.intVal = intVal; }
        public int mask => 1 << intVal;

        public static readonly LayerIndex world = new LayerIndex(11);
        public static readonly LayerIndex entityPrecise = new LayerIndex(13);
        public static readonly LayerIndex pickups = new LayerIndex(14);
        public static readonly LayerIndex postProcess = new LayerIndex(20);
    }

    public partial class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = new HurtBox[0];
        public HurtBox mainHurtBox;
        public int bullseyeCount;
        [NonSerialized] private int deactivators;

        // While above zero the hurtboxes' objects are inactive, so nothing can hit them.
        public int hurtBoxesDeactivatorCounter
        {
            get => deactivators;
            set
            {
                bool wasActive = deactivators <= 0;
                deactivators = value;
                if (wasActive == deactivators <= 0 || hurtBoxes == null) return;
                foreach (HurtBox box in hurtBoxes) if (box) box.gameObject.SetActive(deactivators <= 0);
            }
        }
    }

    public partial class HurtBox : MonoBehaviour
    {
        public enum DamageModifier { Normal, SniperTarget, Weak, Barrier }

        private static readonly List<HurtBox> enabledList = new List<HurtBox>();
        internal static IReadOnlyList<HurtBox> Enabled => enabledList;

        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public short indexInGroup = -1;
        public bool isBullseye;
        public DamageModifier damageModifier;

        public TeamIndex teamIndex
        {
            get
            {
                CharacterBody body = healthComponent ? healthComponent.body : null;
                return body && body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None;
            }
        }

        // The point of this hurtbox's collider (sphere, capsule or box) nearest to a point; its position without one.
        internal Vector3 ClosestPoint(Vector3 point)
        {
            Transform t = transform;
            Vector3 s = t.lossyScale;
            float scale = Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            switch (GetComponent<Collider>())
            {
                case SphereCollider sphere:
                    return Toward(t.TransformPoint(sphere.center), point, sphere.radius * scale);
                case CapsuleCollider capsule:
                {
                    Vector3 axis = Vector3.zero;
                    axis[Mathf.Clamp(capsule.direction, 0, 2)] = 1f;
                    float half = Mathf.Max(0f, capsule.height * 0.5f - capsule.radius);
                    Vector3 a = t.TransformPoint(capsule.center - axis * half), b = t.TransformPoint(capsule.center + axis * half);
                    Vector3 ab = b - a;
                    float k = ab.sqrMagnitude > 1e-8f ? Mathf.Clamp01(Vector3.Dot(point - a, ab) / ab.sqrMagnitude) : 0f;
                    return Toward(a + ab * k, point, capsule.radius * scale);
                }
                case BoxCollider box:
                {
                    Vector3 local = t.InverseTransformPoint(point) - box.center, h = box.size * 0.5f;
                    local = new Vector3(Mathf.Clamp(local.x, -h.x, h.x), Mathf.Clamp(local.y, -h.y, h.y), Mathf.Clamp(local.z, -h.z, h.z));
                    return t.TransformPoint(local + box.center);
                }
                default:
                    return t.position;
            }
        }
        private static Vector3 Toward(Vector3 centre, Vector3 point, float radius)
        {
            Vector3 d = point - centre;
            return d.magnitude <= radius ? point : centre + d.normalized * radius;
        }

        private void OnEnable() { if (!enabledList.Contains(this)) enabledList.Add(this); }
        private void OnDisable() => enabledList.Remove(this);
    }

    public partial class BlastAttack
    {
        public enum FalloffModel { None, Linear, SweetSpot }

        public struct Result
        {
            public int hitCount;
        }

        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex = TeamIndex.None;
        public Vector3 position;
        public float radius;
        public float baseDamage;
        public float baseForce;
        public Vector3 bonusForce;
        public FalloffModel falloffModel = FalloffModel.Linear;
        public bool crit;
        public float procCoefficient = 1f;
        public AttackerFiltering attackerFiltering;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;

        public Result Fire()
        {
            var nearest = new Dictionary<HealthComponent, (HurtBox box, float distance)>();
            // Targets are found by walking every enabled hurtbox and measuring its collider's
            // nearest point to the blast centre, rather than by a physics overlap query on hurtbox
            // colliders as the game does, so a hurtbox only counts once its OnEnable has added it
            // to the shared list.
            foreach (HurtBox box in HurtBox.Enabled.ToArray())
            {
                HealthComponent hc = box ? box.healthComponent : null;
                if (!hc || !hc.alive) continue;
                float d = Vector3.Distance(box.ClosestPoint(position), position);
                if (d > radius) continue;
                if (!nearest.TryGetValue(hc, out var best) || d < best.distance) nearest[hc] = (box, d);
            }

            var result = new Result();
            foreach (var pair in nearest)
            {
                HealthComponent hc = pair.Key;
                if (!hc || !hc.alive || !MayHit(hc)) continue;
                HurtBox box = pair.Value.box;
                float falloff = Falloff(radius > 0f ? pair.Value.distance / radius : 0f);
                Vector3 push = box.transform.position - position;
                push = push.sqrMagnitude > 1e-8f ? push.normalized : Vector3.up;
                var info = new DamageInfo
                {
                    attacker = attacker, inflictor = inflictor, damage = baseDamage * falloff, crit = crit,
                    procCoefficient = procCoefficient, position = box.transform.position,
                    force = push * baseForce * falloff + bonusForce, damageType = damageType,
                    damageColorIndex = damageColorIndex, procChainMask = procChainMask,
                };
                hc.TakeDamage(info);
                if (!info.rejected && GlobalEventManager.instance)
                {
                    GlobalEventManager.instance.OnHitEnemy(info, hc.gameObject);
                    GlobalEventManager.instance.OnHitAll(info, hc.gameObject);
                }
                result.hitCount++;
            }
            return result;
        }

        private bool MayHit(HealthComponent hc)
        {
            bool self = attacker && hc.gameObject == attacker;
            if (self && attackerFiltering == AttackerFiltering.AlwaysHit) return true;
            if (self && (attackerFiltering == AttackerFiltering.NeverHitSelf || attackerFiltering == AttackerFiltering.NeverHit)) return false;
            CharacterBody body = hc.body;
            TeamIndex victimTeam = body && body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None;
            return teamIndex == TeamIndex.None || victimTeam != teamIndex;
        }

        private float Falloff(float fraction)
        {
            switch (falloffModel)
            {
                case FalloffModel.Linear: return 1f - Mathf.Clamp01(fraction);
                case FalloffModel.SweetSpot: return fraction > 0.5f ? 0.25f : 1f;
                default: return 1f;
            }
        }
    }

    public partial class BullseyeSearch
    {
        public enum SortMode { None, Distance, Angle, DistanceAndAngle }

        public Vector3 searchOrigin;
        public Vector3 searchDirection;
        public float maxDistanceFilter = float.PositiveInfinity;
        public float maxAngleFilter = 180f;
        public TeamMask teamMaskFilter = TeamMask.All;
        public bool filterByLoS = true;
        public bool filterByDistinctEntity;
        public SortMode sortMode = SortMode.Distance;
        private List<(HurtBox box, float distance, float angle)> candidates = new List<(HurtBox, float, float)>();

        public void RefreshCandidates()
        {
            candidates = new List<(HurtBox, float, float)>();
            var seen = new HashSet<HealthComponent>();
            bool useAngle = searchDirection.sqrMagnitude > 1e-8f && maxAngleFilter < 180f;
            foreach (HurtBox box in HurtBox.Enabled)
            {
                if (!box || !box.isBullseye) continue;
                HealthComponent hc = box.healthComponent;
                if (!hc || !hc.alive || !teamMaskFilter.HasTeam(box.teamIndex)) continue;
                Vector3 to = box.transform.position - searchOrigin;
                float distance = to.magnitude;
                if (distance > maxDistanceFilter) continue;
                float angle = searchDirection.sqrMagnitude > 1e-8f && to.sqrMagnitude > 1e-8f ? Vector3.Angle(searchDirection, to) : 0f;
                if (useAngle && angle > maxAngleFilter) continue;
                if (filterByLoS && Physics.Linecast(searchOrigin, box.transform.position, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                candidates.Add((box, distance, angle));
            }
            switch (sortMode)
            {
                case SortMode.Distance: candidates = candidates.OrderBy(c => c.distance).ToList(); break;
                case SortMode.Angle: candidates = candidates.OrderBy(c => c.angle).ToList(); break;
                case SortMode.DistanceAndAngle: candidates = candidates.OrderBy(c => c.distance * (1f + c.angle / 180f)).ToList(); break;
            }
            if (filterByDistinctEntity)
                candidates = candidates.Where(c => seen.Add(c.box.healthComponent)).ToList();
        }

        public void FilterOutGameObject(GameObject gameObject) =>
            candidates.RemoveAll(c => !c.box || (c.box.healthComponent && c.box.healthComponent.gameObject == gameObject));

        public IEnumerable<HurtBox> GetResults() => candidates.Select(c => c.box).Where(b => b).ToList();
    }
}
