// Stand-in for the Technical Items mod's ability components (namespace TIComponents).
using Landfall.TABS;
using UnityEngine;

namespace TIComponents
{
    /// <summary>Homing for projectiles spawned by a Technical Items ability.</summary>
    public class HomingProjCustomizedBehaviour : MonoBehaviour
    {
        public float force = 10f, drag = 1f, minRot = 1f, maxRot = 10f, upForce, prediction, expiration = 5f, counter, rot;
        private Rigidbody body;
        private void Start() { body = GetComponent<Rigidbody>(); rot = minRot; }
        private void FixedUpdate()
        {
            counter += Time.fixedDeltaTime;
            if (!body || counter > expiration) return;
            rot = Mathf.Min(maxRot, rot + Time.fixedDeltaTime);
            body.AddForce(Vector3.up * upForce + transform.forward * force, ForceMode.Acceleration);
        }
    }

    public abstract class TempCopyBehaviour : MonoBehaviour
    {
        public GameObject copy;
        public void MakeTempCopy(GameObject source) { copy = source ? Instantiate(source) : null; if (copy) copy.SetActive(false); }
    }
    public class ChangeWeaponProjectileHomingBehaviour : TempCopyBehaviour { }
    public class ChangeAbilityProjectileHomingBehaviour : TempCopyBehaviour { }
    public class ThrowMeleeWeaponBehaviour : TempCopyBehaviour { }

    /// <summary>Swaps to the off-hand weapon when the target is closer than the switch distance.</summary>
    public abstract class SwapDistanceBehaviour : MonoBehaviour
    {
        public Unit unit;
        public bool swapped;
        public float distance = 5f;
        protected virtual float Threshold => distance;
        public void WeaponSwap(bool swap) => swapped = swap;
        private void Update()
        {
            if (!unit) unit = GetComponentInParent<Unit>();
        }
    }
    public class SwapDistanceBaseBehaviour : SwapDistanceBehaviour { }
    public class SwapDistanceHalfBehaviour : SwapDistanceBehaviour { protected override float Threshold => distance * 0.5f; }

    public class FusionMechanicBehaviour : MonoBehaviour
    {
        public GameObject fusionPrefab;
        public GameObject Spawn() => fusionPrefab ? Instantiate(fusionPrefab, transform.position, transform.rotation) : null;
    }

    public abstract class StartedBehaviour : MonoBehaviour { public bool started; private void Start() => started = true; }
    public class MeleeAddStickBehaviour : StartedBehaviour { }
    public class AddMeleeBlinkBehaviour : StartedBehaviour { }
    public class AddMeleeDissarmBehaviour : StartedBehaviour { }
    public class NullifyAllDelayBehaviour : StartedBehaviour { }
    public class DestroyAbilitiesModelBehaviour : MonoBehaviour { }
    public class DestroyAbilitiesParticlesBehaviour : MonoBehaviour { }
}
