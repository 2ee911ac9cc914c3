using System;
using System.Collections.Generic;
using System.Linq;
using CSiAPIv1;

namespace EtabsWebBridge;

/// <summary>
///     Reads ETABS's story results. Three questions every story-level check
///     starts with: story weight, story shear, and how much the building
///     drifts per story — each read from the one place ETABS publishes them,
///     the database-table API.
/// <list type="bullet">
///         <item>
///             <description>
///                 <b>Story Definitions</b> — each story's elevation and
///                 height.
///             </description>
///         </item>
///         <item>
///             <description>
///                 <b>Story Forces</b> — per story, per combination: the
///                 forces ETABS reports at each story.
///             </description>
///         </item>
///         <item>
///             <description>
///                 <b>Diaphragm Center Of Mass Displacements</b> (else
///                 <b>Story Max Over Avg Drifts</b>, else <b>Story Drifts</b>)
///                 — the displacements the drift ratios come from.
///             </description>
///         </item>
///     </list>
/// <para>
///     Tables come back in the model's own units, packed flat with a name
///     and unit per column.
/// </para>
/// <para>
///     Pure observation: the table-display selections (which cases and
///     combinations are shown) are put back exactly as they were, and
///     nothing is run or saved.
/// </para>
/// </summary>
public sealed class StoryResultsReader(cSapModel sapModel)
{
    /// <summary>Per story: elevation and height — the drift datum.</summary>
    public const string StoryDefinitions = "Story Definitions";

    /// <summary>Per story, per case or combination: weight, shear, overturning.</summary>
    public const string StoryForces = "Story Forces";

    /// <summary>The cleanest drift source: point displacements at the diaphragm masters.</summary>
    public const string CenterOfMass = "Diaphragm Center Of Mass Displacements";

    /// <summary>Averaged displacement over drift per story — the second choice.</summary>
    public const string AverageDrifts = "Story Max Over Avg Drifts";

    /// <summary>Per-point drift, the fallback when the two above aren't there.</summary>
    public const string StoryDrifts = "Story Drifts";

    /// <summary>Bounds how many tables one request reads.</summary>
    public const int MaxTables = 12;

    /// <summary>
    ///     Story definitions, story forces and the best drift table there is,
    ///     for the given combinations (or every combination when none are given).
    /// </summary>
    public StoryResultsDto GetStoryResults(IReadOnlyCollection<string> cases)
    {
        // The reply always comes back, even with no units; a failure here only adds a note and
        // leaves Units unset.
        var dto = new StoryResultsDto();
        try
        {
            // Unit labels are looked up from the model's present units, so they follow whatever
            // the user has set in ETABS at the time of the call.
            var (force, length) = UnitConversion.LabelsFor((int)sapModel.GetPresentUnits());
            dto.Units = new StoryUnitsDto { Force = force, Length = length };
        }
        catch (Exception ex)
        {
            dto.Notes.Add("The model's units couldn't be read (" + ex.GetBaseException().Message
                          + "); each table's own units are used.");
        }

        // Tables are listed once and reused for every lookup below, so each name is matched
        // against the same list.
        var tables = AllTables();
        // Story definitions don't depend on the chosen combinations, so they are read before the
        // selection is touched and the restore isn't needed for them.
        AddTable(dto, tables, StoryDefinitions);

        // An empty or null list means every combination; with no combinations the read still runs,
        // and the force and drift tables are expected to come back empty.
        var modelCombos = ListCombos();
        var combos = cases != null && cases.Count > 0 ? cases.ToArray() : modelCombos;
        if (combos.Length == 0)
        {
            dto.Notes.Add("The model has no load combinations, so there are no story forces or drifts to read.");
        }

        // The current selection is captured before Select changes it, so the finally block can put
        // the user's view back even if a read throws.
        var restore = Selection();
        try
        {
            // Only the model's combinations among those: a load case or unknown name would make the
            // setter refuse them all.
            Select(modelCombos.Where(c => combos.Contains(c, StringComparer.OrdinalIgnoreCase)).ToArray(), cases);
            AddTable(dto, tables, StoryForces);
            // Short-circuit order sets the preference: the first drift table that returns rows
            // wins and the later ones are never read.
            if (!AddTable(dto, tables, CenterOfMass)
                && !AddTable(dto, tables, AverageDrifts)
                && !AddTable(dto, tables, StoryDrifts))
            {
                dto.Notes.Add("No story drifts came back (Diaphragm Center Of Mass Displacements, Story Max Over Avg Drifts or Story Drifts). Run the analysis, then read again.");
            }
        }
        finally
        {
            restore();
        }

        // Checked after the restore so the note is added whether the forces table was missing,
        // empty or threw.
        if (!dto.Tables.Any(t => t.Name == StoryForces))
        {
            dto.Notes.Add("No story forces came back. Run the analysis, then read again.");
        }

        return dto;
    }

    /// <summary>
    ///     The named tables, for the given cases and combinations (or all of
    ///     them when none are given), at most <see cref="MaxTables"/> of them.
    /// </summary>
    public StoryResultsDto GetStoryTables(IReadOnlyCollection<string> names, IReadOnlyCollection<string> cases)
    {
        var dto = new StoryResultsDto();
        try
        {
            var (force, length) = UnitConversion.LabelsFor((int)sapModel.GetPresentUnits());
            dto.Units = new StoryUnitsDto { Force = force, Length = length };
        }
        catch (Exception ex)
        {
            dto.Notes.Add("The model's units couldn't be read (" + ex.GetBaseException().Message
                          + "); each table's own units are used.");
        }

        var tables = AllTables();
        // Both lists are read from the model so the names given can be sorted into combinations
        // and load cases; a name can land in both.
        var allCombos = ListCombos();
        var allCases = ListCases();
        string[] combos;
        string[] loadCases;
        if (cases != null && cases.Count > 0)
        {
            // Names are matched case-insensitively but kept in the model's spelling and order,
            // since that is what the display setters are handed.
            combos = allCombos.Where(c => cases.Contains(c, StringComparer.OrdinalIgnoreCase)).ToArray();
            loadCases = allCases.Where(c => cases.Contains(c, StringComparer.OrdinalIgnoreCase)).ToArray();
            var unknown = cases.Where(c => !combos.Contains(c, StringComparer.OrdinalIgnoreCase)
                                           && !loadCases.Contains(c, StringComparer.OrdinalIgnoreCase))
                .ToArray();
            if (unknown.Length != 0)
            {
                dto.Notes.Add("Not a load case or combination in this model: " + string.Join(", ", unknown) + ".");
            }
        }
        else
        {
            combos = allCombos;
            loadCases = allCases;
        }

        // Setting an empty selection still runs below, so the tables are read with nothing shown
        // rather than with the user's earlier view.
        if (combos.Length == 0 && loadCases.Length == 0)
        {
            dto.Notes.Add("No load cases or combinations to read, so the results tables will be empty.");
        }

        var restore = Selection();
        try
        {
            // A copy of the reference goes to the ref call so the setter can't replace the local
            // array.
            var shownCombos = combos;
            try
            {
                sapModel.DatabaseTables.SetLoadCombinationsSelectedForDisplay(ref shownCombos);
            }
            catch
            {
                // The table is still read with whatever is selected.
            }

            var shownCases = loadCases;
            try
            {
                sapModel.DatabaseTables.SetLoadCasesSelectedForDisplay(ref shownCases);
            }
            catch
            {
                // Same as above.
            }

            // Duplicates are dropped before the cap, so "a", "A" and "b" count as two of the
            // MaxTables reads.
            foreach (var name in names.Distinct(StringComparer.OrdinalIgnoreCase).Take(MaxTables))
            {
                // AddTable already writes a note naming the table when it throws; this skips a
                // second note for the same name.
                if (!AddTable(dto, tables, name) && !dto.Notes.Any(n => n.Contains("\"" + name + "\"")))
                {
                    dto.Notes.Add("ETABS's \"" + name + "\" table came back empty. Run the analysis (and, for a diaphragm table, assign diaphragms), then read again.");
                }
            }
        }
        finally
        {
            restore();
        }

        return dto;
    }

    /// <summary>Reads one table into the reply; false when it came back empty.</summary>
    private bool AddTable(StoryResultsDto dto, (string key, string display)[] tables, string name)
    {
        // An unmatched name falls through as given, so the read is still tried and comes back
        // empty rather than failing here.
        var key = FindTable(tables, name);
        try
        {
            var units = FieldUnits(key);
            // The "All" group is tried first and the empty group second; the first group that
            // yields rows is the one kept.
            foreach (var group in new[] { "All", "" })
            {
                string[] fieldKeys = [];
                string[] fields = [];
                string[] data = [];
                var version = 0;
                var records = 0;
                var ret = sapModel.DatabaseTables.GetTableForDisplayArray(key, ref fieldKeys, group, ref version,
                    ref fields, ref records, ref data);
                // Data is a flat row-major array; the length check makes sure every row can be
                // sliced in full. For example, 3 records of 4 fields need at least 12 cells.
                if (ret == 0 && records > 0 && fields != null && fields.Length != 0
                    && data != null && data.Length >= records * fields.Length)
                {
                    var width = fields.Length;
                    var table = new StoryTableDto
                    {
                        Name = name,
                        Fields = fields,
                        Units = fields.Select(f => units.TryGetValue(f, out var unit) ? unit : "").ToArray(),
                    };
                    for (var row = 0; row < records; row++)
                    {
                        // Nulls are turned into empty strings so every row has exactly one string
                        // per field.
                        table.Rows.Add(data.Skip(row * width).Take(width).Select(c => c ?? "").ToArray());
                    }

                    dto.Tables.Add(table);
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            dto.Notes.Add($"ETABS's \"{name}\" table couldn't be read ({ex.GetBaseException().Message}).");
        }

        return false;
    }

    /// <summary>Every table the model offers: its key and its display name.</summary>
    private (string key, string display)[] AllTables()
    {
        try
        {
            var number = 0;
            string[] keys = [];
            string[] names = [];
            var types = Array.Empty<int>();
            var import = Array.Empty<bool>();
            var ret = sapModel.DatabaseTables.GetAllTables(ref number, ref keys, ref names, ref types, ref import);
            if (ret == 0 && keys != null)
            {
                // A name missing for a key becomes empty, so that entry can still be matched by
                // its key.
                return keys.Select((k, i) => (k ?? "", names != null && i < names.Length ? names[i] ?? "" : ""))
                    .ToArray();
            }
        }
        catch
        {
            // Best-effort, like the rest of the bridge: nothing listed is
            // better than a crash; the caller reports an empty table with its note.
        }

        return [];
    }

    /// <summary>The model's load combinations, in ETABS's own order.</summary>
    private string[] ListCombos()
    {
        var number = 0;
        string[] names = [];
        try
        {
            var ret = sapModel.RespCombo.GetNameList(ref number, ref names);
            if (ret == 0 && names != null)
            {
                // Blank names are dropped so they never reach the display setters or the name
                // matching.
                return Array.FindAll(names, s => !string.IsNullOrWhiteSpace(s));
            }
        }
        catch
        {
            // Same stance as AllTables.
        }

        return [];
    }

    /// <summary>The model's load cases, in ETABS's own order.</summary>
    private string[] ListCases()
    {
        var number = 0;
        string[] names = [];
        try
        {
            var ret = sapModel.LoadCases.GetNameList(ref number, ref names);
            if (ret == 0 && names != null)
            {
                return Array.FindAll(names, s => !string.IsNullOrWhiteSpace(s));
            }
        }
        catch
        {
            // Same stance as AllTables.
        }

        return [];
    }

    /// <summary>
    ///     Shows the given combinations, and of the load cases only those that
    ///     were asked for by name.
    /// </summary>
    private void Select(string[] combos, IReadOnlyCollection<string> asked)
    {
        var shownCombos = combos;
        // Unlike the setters in GetStoryTables, this call isn't guarded; a throw here goes to the
        // caller's finally, which still restores the selection.
        sapModel.DatabaseTables.SetLoadCombinationsSelectedForDisplay(ref shownCombos);

        // With no names asked for, no load cases are shown at all, so only combination results
        // appear in the story tables.
        string[] shownCases = [];
        if (asked != null && asked.Count > 0)
        {
            var number = 0;
            string[] names = [];
            try
            {
                if (sapModel.LoadCases.GetNameList(ref number, ref names) == 0 && names != null)
                {
                    shownCases = names.Where(c => asked.Contains(c, StringComparer.OrdinalIgnoreCase)).ToArray();
                }
            }
            catch
            {
                // No cases shown then.
            }
        }

        try
        {
            sapModel.DatabaseTables.SetLoadCasesSelectedForDisplay(ref shownCases);
        }
        catch
        {
            // Same as above.
        }
    }

    /// <summary>Notes the current display selection; the action puts it back.</summary>
    private Action Selection()
    {
        // Null means "couldn't read", and in that case the restore leaves that selection alone; an
        // empty array means "nothing was selected" and is written back as such.
        string[] combos = null;
        string[] cases = null;
        try
        {
            var number = 0;
            string[] names = [];
            if (sapModel.DatabaseTables.GetLoadCombinationsSelectedForDisplay(ref number, ref names) == 0)
            {
                combos = names ?? [];
            }
        }
        catch
        {
            // Nothing to put back then.
        }

        try
        {
            var number = 0;
            string[] names = [];
            if (sapModel.DatabaseTables.GetLoadCasesSelectedForDisplay(ref number, ref names) == 0)
            {
                cases = names ?? [];
            }
        }
        catch
        {
            // Nothing to put back then.
        }

        return () =>
        {
            try
            {
                if (combos != null)
                {
                    sapModel.DatabaseTables.SetLoadCombinationsSelectedForDisplay(ref combos);
                }
            }
            catch
            {
                // Best-effort restore.
            }

            try
            {
                if (cases != null)
                {
                    sapModel.DatabaseTables.SetLoadCasesSelectedForDisplay(ref cases);
                }
            }
            catch
            {
                // Best-effort restore.
            }
        };
    }

    /// <summary>Each field of a table with its unit label.</summary>
    private Dictionary<string, string> FieldUnits(string table)
    {
        // Keys are looked up case-insensitively, so a field whose case differs from its key still
        // gets its unit label.
        var units = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var version = 0;
            var number = 0;
            string[] fieldKeys = [];
            string[] fieldNames = [];
            string[] descriptions = [];
            string[] unitLabels = [];
            var importable = Array.Empty<bool>();
            var ret = sapModel.DatabaseTables.GetAllFieldsInTable(table, ref version, ref number, ref fieldKeys,
                ref fieldNames, ref descriptions, ref unitLabels, ref importable);
            if (ret == 0 && fieldKeys != null && unitLabels != null)
            {
                for (var i = 0; i < fieldKeys.Length && i < unitLabels.Length; i++)
                {
                    if (!string.IsNullOrWhiteSpace(fieldKeys[i]))
                    {
                        units[fieldKeys[i]] = unitLabels[i] ?? "";
                    }
                }
            }
        }
        catch
        {
            // No units then; the table is still read.
        }

        return units;
    }

    /// <summary>The table's own name for it, or the address as given when there isn't one.</summary>
    public static string FindTable(
        (string key, string display)[] tables,
        string name
    )
    {
        foreach (var (key, display) in tables)
        {
            if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(display, name, StringComparison.OrdinalIgnoreCase))
            {
                return key;
            }
        }

        // "story forces" → "Story Force Output": the words, in any order.
        var words = name.ToLowerInvariant()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        foreach (var (key, display) in tables)
        {
            var text = (key + " " + display).ToLowerInvariant();
            if (words.All(text.Contains))
            {
                return key;
            }
        }

        // When nothing matches, the name is returned as is, so the caller still passes it to ETABS
        // as a table key.
        return name;
    }
}
