/*
 * An immutable record of one form field's design. Only the kind and name are set at construction.
 * Every other setting is optional through init, defaulting to empty text, false, zero, an empty
 * option list or the "yyyy-MM-dd" date pattern.
 */
using System.Text.Json;

namespace WindowsPdf.Core;

/// <summary>
/// One field on a designed sheet - the facts the dialog collects plus where
/// the user dropped it. Only Name (when exports must match a spreadsheet or
/// database) and Value are worth typing for most fields.
/// </summary>
public sealed record FieldDesign(NewFieldKind Kind, string Name)
{
    public string Value { get; init; } = "";
    public bool Required { get; init; }
    public bool ReadOnly { get; init; }
    public bool Multiline { get; init; }
    public int MaxLength { get; init; }                 // 0 = unlimited
    public IReadOnlyList<string> Options { get; init; } = [];  // Dropdown/List entries
    public string Choice { get; init; } = "";           // Checkbox on-state
    public string Hint { get; init; } = "";             // tooltip / alt text
    public string DateFormat { get; init; } = "yyyy-MM-dd";
}
