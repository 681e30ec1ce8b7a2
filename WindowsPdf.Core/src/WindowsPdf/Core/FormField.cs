namespace WindowsPdf.Core;

/// <summary>One readable form field.</summary>
public sealed record FormField(
    int Page, int Index, FormFieldKind Kind, string Name, string Value, RectD Bounds,
    bool Checked, bool ReadOnly, bool Multiline, IReadOnlyList<string> Options)
{
    /// <summary>The field's date format.</summary>
    public string DateFormat { get; init; }

    /// <summary>True when the field is marked required.</summary>
    public bool Required { get; init; }

    /// <summary>The field's MaxLen character limit, or 0 when the field has none.</summary>
    public int MaxLength { get; init; }

    /// <summary>The field's placeholder hint, or empty when none is set.</summary>
    public string Hint { get; init; } = "";
}
