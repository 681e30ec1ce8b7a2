using System.Collections.Generic;

namespace WindowsPdf.Core;

/// <summary>An outline entry with its target page and child entries.</summary>
public sealed record BookmarkNode(string Title, int PageIndex, List<BookmarkNode> Children);
