// Stand-in for the game's characters (not the real one): the few members of helper "combat"'s types
// that the entity states and the AI read, held here only until combat's own versions land.
using System;
using System.Collections.Generic;
using UnityEngine;
namespace RoR2
{
    public partial class CharacterBody
    {
        public float damage, attackSpeed = 1f, crit, radius = 1f;
        public HurtBox mainHurtBox;
        public Vector3 corePosition => transform.position;
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
    }
    public partial class CharacterMaster
    {
        [NonSerialized] internal CharacterBody bodyInstance;
        public CharacterBody GetBody() => bodyInstance;
    }
    public partial class HealthComponent
    {
        [NonSerialized] public float health = 1f;
        public bool alive => health > 0f;
    }
    public partial class TeamComponent
    {
        private static readonly Dictionary<TeamIndex, List<TeamComponent>> members = new Dictionary<TeamIndex, List<TeamComponent>>();
        public TeamIndex teamIndex = TeamIndex.None;
        public CharacterBody body => GetComponent<CharacterBody>();
        public static IReadOnlyList<TeamComponent> GetTeamMembers(TeamIndex team) =>
            members.TryGetValue(team, out List<TeamComponent> list) ? list : (IReadOnlyList<TeamComponent>)Array.Empty<TeamComponent>();
        private void OnEnable()
        {
            if (!members.TryGetValue(teamIndex, out List<TeamComponent> list)) members[teamIndex] = list = new List<TeamComponent>();
            list.Add(this);
        }
        private void OnDisable() { if (members.TryGetValue(teamIndex, out List<TeamComponent> list)) list.Remove(this); }
    }
    public partial class ModelLocator { public Transform modelTransform; }
    public partial class CharacterMotor { [NonSerialized] public Vector3 moveDirection; }
    public partial class CharacterDirection { [NonSerialized] public Vector3 moveVector; }
}
