/*
 * Reads every public instance field declared directly on FieldReader and yields each value cast to
 * FieldValue, in reflection order.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Reflection;

internal sealed class FieldReader
{

    public IEnumerable<FieldValue> GetFieldValues()
    {
        var fields = typeof(FieldReader).GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public);
        foreach (var field in fields)
        {
            yield return (FieldValue)field.GetValue(this);
        }
    }
}
