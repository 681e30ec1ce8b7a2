namespace WindowsPdf.Core;

/// <summary>One embedded file: its index, name and size.</summary>
public sealed record PdfAttachment(int Index, string Name, int Size);
