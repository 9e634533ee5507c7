using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;

namespace CybeZa.WPF.Controls;

/// <summary>
/// Provides client-side filter infrastructure for WPF DataGrid columns.
///
/// Usage:
///   1. Create a <see cref="GridFilterState"/> instance.
///   2. When the user selects filter values, call <see cref="SetAllowedValues"/> with the
///      allowed display texts for the column identified by its binding path.
///   3. Call <see cref="Matches"/> to determine whether a given data row passes all
///      active filters.
///   4. Call <see cref="GetDistinctValues"/> to populate the filter dropdown with every
///      distinct display value present in the current snapshot.
/// </summary>
/// <remarks>
/// Property resolution uses reflection on first access per row type, then caches
/// the <see cref="PropertyInfo"/> in a static ConcurrentDictionary keyed by
/// (Type, MemberPath).
/// </remarks>
public sealed class GridFilterState
{
    private readonly Dictionary<string, HashSet<string>> _activeFilters = new();
    private static readonly ConcurrentDictionary<(Type Type, string MemberPath), PropertyInfo?> PropertyCache = new();

    /// <summary>
    /// Sets the allowed display texts for a column. Only rows whose resolved display
    /// text matches one of the provided values will pass. Passing null or empty removes
    /// the filter for that column.
    /// </summary>
    public void SetAllowedValues(string memberPath, ISet<string>? allowedValues)
    {
        if (allowedValues == null || allowedValues.Count == 0)
        {
            _activeFilters.Remove(memberPath);
            return;
        }
        // Copied with a case-insensitive comparer, so "Abc" allows "abc". Later changes to the
        // caller's set have no effect.
        _activeFilters[memberPath] = new HashSet<string>(allowedValues, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the currently allowed values for a column, or null if no filter is active.
    /// </summary>
    public IReadOnlySet<string>? GetAllowedValues(string memberPath)
    {
        return _activeFilters.TryGetValue(memberPath, out var values) ? values : null;
    }

    /// <summary>Returns true if any column filter is currently active.</summary>
    public bool HasAnyFilter => _activeFilters.Count > 0;

    /// <summary>Removes all active filters.</summary>
    public void ClearAll() => _activeFilters.Clear();

    /// <summary>
    /// Evaluates whether a data row passes all active filters.
    /// </summary>
    public bool Matches(object row)
    {
        if (_activeFilters.Count == 0) return true;

        foreach (var (memberPath, allowedValues) in _activeFilters)
        {
            var prop = ResolveProperty(row.GetType(), memberPath);
            // A member the row type doesn't have imposes no restriction rather than rejecting the
            // row.
            if (prop == null) continue;

            string displayText = ToDisplayText(prop.GetValue(row));
            // Columns combine as AND; values within one column combine as OR.
            if (!allowedValues.Contains(displayText))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Returns all distinct display values present in the snapshot for a given member path.
    /// Used to populate the filter selector dropdown.
    /// </summary>
    public static List<string> GetDistinctValues(IEnumerable rows, string memberPath)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        PropertyInfo? prop = null;
        bool resolved = false;

        foreach (var row in rows)
        {
            // The property is resolved once, from the first row's type, and reused for every later
            // row. If that type lacks the member, no values are returned at all.
            if (!resolved)
            {
                prop = ResolveProperty(row.GetType(), memberPath);
                resolved = true;
            }
            if (prop == null) continue;

            var value = prop.GetValue(row);
            seen.Add(ToDisplayText(value));
        }

        var result = seen.ToList();
        // The casing first seen is kept.
        result.Sort(StringComparer.CurrentCultureIgnoreCase);
        return result;
    }

    private static PropertyInfo? ResolveProperty(Type type, string memberPath)
    {
        // Missing properties are cached as null too, so a failed lookup is not repeated. The path
        // is looked up as a single property name.
        return PropertyCache.GetOrAdd((type, memberPath), static key => key.Type.GetProperty(key.MemberPath));
    }

    /// <summary>
    /// Converts a nullable value to its filter display string, using the current culture.
    /// </summary>
    private static string ToDisplayText(object? value)
    {
        // Null becomes an empty string, so null cells are filtered under "". Text follows the
        // current culture, so allowed values must come from the same culture to match.
        return Convert.ToString(value, System.Globalization.CultureInfo.CurrentCulture) ?? "";
    }
}
