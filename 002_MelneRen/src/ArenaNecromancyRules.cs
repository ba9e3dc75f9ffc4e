/*
 * Holds the Soul Eater's default numbers and framework-free math for damage, hand rotation and
 * beam timing. Damage turns a percent-of-maximum-HP rate into an amount for one time step, and the
 * two Percent helpers convert self-damage settings into such percents. Heading steers an angle
 * toward a goal in small substeps, with limits on speed and acceleration. DualAttack drives two
 * Link beams plus one shared orb Clock; Acquire and Release change the slots, and Advance steps
 * every clock and returns each connected link's pulse time. Clock runs Idle, Wake, Extend, Attack,
 * and Stop retracts back to Idle.
 */
using System;

/// <summary>Framework-independent rules for Soul Eater damage and timing.</summary>
internal static class ArenaNecromancyRules
{
    internal const int GoldCost = 5;
    internal const float Health = 220f, Range = 7f;
    internal const float MaxHealthDpsPercent = 5f;
    internal const float Windup = .8f, Extension = 280f / 600f, TickInterval = .2f;
    internal const float RetargetDelay = .15f;
    internal const float DecayPercent = 0f;
    internal const double DropSeconds = 14d / 60d;
    internal const double RetractSeconds = .3d;
    internal const double FlowSeconds = 4d;
    internal const float HandTurnSpeed = 60f;
    internal const int MaximumTargets = 2;

    internal static bool Finite(double v)
    {
        return !double.IsNaN(v) && !double.IsInfinity(v);
    }

    /// <summary>
    /// Smoothstep on a value clamped to [0,1]; example: t 0.25 gives 0.0625 × 2.5 = 0.15625, and t
    /// 0.5 gives 0.5.
    /// </summary>
    internal static double Smooth(double t)
    {
        t = Math.Max(0d, Math.Min(1d, t));
        return t * t * (3d - 2d * t);
    }

    /// <summary>
    /// Non-finite or non-positive inputs give 0, and percent is capped at 100. Example: 220 HP × 5%
    /// × 0.2 s / 100 = 2.2 damage.
    /// </summary>
    internal static double Damage(double maximum, double percent, double seconds)
    {
        if (!Finite(maximum) || !Finite(percent) || !Finite(seconds) || maximum <= 0d || percent <= 0d || seconds <= 0d) return 0d;
        return maximum * Math.Min(100d, percent) * seconds / 100d;
    }

    /// <summary>
    /// Example: losing 11 HP per second from 220 maximum is 5%. Losses below 0 or above the maximum
    /// throw.
    /// </summary>
    internal static double PercentFromLoss(double loss, double maximum)
    {
        if (!Finite(loss) || !Finite(maximum) || loss < 0d || maximum <= 0d || loss > maximum)
            throw new ArgumentException("Self damage must be between 0 and maximum HP per second.");
        return loss * 100d / maximum;
    }

    /// <summary>
    /// Zero means unlimited and yields 0%. A 20 s lifetime yields 5% per second. Values strictly
    /// between 0 and 1 throw.
    /// </summary>
    internal static double PercentFromLifetime(double seconds)
    {
        if (!Finite(seconds) || seconds < 0d || (seconds > 0d && seconds < 1d))
            throw new ArgumentException("Lifetime must be 0 (unlimited) or at least 1 second.");
        return seconds == 0d ? 0d : 100d / seconds;
    }

    /// <summary>Bounded hand direction with acceleration and braking limits.</summary>
    internal sealed class Heading
    {
        internal double Angle { get; private set; }
        internal double Velocity { get; private set; }
        static double Wrap(double degrees)
        {
            // Maps any angle into [-180, 180). Example: 190 gives (730 % 360) - 180 = -170; -190
            // gives (350 % 360) - 180 = 170, since C# % keeps the dividend's sign.
            return (((degrees % 360d) + 540d) % 360d) - 180d;
        }
        /// <summary>
        /// Speed is capped at 300°/s, and acceleration is set so full speed is reached in 0.2 s. At
        /// most 1 s is simulated per call, in substeps of 1/120 s. A rate of zero or less halts the
        /// velocity without moving the angle.
        /// </summary>
        internal void Advance(double goal, double seconds, double rate)
        {
            if (!Finite(goal) || !Finite(seconds) || !Finite(rate) || seconds <= 0d) return;
            if (rate <= 0d) { Velocity = 0d; return; }
            rate = Math.Min(300d, rate);
            double acceleration = rate / .2d;
            double remaining = Math.Min(1d, seconds);
            while (remaining > 1e-9d)
            {
                double step = Math.Min(1d / 120d, remaining), difference = Wrap(goal - Angle);
                // The target speed follows a braking curve, so the hand slows to arrive at the
                // goal. Example: rate 60 gives acceleration 300; at 6° away the target is √3600 =
                // 60°/s, and at 1.5° away it is √900 = 30°/s.
                double target = Math.Sign(difference) * Math.Min(rate, Math.Sqrt(2d * acceleration * Math.Abs(difference)));
                // Velocity changes by at most acceleration × step per substep, which is 2.5°/s at
                // rate 60.
                Velocity += Math.Max(-acceleration * step, Math.Min(acceleration * step, target - Velocity));
                double travel = Velocity * step;
                // Landing must use the same wrapped direction as the bounded movement being applied.
                if (Math.Sign(travel) == Math.Sign(difference) && Math.Abs(travel) >= Math.Abs(difference))
                { Angle = Wrap(goal); Velocity = 0d; }
                else Angle = Wrap(Angle + travel);
                remaining -= step;
            }
        }
    }

    /// <summary>Two retargetable beam links sharing one orb clock.</summary>
    internal sealed class DualAttack
    {
        /// <summary>Part of the last step during which at least one connected link was attacking.</summary>
        internal double DrainingSeconds { get; private set; }
        /// <summary>Two independent beam links. Keeping one retracting does not block the other slot.</summary>
        internal readonly Link[] Links;
        /// <summary>
        /// Identity 0 marks an empty slot, so this counts the slots that hold a target.
        /// </summary>
        internal int Count { get { return (Links[0].Identity != 0 ? 1 : 0) + (Links[1].Identity != 0 ? 1 : 0); } }
        /// <summary>
        /// -1 while no slot is connected.
        /// </summary>
        internal int PrimarySlot { get; private set; } = -1;
        internal readonly Clock Orb;
        private readonly double extension, interval, retarget;
        /// <summary>
        /// Shared cooldown that starts when the orb finishes retracting; while it is positive,
        /// neither slot can acquire.
        /// </summary>
        private double pause;

        internal DualAttack(double warmup, double extension, double interval, double retarget)
        {
            if (!Finite(retarget) || retarget < 0d) throw new ArgumentException("Invalid shrine retarget delay.");
            Orb = new Clock(warmup, extension, interval);
            this.extension = extension; this.interval = interval; this.retarget = retarget;
            Links = new[] { new Link(extension, interval), new Link(extension, interval) };
        }

        /// <summary>
        /// A target held by a still-retracting link counts as reserved, so the other slot cannot
        /// take it.
        /// </summary>
        internal bool Reserved(int identity) { return identity != 0 && (Links[0].Reservation == identity || Links[1].Reservation == identity); }
        /// <summary>
        /// A slot is free only if the orb is not retracting, the shared pause has elapsed, the slot
        /// is empty, its own clock has finished retracting to Idle, and its own pause has elapsed.
        /// </summary>
        internal bool CanAcquire(int slot)
        {
            return slot >= 0 && slot < 2 && Orb.State != Phase.Stop && pause <= 0d
                && Links[slot].Identity == 0 && Links[slot].Clock.State == Phase.Idle && Links[slot].Pause <= 0d;
        }

        /// <summary>
        /// The first acquisition wakes the orb. A link acquired while the orb is still waking waits
        /// out the orb's remaining wake time, so both start extending together. Example:
        /// WakeSeconds 0.8 and Age 0.5 give the link a 0.3 s warmup. If the orb is already
        /// extending or attacking, the warmup is 0.
        /// </summary>
        internal bool Acquire(int slot, int identity)
        {
            if (identity == 0 || !CanAcquire(slot) || Reserved(identity)) return false;
            if (Orb.State == Phase.Idle) Orb.Acquire();
            double warmup = Orb.State == Phase.Wake ? Math.Max(0d, Orb.WakeSeconds - Orb.Age) : 0d;
            Links[slot].Acquire(identity, warmup, extension, interval);
            // The primary slot is assigned only when none exists; a second target never takes it
            // over.
            if (PrimarySlot < 0) PrimarySlot = slot;
            return true;
        }

        internal bool Release(int slot)
        {
            if (slot < 0 || slot >= 2 || Links[slot].Identity == 0) return false;
            Links[slot].Release();
            // When the primary slot is released, the other slot becomes primary if it still holds
            // a target.
            if (PrimarySlot == slot) PrimarySlot = Links[1 - slot].Identity != 0 ? 1 - slot : -1;
            // The orb keeps flowing while either hand still has an enemy; it retracts only after both are gone.
            return Count == 0 && Orb.Stop();
        }

        /// <summary>
        /// DrainingSeconds is computed from states before this step: for each connected link it
        /// finds the time until Attack (remaining wake plus extension, remaining extension, or 0),
        /// takes the minimum, and keeps the part of the step after that. Example: a 0.1 s step with
        /// a link 0.04 s from Attack gives 0.06.
        /// </summary>
        internal Exposure Advance(double seconds)
        {
            DrainingSeconds = 0d;
            if (!Finite(seconds) || seconds <= 0d) return default(Exposure);
            double stillDrainingUntil = double.PositiveInfinity;
            for (int e = 0; e < 2; e++)
            {
                Link link = Links[e];
                if (link.Identity == 0) continue;
                Clock c = link.Clock;
                double draining = c.State == Phase.Attack ? 0d
                    : c.State == Phase.Wake ? Math.Max(0d, c.WakeSeconds - c.Age) + c.ExtendSeconds
                    : c.State == Phase.Extend ? Math.Max(0d, c.ExtendSeconds - c.Age)
                    : double.PositiveInfinity;
                stillDrainingUntil = Math.Min(stillDrainingUntil, draining);
            }
            DrainingSeconds = Math.Max(0d, seconds - stillDrainingUntil);
            // Pauses are reduced before the clocks advance, so a pause set later in this same step
            // starts at its full length.
            pause = Math.Max(0d, pause - seconds);
            Phase orbBefore = Orb.State;
            Orb.Advance(seconds);
            // The shared retarget pause begins at the moment the orb's retraction ends.
            if (orbBefore == Phase.Stop && Orb.State == Phase.Idle) pause = retarget;
            var exposure = default(Exposure);
            for (int e = 0; e < 2; e++)
            {
                Link link = Links[e];
                link.Pause = Math.Max(0d, link.Pause - seconds);
                Phase before = link.Clock.State;
                double part = link.Clock.Advance(seconds);
                // When a link's retraction ends, its reservation is freed and its own slot pause
                // starts.
                if (before == Phase.Stop && link.Clock.State == Phase.Idle) link.RetractionFinished(retarget);
                // Pulse time is reported only for connected slots; a released link is in Stop, and
                // Advance yields 0 there.
                if (link.Identity != 0) { if (e == 0) exposure.First = part; else exposure.Second = part; }
            }
            return exposure;
        }

        internal sealed class Link
        {
            internal int Identity { get; private set; }          // The currently visible, targeting connection.
            internal int Reservation { get; private set; }       // Kept until its own retraction ends.
            internal Clock Clock { get; private set; }
            internal double Pause;
            internal Link(double extension, double interval) { Clock = new Clock(0d, extension, interval); }
            internal void Acquire(int identity, double warmup, double extension, double interval)
            {
                Identity = Reservation = identity;
                // Each acquisition gets a new clock carrying this link's warmup; the constructor's
                // clock has zero warmup and stays Idle until then.
                Clock = new Clock(warmup, extension, interval);
                Clock.Acquire();
            }
            internal void Release()
            {
                // Free the visible slot immediately, but keep the target's exclusive reservation while
                // and after this hand retracts. Otherwise one enemy could drain through two half-beams.
                Identity = 0; Clock.Stop();
            }
            internal void RetractionFinished(double pause) { Reservation = 0; Pause = pause; }
        }

        internal struct Exposure
        {
            internal double First, Second;
            internal double For(int slot) { return slot == 0 ? First : Second; }
        }
    }

    internal enum Phase { Idle, Wake, Extend, Attack, Stop }

    /// <summary>Lifecycle clock; Attack returns elapsed time in whole pulse intervals.</summary>
    internal sealed class Clock
    {
        internal readonly double WakeSeconds, ExtendSeconds, Interval;
        internal Phase State { get; private set; }
        internal double Age { get; private set; }
        /// <summary>
        /// pending holds Attack time not yet worth a whole Interval; stopLength and stopPower are
        /// captured at Stop so retraction shrinks from wherever the beam currently is.
        /// </summary>
        private double pending, stopLength, stopPower;
        internal Clock(double windup, double extension, double interval)
        {
            // Negative durations and intervals below about 0.02 s are rejected.
            if (!Finite(windup) || !Finite(extension) || !Finite(interval) || windup < 0d || extension < 0d || interval < .019999d)
                throw new ArgumentException("Invalid shrine timing.");
            WakeSeconds = windup; ExtendSeconds = extension; Interval = interval;
        }
        /// <summary>
        /// Power ramps from 0 to 1 through Wake with smoothstep; a zero WakeSeconds counts as
        /// already complete.
        /// </summary>
        internal float Power { get { return State == Phase.Wake ? (float)Smooth(WakeSeconds > 0d ? Age / WakeSeconds : 1d) : State == Phase.Extend || State == Phase.Attack ? 1f : 0f; } }
        internal float Aura
        {
            get
            {
                if (State != Phase.Wake) return Power;
                // Aura lags Power: it stays 0 until 18% of the wake and reaches 1 at 82%. Example:
                // progress 0.5 gives (0.32 / 0.64) = 0.5, and smoothstep keeps it at 0.5.
                return (float)Smooth(((WakeSeconds > 0d ? Age / WakeSeconds : 1d) - .18d) / .64d);
            }
        }
        /// <summary>
        /// During Stop, the length shrinks from the captured stopLength to 0 over RetractSeconds
        /// (0.3 s).
        /// </summary>
        internal float Length { get { return State == Phase.Extend ? (float)Smooth(ExtendSeconds > 0d ? Age / ExtendSeconds : 1d) : State == Phase.Attack ? 1f : State == Phase.Stop ? (float)(stopLength * (1d - Smooth(Age / RetractSeconds))) : 0f; } }
        /// <summary>
        /// During Extend, beam power is full after 42% of the extension. During Stop it holds
        /// stopPower for the first 60% of the retraction (0.18 s), then fades over the remaining
        /// 40%.
        /// </summary>
        internal float BeamPower { get { return State == Phase.Extend ? (float)Smooth((ExtendSeconds > 0d ? Age / ExtendSeconds : 1d) / .42d) : State == Phase.Attack ? 1f : State == Phase.Stop ? (float)(stopPower * (1d - Smooth((Age / RetractSeconds - .6d) / .4d))) : 0f; } }
        internal bool Acquire() { if (State != Phase.Idle) return false; State = Phase.Wake; Age = pending = 0d; return true; }
        /// <summary>
        /// Only Wake, Extend or Attack can be stopped; the return value reports whether the clock
        /// entered Stop.
        /// </summary>
        internal bool Stop() { if (State == Phase.Idle || State == Phase.Stop) return false; stopLength = Length; stopPower = BeamPower; State = Phase.Stop; Age = pending = 0d; return true; }
        /// <summary>
        /// Consumes time phase by phase and carries leftover time into the next phase; only Attack
        /// produces pulse time. Example: in Wake with WakeSeconds 0.8 and Age 0.75, a 0.1 s step
        /// uses 0.05 s, switches to Extend and spends the remaining 0.05 s there.
        /// </summary>
        internal double Advance(double seconds)
        {
            if (!Finite(seconds) || seconds <= 0d) return 0d;
            double pulses = 0d;
            while (seconds > 1e-10d)
            {
                if (State == Phase.Attack)
                {
                    Age += seconds; pending += seconds;
                    // Returns elapsed time in whole intervals. Example: Interval 0.2 and pending
                    // 0.15 + 0.1 = 0.25 give one pulse, so 0.2 is returned and 0.05 is carried.
                    // The 1e-6 term lets 0.19999… count as a full pulse.
                    pulses = Math.Floor((pending + 1e-6d) / Interval) * Interval;
                    pending = Math.Max(0d, pending - pulses); break;
                }
                if (State == Phase.Idle) { Age += seconds; break; }
                double duration = State == Phase.Wake ? WakeSeconds : State == Phase.Extend ? ExtendSeconds : RetractSeconds;
                double used = Math.Min(seconds, Math.Max(0d, duration - Age));
                Age += used; seconds -= used;
                if (Age + 1e-6d < duration) break;
                // Any phase other than Wake or Extend that completes here is Stop, and it returns
                // to Idle.
                State = State == Phase.Wake ? Phase.Extend : State == Phase.Extend ? Phase.Attack : Phase.Idle;
                Age = 0d;
            }
            return pulses;
        }
    }
}
