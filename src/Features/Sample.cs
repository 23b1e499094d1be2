/*
 * Holds one telemetry snapshot of the cruiser and formats it as a single log line.
 */
using System.Globalization;
using SimpleBlackBox.Core;
using UnityEngine;

namespace SimpleBlackBox.Features
{
    internal struct Sample
    {
        internal float T;            // Time.realtimeSinceStartup
        internal Vector3 Pos;
        internal float UpDot;
        internal float Speed;
        internal float VelY;
        internal float Steering;
        internal bool Brake;
        internal string Gear;
        internal float Rpm;
        internal int Hp;
        internal float Stress;
        internal string StressType;
        internal bool ExtremeStress;
        internal bool Ignition;
        internal bool Magnetted;
        internal int Turbo;          // boosts stored
        internal string Driver;      // null when parked
        internal int DriverHealth;

        /// <summary>
        /// Formats with the invariant culture, so decimals always use a dot whatever the locale.
        /// The stress type is added in parentheses only when it is set, and EXTREME only when
        /// flagged. With no driver, it prints - and 0 hp regardless of DriverHealth.
        /// </summary>
        internal string Line()
        {
            return string.Format(CultureInfo.InvariantCulture,
                "{0:0.0}s pos=({1:0.#},{2:0.#},{3:0.#}) spd={4:0.#} velY={5:0.#} up={6:0.##} steer={7:0.##} brake={8} gear={9} rpm={10:0} hp={11} stress={12:0.##}{13}{14} ign={15} mag={16} turbo={17} driver={18}({19}hp)",
                T, Pos.x, Pos.y, Pos.z, Speed, VelY, UpDot, Steering, Brake ? 1 : 0, Gear, Rpm, Hp, Stress,
                string.IsNullOrEmpty(StressType) ? "" : "(" + StressType + ")", ExtremeStress ? " EXTREME" : "",
                Ignition ? 1 : 0, Magnetted ? 1 : 0, Turbo, Driver ?? "-", Driver == null ? 0 : DriverHealth);
        }
    }
}
