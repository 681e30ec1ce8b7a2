/*
 * Gathers every pointer mode into one enum, grouped by line: navigation and text editing, content
 * and markup, shapes, page actions, measurement, then field authoring.
 */
namespace WindowsPdf.App;

// One meaning for the pointer, which is the whole of what the mouse does. Hand
// scrolls; Select picks; the rest draw new material into the file.
public enum Tool {
    /// <summary>
    /// Members take integer values by position, so inserting one renumbers every later member.
    /// </summary>
    Hand, Select, EditText,
    AddText, AddImage, Whiteout, AreaHighlight,
    Highlight, Underline, Strikeout,
    Rect, Ellipse, Line, Arrow, Pencil,
    Stamp, FillForm, Redact,
    Crop,
    Signature, Note, Link, Snapshot,
    MeasureDistance, MeasurePerimeter, MeasureArea,
    // Drawn into an empty region to define a new field, and onto an existing
    // widget to change what it holds.
    NewTextField, NewDateField, NewCheckBox, NewRadio, NewDropDown, NewListBox,
    NewSignatureBox, EditField
}
