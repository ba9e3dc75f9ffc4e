// Stand-in for the DamageIndicator mod: floating damage numbers (DIBehaviour.Init).
using Landfall.TABS;
using UnityEngine;

namespace DamageIndicator
{
    public class DIBehaviour : MonoBehaviour
    {
        public float damage;
        public Team team;

        public void Init(float damage, Team team) { this.damage = damage; this.team = team; }
    }
}
