/*
 * Writes footing soil springs to base joints after validating the request and getting consent
 * through the supplied confirm callback. Write checks units, joint count, stiffness values and
 * duplicate names, then builds a summary for the question. Only after approval does it unlock the
 * model, switch the present units to kip-in, and for each joint resolve its name, assign a coupled
 * or six-value spring and release UZ, RX and RY. A finally block restores the earlier units only
 * if this call changed them. Problems with individual joints become notes in the result rather
 * than exceptions.
 */
using System.Globalization;

namespace EtabsWebBridge;

public sealed class FootingSprings(CSiAPIv1.cSapModel sapModel)
{
    /// <summary>Base joints in one write.</summary>
    public const int MaxJoints = 2000;

    /// <summary>
    /// Compared with the integer units code read from the model; when they match, the units are
    /// neither changed nor restored.
    /// </summary>
    private const int KipIn = 3;

    private readonly CSiAPIv1.cSapModel m = sapModel;

    /// <summary>
    /// Checks the request, then, if <paramref name="confirm"/> agrees to the question put to it,
    /// changes the model. The question is asked before the model is unlocked, so a refusal costs nothing.
    /// </summary>
    public FootingSpringsResultDto Write(FootingSpringsWriteDto req, string origin, Func<string, bool> confirm)
    {
        // These are kip and inch; refuse anything else rather than write kilonewtons into the model.
        if (!string.Equals(req.Units ?? "", "kip-in", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException($"Send the springs in \"kip-in\", not \"{req.Units}\".");

        // Blank joint names are dropped before counting, so a request holding only blanks fails as
        // having no joints.
        var joints = (req.Joints ?? []).Where(j => !string.IsNullOrWhiteSpace(j.Joint)).ToList();
        if (joints.Count == 0) throw new ArgumentException("Name a joint to give a spring.");
        if (joints.Count > MaxJoints) throw new ArgumentException($"At most {MaxJoints} joints in one write.");

        // Every check finishes before confirm is called, so the user is never asked about a
        // request that would be rejected; Kz must be strictly positive because Coupled scales its
        // thresholds by it.
        foreach (var j in joints)
        {
            double[] v = [j.Kz, j.Krx, j.Kry, j.Kzrx, j.Kzry, j.Krxry];
            if (v.Any(x => double.IsNaN(x) || double.IsInfinity(x))) throw new ArgumentException($"{j.Joint}: a stiffness that isn't a number.");
            if (!(j.Kz > 0) || j.Krx < 0 || j.Kry < 0) throw new ArgumentException($"{j.Joint}: Kz must be positive, and Krx, Kry not negative.");
        }

        // Names are compared ordinally, so "A1" and "a1" count as different joints.
        var dupe = joints.GroupBy(j => j.Joint, StringComparer.Ordinal).FirstOrDefault(g => g.Count() > 1);
        if (dupe != null) throw new ArgumentException($"Joint {dupe.Key} is named twice.");

        // At most 12 joints are listed; with 15, the question shows 12 lines and adds "… and 3
        // more".
        var preview = string.Join("\n", joints.Take(12).Select(j =>
            $"  {(string.IsNullOrWhiteSpace(j.Support) ? "" : $"{j.Support}, ")}joint {j.Joint}: Kz {Ef(j.Kz)} kip/in, Krx {Ef(j.Krx)}, Kry {Ef(j.Kry)} kip·in/rad{(Coupled(j) ? ", coupled" : "")}"));
        var rest = joints.Count <= 12 ? "" : $"\n  … and {joints.Count - 12} more";
        var question =
            $"{(string.IsNullOrWhiteSpace(origin) ? "A web page" : origin)} asks to put the footings into the model open in ETABS as soil springs, at {joints.Count} base joint{(joints.Count == 1 ? "" : "s")}:\n\n{preview}{rest}\n\n" +
            "Each joint's UZ, RX and RY restraints are released and replaced by the spring (UX, UY and RZ stay as drawn); a spring the joint already has is replaced. ETABS unlocks the model to change it, which deletes its analysis results: run the analysis again afterwards.\n\nWrite them?";

        var result = new FootingSpringsResultDto();
        // On refusal the model is untouched: there is no unlock and no unit change.
        if (!confirm(question))
        {
            result.Cancelled = true;
            result.Notes.Add("Declined in the bridge window: nothing was written.");
            return result;
        }

        // A failed unlock is noted but not fatal; the per-joint calls then report their own
        // failures.
        try { if (m.GetModelIsLocked()) m.SetModelIsLocked(false); }
        catch (Exception e) { result.Notes.Add($"The model couldn't be unlocked ({e.GetBaseException().Message}); the writes below may fail."); }

        int units;
        // The units must be known before any change, because the finally block uses this value to
        // put them back.
        try { units = (int)m.GetPresentUnits(); }
        catch (Exception e) { throw new InvalidOperationException($"The model's units couldn't be read ({e.GetBaseException().Message}), so nothing was written."); }
        bool set = false;
        try
        {
            // set is true only when the units differed and the change succeeded. A model already
            // in kip-in leaves set false, so nothing is restored afterwards.
            set = units != KipIn && m.SetPresentUnits(CSiAPIv1.eUnits.kip_in_F) == 0;
            if (units != KipIn && !set) throw new InvalidOperationException("The model's units couldn't be set to kip-in for the write, so nothing was written.");

            var eccentric = 0;
            // Each joint is handled on its own: an unknown joint or a refused spring adds a note
            // and moves on. Written therefore lists exactly the joints that got both a spring and
            // the release.
            foreach (var j in joints)
            {
                var point = Resolve(j.Joint);
                if (point == null) { result.Notes.Add($"{Who(j)}: no such joint in the model — left out."); continue; }

                var coupled = false;
                if (Coupled(j))
                {
                    // A refused coupling is counted so that one summary note can follow the loop.
                    coupled = SetCoupled(point, j);
                    if (!coupled) eccentric++;
                }

                // The typed 6-value spring carries no off-diagonal terms, so where they matter
                // PointObj.SetSpringCoupled is used instead; if the model refuses the coupling, the
                // 6-value spring is put, so the joint still gets a spring.
                if (!coupled)
                {
                    // The order is UX, UY, UZ, RX, RY, RZ, with only Kz, Krx and Kry set.
                    double[] spring = [0, 0, j.Kz, j.Krx, j.Kry, 0];
                    var ret = m.PointObj.SetSpring(point, ref spring, CSiAPIv1.eItemType.Objects, false, true);
                    if (ret != 0) { result.Notes.Add($"{Who(j)}: PointObj.SetSpring returned {ret} — left as it was."); continue; }
                }

                // A spring releases only what it models, and for a footing that is vertical and the two
                // in-plane rotations. UX, UY and RZ stay exactly as drawn, restrained where unread.
                bool[] restraint = [];
                if (m.PointObj.GetRestraint(point, ref restraint) != 0 || restraint is not { Length: 6 }) restraint = [true, true, false, false, false, true];
                restraint[2] = restraint[3] = restraint[4] = false;
                // A failed release adds a note, and the joint stays out of Written because its
                // spring now sits on a joint that is still fixed.
                var rr = m.PointObj.SetRestraint(point, ref restraint, CSiAPIv1.eItemType.Objects);
                if (rr != 0) result.Notes.Add($"{Who(j)}: PointObj.SetRestraint returned {rr} — the spring is assigned but the joint is still restrained: release its UZ, RX and RY by hand.");
                else result.Written.Add(new FootingSpringWrittenDto { Joint = point, Support = j.Support ?? "", Coupled = coupled });
            }

            if (eccentric > 0) result.Notes.Add($"{eccentric} eccentric footing{(eccentric == 1 ? "'s" : "s'")} coupling couldn't be written (PointObj.SetSpringCoupled), so {(eccentric == 1 ? "it was" : "they were")} written uncoupled: Kz, Krx and Kry about the joint, without the terms that tie them.");
        }
        finally
        {
            if (set)
            {
                // Casts the saved integer back to the enum, restoring the value read before the
                // write.
                try { m.SetPresentUnits((CSiAPIv1.eUnits)units); }
                catch (Exception e) { result.Notes.Add($"The model's units couldn't be put back ({e.GetBaseException().Message}): it is in kip-in now."); }
            }
        }

        // A failed redraw is ignored because the writes have already happened.
        try { m.View.RefreshView(0, false); } catch { }
        return result;
    }

    private static string Who(FootingSpringJointDto j) => string.IsNullOrWhiteSpace(j.Support) ? "Joint " + j.Joint : j.Support + " (joint " + j.Joint + ")";

    /// <summary>
    /// A term counts as coupling only when it exceeds a billionth of its reference stiffness, so Kz
    /// = 1000 ignores |Kzrx| up to 1e-6. Krxry is measured against the larger of Krx and Kry, so
    /// when both are zero any nonzero Krxry counts.
    /// </summary>
    private static bool Coupled(FootingSpringJointDto j) =>
        Math.Abs(j.Kzrx) > 1e-9 * j.Kz || Math.Abs(j.Kzry) > 1e-9 * j.Kz || Math.Abs(j.Krxry) > 1e-9 * Math.Max(j.Krx, j.Kry);

    /// <summary>The joint as the model has it: its unique name if the model knows it, otherwise a
    /// "story/label" pair looked up with GetNameFromLabel; null if neither is found.</summary>
    private string? Resolve(string joint)
    {
        double x = 0, y = 0, z = 0;
        // A name the model can locate is taken to be its unique name as given.
        if (m.PointObj.GetCoordCartesian(joint, ref x, ref y, ref z, "Global") == 0) return joint;
        // Splitting at the last slash turns "Base/12" into story "Base" and label "12"; a slash at
        // the start or end returns null.
        var slash = joint.LastIndexOf('/');
        if (slash <= 0 || slash == joint.Length - 1) return null;
        var name = "";
        try
        {
            return m.PointObj.GetNameFromLabel(joint[(slash + 1)..], joint[..slash], ref name) == 0 && !string.IsNullOrWhiteSpace(name) ? name : null;
        }
        catch { return null; }
    }

    /// <summary>Writes the footing as a 21-value coupled spring; false if ETABS refuses it.</summary>
    private bool SetCoupled(string name, FootingSpringJointDto j)
    {
        // The 21 values fill the upper triangle of the symmetric 6x6 matrix column by column.
        // Index 5 is UZ-UZ, 9 is RX-RX and 14 is RY-RY, while 8, 12 and 13 hold the UZ-RX, UZ-RY
        // and RX-RY terms; the rest stay zero.
        var k = new double[21];
        k[5] = j.Kz;
        k[8] = j.Kzrx;
        k[9] = j.Krx;
        k[12] = j.Kzry;
        k[13] = j.Krxry;
        k[14] = j.Kry;
        try { return m.PointObj.SetSpringCoupled(name, ref k, CSiAPIv1.eItemType.Objects, false, true) == 0; }
        catch { return false; }
    }

    /// <summary>
    /// Up to three decimals in the invariant culture, so 1234.5678 prints as 1234.568 and 50 as 50.
    /// </summary>
    internal static string Ef(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
}
