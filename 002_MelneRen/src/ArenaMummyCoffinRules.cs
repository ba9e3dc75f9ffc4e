/*
 * Holds the tuning constants and the timing and animation math for a coffin building that grabs
 * one enemy, holds it and drains it. Clock is a phase machine changed only by Start, Abort,
 * Finished and Advance. Its read-only properties (Lid, Reach, Darkness, Flow, Tremble and the
 * rest) turn whatever phase and Age the last call left into pose values. Advance returns seconds,
 * not hit points, and Damage turns seconds into hit points from a maximum and a percent. Trapped
 * and FallAngle are stateless curves of elapsed time, one for the captive's shake and one for the
 * destroyed coffin's fall.
 */
using System;
using UnityEngine;

internal static class ArenaMummyCoffinRules
{
    internal const int GoldCost = 3;
    internal const float Health = 250f;
    internal const float Range = 6f;
    internal const float MaxHealthDpsPercent = 5f;
    internal const float DecayPercent = 2.7f;
    internal const float Windup = 0.6f;
    internal const float GrabTime = 0.45f;
    internal const float PullTime = 0.5f;
    internal const float DamageInterval = 1f;
    internal const float RetargetDelay = 0.6f;
    internal const float ModelScale = 1f;
    internal const double OpenSeconds = 0.3333333333333333;
    internal const double ReachDelay = 0.17;
    internal const double SqueezeSeconds = 0.17;
    internal const double SlamSeconds = 0.20;
    internal const double SlamSettle = 0.20;
    internal const double AbortSeconds = 0.45;
    internal const double RetractSeconds = 0.4;
    internal const float LidOpen = 110f;
    internal const float LidOvershoot = 116f;
    internal const double WobbleSeconds = 0.53d;
    internal const double FallSeconds = 0.87d;
    internal const double SettleSeconds = 0.33d;
    internal const double PauseSeconds = 0.47d;
    internal const double ReopenSeconds = 0.67d;
    internal const double HoldSeconds = 2.6d;
    internal const double SinkSeconds = 1.5d;
    internal const float FallDegrees = -91.7f;
    internal const float ReleaseLid = 120f;

    /// <summary>
    /// Holding phases run Squeeze, Pull, Slam, Trapped in that order; Abort and Recover both lead
    /// back to Idle.
    /// </summary>
    internal enum Phase { Idle, Wake, Open, Squeeze, Pull, Slam, Trapped, Abort, Recover }

    internal sealed class Clock
    {
        internal Phase State { get; private set; }
        internal double Age { get; private set; }
        /// <summary>
        /// Per-instance phase lengths taken from the constructor; Wake is the windup, Interval the
        /// damage tick and Retarget the length of Recover.
        /// </summary>
        internal readonly double Wake, Grab, Pull, Interval, Retarget;
        internal double TrappedSeconds { get; private set; }
        /// <summary>
        /// pending carries trapped time not yet used up by a whole Interval between Advance calls;
        /// abortLid and abortReach snapshot the pose at Abort so the retraction starts where the
        /// lid and tentacles were.
        /// </summary>
        private double pending;
        private double abortLid;
        private double abortReach;

        internal Clock(double windup, double grab, double pull, double interval, double retarget)
        {
            // Rejects NaN or infinite values and lengths too short to animate; grab and pull below
            // 0.05 s and intervals below 0.02 s throw, which also keeps Advance's division by
            // Interval away from zero.
            if (!Finite(windup) || !Finite(grab) || !Finite(pull) || !Finite(interval)
                || !Finite(retarget) || windup < 0 || grab < .05 || pull < .05 || interval < .02
                || retarget < 0) throw new ArgumentException("Invalid Mummy Coffin timing.");
            Wake = windup;
            Grab = grab;
            Pull = pull;
            Interval = interval;
            Retarget = retarget;
        }

        private double OpenEnd { get { return OpenSeconds; } }
        private double ReachEnd { get { return ReachDelay + Grab; } }
        internal bool Busy { get { return State != Phase.Idle; } }
        internal bool Holding
        {
            get { return State == Phase.Squeeze || State == Phase.Pull
                      || State == Phase.Slam || State == Phase.Trapped; }
        }

        internal bool Start()
        {
            // Only an idle clock can start; a busy one returns false and keeps its phase.
            if (State != Phase.Idle) return false;
            State = Phase.Wake;
            Age = 0;
            return true;
        }

        internal void Abort()
        {
            // Ignored while idle or already retracting; otherwise Lid and Reach must be read
            // before State changes, since afterwards they would describe the Abort pose.
            if (State == Phase.Idle || State == Phase.Abort || State == Phase.Recover) return;
            abortLid = Lid;
            abortReach = Reach;
            State = Phase.Abort;
            Age = 0;
        }

        internal void Finished()
        {
            // Only Slam or Trapped end the capture here, so a captive that dies during the slam
            // still sends the coffin to Recover; clearing pending stops a partial tick carrying
            // into the next capture.
            if (State == Phase.Trapped || State == Phase.Slam)
            {
                State = Phase.Recover;
                Age = 0;
                pending = 0;
            }
        }

        internal double Advance(double seconds)
        {
            if (!Finite(seconds) || seconds <= 0) return 0;
            double damage = 0;
            double remaining = seconds;
            // One call can cross several phases: each pass spends only what the current phase has
            // left and carries the rest into the next phase with Age reset. Example with Wake 0.6
            // and a 0.7 s step from Age 0: Wake uses 0.6, the clock enters Open, and the remaining
            // 0.1 becomes Open's Age.
            while (remaining > 1e-10)
            {
                // Idle and Trapped have no end, so each absorbs the whole remainder.
                if (State == Phase.Idle) { Age += remaining; break; }
                if (State == Phase.Trapped)
                {
                    Age += remaining;
                    TrappedSeconds += remaining;
                    pending += remaining;
                    // Counts whole intervals in the accumulated time; the 1e-6 slack lets
                    // 0.9999999 count as a full tick, and Math.Max clears the tiny negative that
                    // slack can leave. Example with Interval 1: pending 0.7 plus a 0.5 step gives
                    // 1.2, one tick, 1.0 returned and 0.2 kept.
                    long ticks = (long)Math.Floor((pending + 1e-6) / Interval);
                    damage += ticks * Interval;
                    pending = Math.Max(0, pending - ticks * Interval);
                    remaining = 0;
                    break;
                }
                // Open lasts the longer of the lid opening and ReachDelay plus Grab, 0.62 s with
                // the default grab against 0.333. Slam lasts RetractSeconds so the tentacles
                // finish retracting; Recover is the only phase that reaches the final fallback.
                double duration = State == Phase.Wake ? Wake
                    : State == Phase.Open ? Math.Max(OpenEnd, ReachEnd)
                    : State == Phase.Squeeze ? SqueezeSeconds
                    : State == Phase.Pull ? Pull
                    : State == Phase.Slam ? RetractSeconds
                    : State == Phase.Abort ? AbortSeconds
                    : Retarget;
                double step = Math.Min(remaining, Math.Max(0, duration - Age));
                Age += step;
                remaining -= step;
                // The 1e-9 slack stops rounding error from leaving a phase stuck a hair short of
                // its end.
                if (Age + 1e-9 < duration) break;
                // Abort and Recover both fall through to Idle; Trapped is never reached here as a
                // source, and leaves only through Finished or Abort.
                State = State == Phase.Wake ? Phase.Open
                    : State == Phase.Open ? Phase.Squeeze
                    : State == Phase.Squeeze ? Phase.Pull
                    : State == Phase.Pull ? Phase.Slam
                    : State == Phase.Slam ? Phase.Trapped
                    : Phase.Idle;
                // A fresh capture starts with zero trapped time and no partial tick.
                if (State == Phase.Trapped) { TrappedSeconds = 0; pending = 0; }
                Age = 0;
                if (State == Phase.Idle) break;
            }
            return damage;
        }

        internal double Lid
        {
            get
            {
                switch (State)
                {
                    // Only the positive half of a 6 Hz sine is used, ramped up over Wake to 1.6,
                    // so the lid knocks without dipping below closed.
                    case Phase.Wake: return 1.6 * Smooth(Age / Math.Max(.01, Wake)) * Math.Max(0, Math.Sin(12 * Math.PI * Age));
                    case Phase.Open:
                        // Eases out to the 116 overshoot in the first 0.333 s, then rings down
                        // toward 110; at the join the cosine term is 6, so both pieces give 116
                        // and the curve does not jump.
                        if (Age < .333) { double u = Clamp01(Age / .333); return LidOvershoot * (1 - Math.Pow(1 - u, 3)); }
                        double settle = Age - .333;
                        return LidOpen + 6 * Math.Exp(-settle * 7) * Math.Cos(5 * Math.PI * settle);
                    case Phase.Squeeze:
                    case Phase.Pull: return LidOpen;
                    case Phase.Slam:
                        // Falls from 110 to 0 over SlamSeconds, speeding up with the 2.2 power,
                        // then rebounds slightly with the value clamped at 0.
                        if (Age < SlamSeconds) { double u = Clamp01(Age / SlamSeconds); return LidOpen * (1 - Math.Pow(u, 2.2)); }
                        double impact = Age - SlamSeconds;
                        return 6 * Math.Max(0, Math.Exp(-impact * 10) * Math.Sin(8 * Math.PI * impact));
                    case Phase.Abort: return abortLid * (1 - Smooth(Age / AbortSeconds));
                    default: return 0;
                }
            }
        }

        internal double Reach
        {
            get
            {
                switch (State)
                {
                    case Phase.Open: return Age < ReachDelay ? 0 : 1 - Math.Pow(1 - Clamp01((Age - ReachDelay) / Grab), 2.2);
                    case Phase.Squeeze: return 1;
                    // Retraction starts 0.03 s before Pull ends and Slam continues the same curve
                    // with 0.03 added to its Age, so Reach does not jump at the phase change; with
                    // defaults it hits 0 at 0.37 s into Slam, inside Slam's 0.4 s.
                    case Phase.Pull: return Age < Pull - .03 ? 1 : 1 - Smooth((Age - (Pull - .03)) / RetractSeconds);
                    case Phase.Slam: return 1 - Smooth((.03 + Age) / RetractSeconds);
                    // The tentacles retract from the snapshot in 0.36 s, faster than the lid's
                    // AbortSeconds.
                    case Phase.Abort: return abortReach * (1 - Smooth(Age / .36));
                    default: return 0;
                }
            }
        }

        internal double Darkness
        {
            get
            {
                switch (State)
                {
                    case Phase.Open: return 1 - Math.Pow(1 - Clamp01(Age / .30), 3);
                    case Phase.Squeeze: return 1;
                    // Smooth clamps the negative start, so darkness stays full until 0.25 s before
                    // Pull ends and then fades over 0.27 s.
                    case Phase.Pull: return 1 - Smooth((Age - (Pull - .25)) / .27);
                    case Phase.Abort: return Math.Max(0, 1 - Age / .30);
                    default: return 0;
                }
            }
        }

        internal double Flow
        {
            get
            {
                if (State == Phase.Open) return Age;
                // Time since Open began, continued across Squeeze and Pull by adding earlier phase
                // lengths; the Pull offset uses ReachDelay, which equals SqueezeSeconds at 0.17. A
                // result of -1 marks no flow.
                if (State == Phase.Squeeze) return Math.Max(OpenEnd, ReachEnd) + Age;
                if (State == Phase.Pull) return Math.Max(OpenEnd, ReachEnd) + ReachDelay + Age;
                return -1;
            }
        }

        internal double Tremble { get { return State != Phase.Wake ? 0 : 1.3 * Smooth(Age / Math.Max(.01, Wake * .55)); } }
        internal double PullProgress { get { return State == Phase.Pull ? Smooth(Age / Pull) : ((State == Phase.Slam || State == Phase.Trapped) ? 1 : 0); } }
        /// <summary>
        /// Lift rises over ReachDelay, the same 0.17 s as Squeeze, and is held through Pull.
        /// </summary>
        internal double Lift { get { return State == Phase.Squeeze ? .18 * Smooth(Age / ReachDelay) : (State == Phase.Pull ? .18 : 0); } }
        internal double SlamJolt
        {
            get
            {
                if (State != Phase.Slam || Age < SlamSeconds) return 0;
                double u = Age - SlamSeconds;
                return 1.8 * Math.Exp(-u * 8) * Math.Sin(10 * Math.PI * u);
            }
        }
    }

    internal struct Shake { internal double Ax, Ay, Az, Lift, Lid, Pulse; }

    internal static bool Finite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }
    internal static double Smooth(double t) { t = Math.Max(0, Math.Min(1, t)); return t * t * (3 - 2 * t); }
    internal static double Clamp01(double t) { return Math.Max(0, Math.Min(1, t)); }

    /// <summary>
    /// Percent of maximum per second times seconds, with percent capped at 100 and 0 for any
    /// non-finite or non-positive input. Example: 1000 maximum, 5%, one 1 s tick gives 50.
    /// </summary>
    internal static double Damage(double maximum, double percent, double seconds)
    {
        if (!Finite(maximum) || !Finite(percent) || !Finite(seconds) ||
            maximum <= 0 || percent <= 0 || seconds <= 0) return 0;
        return maximum * Math.Min(100, percent) * seconds / 100;
    }

    private static double Thump(double dt, double freq = 6.0, double decay = 7.0)
    {
        // Damped sine starting from zero; non-positive dt gives 0 so strikes not yet reached add
        // nothing.
        return dt <= 0 ? 0 : Math.Exp(-dt * decay) * Math.Sin(2 * Math.PI * freq * dt);
    }

    internal static Shake Trapped(double t, double interval)
    {
        Shake s = default(Shake);
        // Base wobble built from several unrelated sines, faded in over the first 0.25 s.
        double onset = Smooth(t / 0.25);
        s.Ax = onset * (1.1 * Math.Sin(10.6 * Math.PI * t + 0.3) + 0.6 * Math.Sin(17.8 * Math.PI * t + 1.7));
        s.Ay = onset * (0.9 * Math.Sin(9.4 * Math.PI * t + 2.1) + 0.5 * Math.Sin(15.2 * Math.PI * t + 0.4));
        s.Az = onset * 0.5 * Math.Sin(7.8 * Math.PI * t + 1.1);
        // An interval below 0.2 is treated as 0.2; only the current and previous intervals'
        // strikes are summed and older ones are dropped.
        interval = Math.Max(0.2, interval);
        long k = (long)Math.Floor(t / interval);
        for (long i = Math.Max(0, k - 1); i <= k; i++)
        {
            // Each interval strikes at its midpoint, then a weaker echo PauseSeconds of an
            // interval later pushes the other way on x; the main strike alternates sign by
            // interval. Example, interval 1 and t 1.7: interval 0 gives beats at 0.5 and 0.97,
            // interval 1 its strike at 1.5, and its echo at 1.97 is skipped as not yet reached.
            double strike = (i + 1) * interval - interval * .5;
            double direction = (i % 2 == 0) ? 1 : -1;
            var beats = new[] { new { Offset = 0.0, Strength = 4.2, Settle = 1.0 },
                                new { Offset = interval * PauseSeconds, Strength = 2.4, Settle = 0.55 } };
            foreach (var beat in beats)
            {
                double dt = t - (strike + beat.Offset);
                if (dt <= 0) continue;
                double wave = Thump(dt, 6.0, 7.0);
                s.Ax += beat.Strength * direction * wave * (beat.Offset > 0 ? -1 : 1);
                s.Ay += beat.Strength * 0.36 * ((i % 3 == 0) ? -1 : 1) * wave;
                s.Lift += 0.028 * beat.Settle * Math.Max(0, Math.Exp(-dt * 11) * Math.Sin(Math.PI * Math.Min(dt * 7, 1)));
                s.Lid += 5.0 * beat.Settle * Math.Max(0, Math.Exp(-dt * 9) * Math.Sin(8 * Math.PI * dt));
                s.Pulse += (beat.Strength / 4.2) * Math.Exp(-dt * 8);
            }
        }
        return s;
    }

    /// <summary>
    /// Returns the angle and sets lid and release: a wobble peaking at HoldSeconds (2.6) over 0.53
    /// s, a fall to -91.7 over 0.87 s speeding up with the 2.2 power, two small bounces, a 0.47 s
    /// pause, then the lid opening to 120 over 0.67 s.
    /// </summary>
    internal static double FallAngle(double age, out double lid, out bool release)
    {
        lid = 0;
        release = false;
        if (age < WobbleSeconds)
            return HoldSeconds * Math.Sin(Math.PI * age / WobbleSeconds);
        age -= WobbleSeconds;
        if (age < FallSeconds)
            return FallDegrees * Math.Pow(age / FallSeconds, 2.2);
        age -= FallSeconds;
        double bounce = 0;
        if (age < SettleSeconds)
        {
            // Bounce time in 1/30 s units: the first bounce of 1.3 spans 5 units, about 0.17 s,
            // and the second of 0.35 spans the next 4, then the angle rests.
            double uTime = age * 30;
            bounce = uTime < 5 ? 1.3 * Math.Max(0, Math.Sin(Math.PI * uTime / 5))
                   : (uTime < 9 ? 0.35 * Math.Max(0, Math.Sin(Math.PI * (uTime - 5) / 4)) : 0);
        }
        // Before the settle ends this makes age negative, so the pause test fails and the lid
        // stays shut.
        age -= SettleSeconds;
        if (age > PauseSeconds)
        {
            double u = Clamp01((age - PauseSeconds) / ReopenSeconds);
            lid = ReleaseLid * Smooth(u);
            // release turns true only once the lid is fully open, at FallLength, 2.87 s with these
            // constants.
            release = u >= 1;
        }
        return FallDegrees + bounce;
    }

    internal static double FallLength { get { return WobbleSeconds + FallSeconds + SettleSeconds + PauseSeconds + ReopenSeconds; } }

    internal static double PercentFromLoss(double loss, double maximum)
    {
        return ArenaNecromancyRules.PercentFromLoss(loss, maximum);
    }
}
