using System;

namespace WindowsPdf.Core;

/// <summary>A web address found in text: where it starts, its length and its URI.</summary>
public readonly record struct WebAddress(int Start, int Length, string Uri);
