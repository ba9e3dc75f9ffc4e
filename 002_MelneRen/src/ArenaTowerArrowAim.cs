/*
 * Steers a projectile's MoveTransform toward a rigidbody while the game's own drag, gravity and
 * impact checks keep running. Configure attaches or resets an aim on each MoveTransform. Launch
 * runs once the native velocity exists, called from Configure, from the InitializeVelocity
 * postfix, or from Update polling. It replaces most of the velocity with an intercept solution.
 * Update then re-solves the velocity each frame for the target's predicted position and blends
 * toward it. Reset clears all state when the target becomes invalid, the flight outlasts its
 * predicted time, or the component is disabled.
 */
using HarmonyLib;
using UnityEngine;

/// <summary>Guides the game's existing MoveTransform arrow toward a
/// rooftop target. Native drag/gravity remains the flight model.</summary>
[DefaultExecutionOrder(-100)]
internal sealed class ArenaTowerArrowAim : MonoBehaviour
{
    /// <summary>
    /// Reads MoveTransform's private velocityInitialized flag, which tells whether the native
    /// launch velocity has been set yet.
    /// </summary>
    private static readonly AccessTools.FieldRef<MoveTransform, bool>
        velocityReady = AccessTools.FieldRefAccess<MoveTransform, bool>(
            "velocityInitialized");
    private MoveTransform flight;
    private Rigidbody target;
    private float elapsed, duration, launchSpeed;
    private bool launched;
    internal static bool VelocityReady(MoveTransform move) =>
        velocityReady(move);
    internal static void Configure(GameObject projectile, Rigidbody victim,
        bool rooftop)
    {
        if (!projectile)
        {
            return;
        }
        // Inactive children are included, and any existing aim is reset first, so an earlier
        // target never carries over into this call.
        foreach (MoveTransform move in
            projectile.GetComponentsInChildren<MoveTransform>(true))
        {
            ArenaTowerArrowAim aim =
                move.GetComponent<ArenaTowerArrowAim>();
            if (aim)
            {
                aim.Reset();
            }
            // Only rooftop shots with a victim are guided, and a MoveTransform nested under a Unit
            // is left unguided.
            if (rooftop && victim && !move.GetComponentInParent<Landfall.TABS.Unit>())
            {
                if (!aim)
                {
                    aim = move.gameObject.AddComponent<ArenaTowerArrowAim>();
                }
                aim.flight = move;
                aim.target = victim;
                if (velocityReady(move))
                {
                    aim.Launch();
                }
            }
        }
    }
    private Vector3 TargetVelocity()
    {
        // The lead uses a clamped, horizontal-only target velocity: (20, 5, 0) has magnitude about
        // 20.6, clamps to about (11.6, 2.9, 0), and becomes (11.6, 0, 0).
        Vector3 velocity = Vector3.ClampMagnitude(target.velocity, 12f);
        velocity.y = 0f;
        return velocity;
    }
    private bool Valid()
    {
        if (!MelneRen.Selected || !flight || !flight.enabled || !target)
        {
            return false;
        }
        DataHandler data = target.GetComponentInParent<DataHandler>();
        // A target with no DataHandler counts as alive; only a found handler that reports Dead
        // invalidates it.
        return !data || !data.Dead;
    }
    internal void Launch()
    {
        if (launched || !Valid())
        {
            return;
        }
        // The speed at launch becomes the reference speed that Guide uses on every later frame.
        launchSpeed = flight.velocity.magnitude;
        Vector3 intercept;
        if (!ArenaTowerWeaponMath.Intercept(flight.transform.position,
            target.position, TargetVelocity(), launchSpeed, flight.gravity,
            flight.drag, flight.useYDrag, out intercept, out duration))
        {
            // On failure, launched stays false, so Update retries Launch on each following frame.
            return;
        }
        // A bounded 98% replacement of the initial vector; drag, gravity and
        // the game's existing impact checks continue after this one frame.
        flight.velocity = Vector3.Lerp(intercept, flight.velocity, .02f);
        // The arrow is turned to face its new velocity, except when that velocity is near zero and
        // gives no usable direction.
        if (flight.velocity.sqrMagnitude > .0001f)
        {
            flight.transform.rotation = Quaternion.LookRotation(flight.velocity);
        }
        elapsed = 0f;
        launched = true;
    }
    private void Update()
    {
        if (!target)
        {
            return;
        }
        if (!Valid())
        {
            Reset();
            return;
        }
        // Frames with zero delta time, such as paused ones, leave the guidance untouched.
        if (Time.deltaTime <= 0f)
        {
            return;
        }
        if (!launched)
        {
            if (velocityReady(flight))
            {
                Launch();
            }
            if (!launched)
            {
                return;
            }
        }
        float step = flight.UseCappedDeltaTime ?
            Mathf.Min(Time.deltaTime, .02f) : Time.deltaTime;
        // Guidance gives up 0.15 s after the predicted flight time and leaves the arrow to the
        // native flight model.
        if (elapsed > duration + .15f)
        {
            Reset();
            return;
        }
        // The horizon never falls below one step. With duration 1.0, elapsed 1.05 and step 0.02,
        // it solves for 0.02 s instead of a negative time.
        float remaining = Mathf.Max(step, duration - elapsed);
        Vector3 required = ArenaTowerWeaponMath.FlightVelocity(
            target.position + TargetVelocity() * remaining -
                flight.transform.position, remaining, flight.gravity,
            flight.drag, flight.useYDrag);
        required.y += flight.gravity * step * .5f;
        flight.velocity = ArenaTowerWeaponMath.Guide(flight.velocity,
            required, launchSpeed, step);
        elapsed += step;
    }
    internal void Reset()
    {
        target = null;
        flight = null;
        launched = false;
        elapsed = duration = launchSpeed = 0f;
    }
    private void OnDisable()
    {
        // Clears the target and flight so that a re-enabled component does not resume an old
        // flight.
        Reset();
    }
}

/// <summary>Launches the aim once the native arrow velocity has been
/// initialized.</summary>
[HarmonyPatch(typeof(MoveTransform), "InitializeVelocity")]
internal static class ArenaTowerArrowLaunch
{
    /// <summary>
    /// The postfix runs after other postfixes on InitializeVelocity, once the native velocity is in
    /// place; repeated calls are ignored because Launch checks launched.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(MoveTransform __instance)
    {
        __instance.GetComponent<ArenaTowerArrowAim>()?.Launch();
    }
}
