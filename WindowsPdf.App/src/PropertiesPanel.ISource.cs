/*
 * Defines the source the properties panel edits through: it exposes the current element
 * properties, says whether the item is new, and accepts changes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using WindowsPdf.Core;
using Orientation = Avalonia.Layout.Orientation;

namespace WindowsPdf.App;

/// <summary>A live property editor for the current selection.</summary>
internal sealed partial class PropertiesPanel : Border
{
    /// <summary>What the panel edits: its current properties, and how to change them.</summary>
    private interface ISource
    {
        ElementProps Props { get; }
        bool IsNew { get; }
        /// <summary>
        /// Takes a function from the current properties to their replacement, not a finished value,
        /// so each change is built from the latest state.
        /// </summary>
        void Change(Func<ElementProps, ElementProps> change, string coalesce);
    }
}
