/*
 * Converts values from ETABS unit systems or free-text unit labels into factors relative to kip,
 * ft and kip-ft. Each integer system code maps through a fixed table to a force unit and a length
 * unit. Per-unit factors to kip and to ft are looked up separately, and a moment factor is their
 * product. Label parsing trims and lower-cases its input and returns null for anything it does not
 * recognise. Code lookups fall back to the kip/ft system when the code is unknown.
 */
using System;
using System.Text.RegularExpressions;

namespace EtabsWebBridge
{
    /// <summary>
    /// Single-source unit conversion for force, length and moment values
    /// across the ETABS eUnits systems, expressed relative to kip and ft.
    /// </summary>
    public static class UnitConversion
    {
        private enum Force
        {
            Lb,
            Kip,
            N,
            KN,
            Kgf,
            Tonf,
        }

        private enum Length
        {
            In,
            Ft,
            Mm,
            Cm,
            M,
        }

        private record UnitSystem(int Code, Force Force, Length Length);

        /// <summary>
        /// Both LabelsFor and FactorsFor fall back to Systems[3], the code 4 kip/ft entry.
        /// Reordering this array would silently change that default.
        /// </summary>
        private static readonly UnitSystem[] Systems =
        {
            new(1, Force.Lb, Length.In),
            new(2, Force.Lb, Length.Ft),
            new(3, Force.Kip, Length.In),
            new(4, Force.Kip, Length.Ft),
            new(5, Force.KN, Length.Mm),
            new(6, Force.KN, Length.M),
            new(7, Force.Kgf, Length.Mm),
            new(8, Force.Kgf, Length.M),
            new(9, Force.N, Length.Mm),
            new(10, Force.N, Length.M),
            new(11, Force.Tonf, Length.Mm),
            new(12, Force.Tonf, Length.M),
            new(13, Force.KN, Length.Cm),
            new(14, Force.Kgf, Length.Cm),
        };

        /// <summary>
        /// Multiplying a value in the given unit by this factor gives kips. For example, 10 kN ×
        /// 0.224809 ≈ 2.248 kip.
        /// </summary>
        private static double ForceToKip(Force f) => f switch
        {
            Force.Lb => 0.001,
            Force.Kip => 1.0,
            Force.N => 0.000224809,
            Force.KN => 0.224809,
            Force.Kgf => 0.00220462,
            Force.Tonf => 2.20462,
            _ => 1.0,
        };

        /// <summary>
        /// Multiplying a length by this factor gives feet. For example, 2 m × 3.28084 ≈ 6.562 ft.
        /// </summary>
        private static double LengthToFt(Length l) => l switch
        {
            Length.In => 1.0 / 12.0,
            Length.Ft => 1.0,
            Length.Mm => 0.00328084,
            Length.Cm => 0.0328084,
            Length.M => 3.28084,
            _ => 1.0,
        };

        /// <summary>
        /// Callers must pass a trimmed, lower-cased label, so "N" and "kN" only match here as "n"
        /// and "kn".
        /// </summary>
        private static Force? ForceFromLabel(string s) =>
            s switch
            {
                "lb" or "lbf" => Force.Lb,
                "kip" or "kips" => Force.Kip,
                "n" => Force.N,
                "kn" => Force.KN,
                "kgf" => Force.Kgf,
                "tonf" => Force.Tonf,
                _ => null,
            };

        private static Length? LengthFromLabel(string s) =>
            s switch
            {
                "in" => Length.In,
                "ft" => Length.Ft,
                "mm" => Length.Mm,
                "cm" => Length.Cm,
                "m" => Length.M,
                _ => null,
            };

        /// <summary>
        /// A null label becomes an empty string, which matches no unit and yields null.
        /// </summary>
        public static double? ForceToKipFromLabel(string label) =>
            ForceFromLabel((label ?? "").Trim().ToLowerInvariant()) is { } f ? ForceToKip(f) : null;

        public static double? LengthToFtFromLabel(string label) =>
            LengthFromLabel((label ?? "").Trim().ToLowerInvariant()) is { } l ? LengthToFt(l) : null;

        public static double? MomentToKipFtFromLabel(string label)
        {
            // The pattern takes a force word, an optional space, one separator (hyphen, middle
            // dot, asterisk or period) and a length word. For example, "kN-m" splits into "kn" and
            // "m", giving 0.224809 × 3.28084 ≈ 0.73756. "kip ft" fails because it has no
            // separator.
            var m = Regex.Match(
                (label ?? "").Trim().ToLowerInvariant(),
                @"^([a-z]+)\s*[-·*.]\s*([a-z]+)$");
            if (!m.Success) return null;

            var f = ForceFromLabel(m.Groups[1].Value);
            var l = LengthFromLabel(m.Groups[2].Value);
            // If either word is not a known unit, the whole label is rejected.
            if (f is null || l is null) return null;
            return ForceToKip(f.Value) * LengthToFt(l.Value);
        }

        /// <summary>
        /// Canonical force/length labels for an eUnits code (e.g. "kip", "ft").
        /// </summary>
        public static (string ForceLabel, string LengthLabel) LabelsFor(int eUnitsCode)
        {
            // An unknown code yields the kip/ft labels rather than an error. The "N" and "kN"
            // forms still parse back through the lower-casing label methods.
            var u = Array.Find(Systems, s => s.Code == eUnitsCode) ?? Systems[3];
            var force = u.Force switch
            {
                Force.Lb => "lb",
                Force.Kip => "kip",
                Force.N => "N",
                Force.KN => "kN",
                Force.Kgf => "kgf",
                Force.Tonf => "tonf",
                _ => "kip",
            };
            var length = u.Length switch
            {
                Length.In => "in",
                Length.Ft => "ft",
                Length.Mm => "mm",
                Length.Cm => "cm",
                Length.M => "m",
                _ => "ft",
            };
            return (force, length);
        }

        /// <summary>
        /// Multiplicative factors for the given eUnits code: force to kip,
        /// moment to kip-ft and length to ft.
        /// </summary>
        public static (double Force, double Moment, double Length) FactorsFor(int eUnitsCode)
        {
            // Uses the same kip/ft fallback for unknown codes as LabelsFor, so labels and factors
            // stay consistent.
            var u = Array.Find(Systems, s => s.Code == eUnitsCode) ?? Systems[3];
            var fk = ForceToKip(u.Force);
            var lf = LengthToFt(u.Length);
            // For code 6 (kN, m): force 0.224809, moment 0.224809 × 3.28084 ≈ 0.73756, length
            // 3.28084.
            return (fk, fk * lf, lf);
        }
    }
}
