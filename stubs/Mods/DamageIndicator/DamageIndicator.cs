// Stand-in for the DamageIndicator mod (me.fern.damageIndicator): a floating number over a unit for each hit it takes.
using BepInEx;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace DamageIndicator
{
    [BepInPlugin("me.fern.damageIndicator", "DamageIndicator", "1.0.0")]
    public sealed class DamageIndicatorPlugin : BaseUnityPlugin
    {
        private void Awake() => new Harmony("me.fern.damageIndicator").PatchAll(typeof(DamageIndicatorPlugin).Assembly);
    }

    /// <summary>The number: shows the damage in its team's colour, rises and is gone after a second.</summary>
    public class DIBehaviour : MonoBehaviour
    {
        public float damage, life = 1f;
        public Team team;

        public void Init(float damage, Team team)
        {
            this.damage = damage;
            this.team = team;
            TMPro.TextMeshPro text = GetComponent<TMPro.TextMeshPro>() ?? gameObject.AddComponent<TMPro.TextMeshPro>();
            text.text = Mathf.RoundToInt(damage).ToString();
            text.color = team == Team.Red ? Color.red : Color.blue;
        }

        private void Update()
        {
            transform.position += Vector3.up * Time.deltaTime;
            if ((life -= Time.deltaTime) <= 0f) Destroy(gameObject);
        }
    }

    [HarmonyPatch(typeof(HealthHandler), nameof(HealthHandler.TakeDamage))]
    internal static class DamagePatch
    {
        private static void Postfix(HealthHandler __instance, float damage)
        {
            Unit unit = __instance.GetComponentInParent<Unit>();
            if (!unit || damage <= 0f) return;
            var number = new GameObject("Damage number");
            number.transform.position = unit.transform.position + Vector3.up * 2f;
            number.AddComponent<DIBehaviour>().Init(damage, unit.Team);
        }
    }
}
