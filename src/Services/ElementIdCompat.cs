/*
 * Reads an ElementId's number through reflection, trying Value first and then IntegerValue, and
 * narrows it to int with -1 standing for null or unreadable. The nullable and built-in-category
 * helpers build on that single result.
 */
using System.Reflection;
using Autodesk.Revit.DB;

namespace BeldeVel.Services;

// Reads the numeric ElementId value through Value or IntegerValue, whichever the API exposes.
public static class ElementIdCompat
{
    /// <summary>
    /// Each lookup runs once per type and is null when ElementId lacks that property.
    /// </summary>
    private static readonly PropertyInfo? ValueProperty = typeof(ElementId).GetProperty("Value");
    private static readonly PropertyInfo? IntegerValueProperty = typeof(ElementId).GetProperty("IntegerValue");

    public static int GetValue(ElementId? id)
    {
        if (id == null)
            return -1;

        // Try Value first
        if (ValueProperty != null)
        {
            var val = ValueProperty.GetValue(id);
            // The cast keeps only the low 32 bits, so values beyond int range wrap.
            if (val is long longVal)
                return (int)longVal;
            if (val is int intVal)
                return intVal;
        }

        // Fallback to IntegerValue
        if (IntegerValueProperty != null)
        {
            var val = IntegerValueProperty.GetValue(id);
            if (val is int intVal)
                return intVal;
            if (val is long longVal)
                return (int)longVal;
        }

        return -1;
    }

    public static int? GetNullableValue(ElementId? id)
    {
        var value = GetValue(id);
        // An id whose real value is -1, such as InvalidElementId, also maps to null here.
        return value == -1 ? (int?)null : value;
    }

    public static bool TryGetBuiltInCategory(Category? category, out BuiltInCategory builtInCategory)
    {
        builtInCategory = default;

        if (category == null)
            return false;

        var intValue = GetValue(category.Id);

        if (intValue == -1)
            return false;

        // Any readable id other than -1 is cast without checking that BuiltInCategory defines that
        // value.
        builtInCategory = (BuiltInCategory)intValue;
        return true;
    }
}
