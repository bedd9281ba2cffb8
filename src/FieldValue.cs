/// <summary>
/// Empty internal class that declares no fields, properties or methods.
/// </summary>
internal class FieldValue
{
}
