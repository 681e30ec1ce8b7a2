namespace WindowsPdf.App;

/// <summary>Describes an input field: key, label, default value, kind and choices.</summary>
internal sealed record Field(string Key, string Label, string Default = "",
                             FieldKind Kind = FieldKind.Text, params string[]? Options);
