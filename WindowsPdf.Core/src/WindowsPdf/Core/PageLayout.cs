/*
 * Records for an analyzed page: paragraphs of span lines, pictures and links with bounds; derived
 * properties recompute on every access.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WindowsPdf.Core;

public sealed record LayoutLine(
	RectD Bounds,
	double Baseline,
	bool Upright,
	List<LayoutSpan> Spans)
{
	public string Text => string.Concat(Spans.Select(s => s.Text));

	/// <summary>
	/// Takes the size of the longest-text span; ties keep the first, and empty Spans throws.
	/// </summary>
	public double Size => Spans.MaxBy(s => s.Text.Length)!.Size;
}   

public sealed record LayoutParagraph(
	RectD Bounds,
	List<LayoutLine> Lines)
{
}

public sealed record LayoutPicture(
	RectD Bounds,
	RenderedPage Image)
{
}

public sealed record LayoutLink(
	RectD Bounds,
	string Uri)
{
}   

public sealed record PageLayout(
	int Page,
	SizeD Size,
	List<LayoutParagraph> Paragraphs,
	List<LayoutPicture> Pictures,
	List<LayoutLink> Links,
	bool HiddenTextOnly)
{
	public IEnumerable<LayoutLine> Lines => Paragraphs.SelectMany(p => p.Lines);
}   
