/*
 * Holds one page link's bounds, URI, target page and source annotation; FromText derives only from
 * the index's sign.
 */
using System;

namespace WindowsPdf.Core;

/// <summary>A web link on a page. <see cref="AnnotationIndex"/> is the
/// index of the link annotation it came from, or negative if it was
/// found in the page's text.</summary>
public sealed record PageLink(
	RectD Bounds,
	string Uri,
	int TargetPage,
	int AnnotationIndex)
{
	public bool FromText => AnnotationIndex < 0;
}
