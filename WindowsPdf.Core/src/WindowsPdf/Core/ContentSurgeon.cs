/*
 * Turns per-unit changes into byte edits on a page's content streams, then splices those edits in.
 * Apply walks the draw units in order and looks up each unit's change by its index. A changed
 * unit's byte segments are rewritten, and a lifted unit is also appended to a separate lifted
 * string. The first unchanged dependent text unit after an edit gets a numeric operand inserted
 * ahead of it. Edits are only collected during the walk and are written at the end, grouped per
 * stream, so every offset refers to the original bytes.
 */
using System.Text;

namespace WindowsPdf.Core;
using Messages = global::Messages.Messages;

/// <summary>
/// Lift is checked before Remove, so a change with both flags lifts. ReplaceWith is an index into
/// the units list, a negative value means none, and it is read only when removing a non-text unit
/// that does not clip.
/// </summary>
internal sealed record UnitChange(bool Remove, Affine Transform, Rgba? Fill = null, int ReplaceWith = -1, bool Lift = false);

internal static class ContentSurgeon
{
    /// <summary>
    /// Same as the full overload, but the lifted content is discarded.
    /// </summary>
    public static byte[][] Apply(IReadOnlyList<byte[]> streams, List<DrawUnit> units, IReadOnlyDictionary<int, UnitChange> changes, Func<int, PointD?> origin)
        => Apply(streams, units, changes, origin, out _);

    public static byte[][] Apply(IReadOnlyList<byte[]> streams,
        List<DrawUnit> units, IReadOnlyDictionary<int, UnitChange> changes, Func<int, PointD?> origin,
        out string lifted)
    {
        // Offsets point into the original, unedited streams; a range whose Start equals its End is
        // a pure insertion.
        var edits = new List<(int Stream, int Start, int End, string Text)>();
        var lift = new StringBuilder();
        // Latin1 maps each byte 0 to 255 to one char and back, so reading pieces and writing them
        // again keeps the bytes unchanged.
        string ReadPiece((int Stream, int Start, int End) piece) => Encoding.Latin1.GetString(streams[piece.Stream], piece.Start, piece.End - piece.Start);
        string ReadUnitText(DrawUnit u) => string.Join(' ', u.Segments.Select(ReadPiece));
        // The new text goes at the first segment and every later segment is blanked, so a unit
        // spread over several segments or streams collapses into its first position.
        void ReplaceUnitText(DrawUnit u, string text)
        {
            for (int index = 0; index < u.Segments.Count; index++)
                edits.Add((u.Segments[index].Stream, u.Segments[index].Start, u.Segments[index].End, index == 0 ? text : ""));
        }

        // For an independent unit the start is the line matrix translation. For a dependent unit
        // the measured device origin is mapped back through the inverse CTM, and the
        // initial-kerning advance and the rise are then taken off along the line matrix axes.
        // Example: InitKerning -500, FontSize 10 and HScale 1 give along 5, so with an identity
        // line matrix and rise 2 the point (100, 50) becomes (95, 48).
        PointD ComputeStartPoint(int index)
        {
            var unit = units[index];
            var literal = unit.LineMatrix;
            if (!unit.Dependent)
                return new PointD(literal.E, literal.F);
            // A dependent unit's start comes only from the measurement, so a missing measurement
            // is an error.
            var measured = origin(index) ?? throw new FormatException(Messages.OriginUnmeasured);
            var device = unit.Ctm.Invert().Apply(measured);
            var along = (-unit.InitKerning / 1000.0) * unit.FontSize * unit.HScale;
            return new PointD(device.X - (along * literal.A + unit.Rise * literal.C),
                device.Y - (along * literal.B + unit.Rise * literal.D));
        }

        // dependentOpen marks that an earlier unit in the current text block was edited, and
        // nextDependentOrigin is the reference point used to compensate the next unchanged
        // dependent unit.
        int block = -1;
        bool dependentOpen = false;
        var nextDependentOrigin = default(PointD);
        for (int index = 0; index < units.Count; index++)
        {
            var u = units[index];
            var change = changes.GetValueOrDefault(index);
            if (u.Kind == DrawKind.Text && u.Block != block) { block = u.Block; dependentOpen = false; }
            // Cm places the change between the CTM and its inverse so it can be emitted inside the
            // unit's existing state. LiftedCm applies the full CTM because lifted content is drawn
            // after only the unit's own state operators.
            string Cm() => change.Transform == Affine.Identity ? "" : ContentScanner.FormatMatrix(u.Ctm.Then(change.Transform).Then(u.Ctm.Invert())) + " cm ";
            string LiftedCm() => ContentScanner.FormatMatrix(u.Ctm.Then(change.Transform)) + " cm ";
            if (change == null)
            {
                if (u.Kind != DrawKind.Text)
                    continue;
                if (!u.Dependent)
                {
                    dependentOpen = false;
                    continue;
                }
                if (!dependentOpen)
                    continue;
                // Only the first unchanged dependent unit after an edit reaches this point; the
                // travel from the reference point to its start is split into a part along the line
                // direction and a lateral remainder.
                var drawn = ComputeStartPoint(index);
                var direction = u.LineMatrix;
                var squared = direction.A * direction.A + direction.B * direction.B;
                var denominator = u.FontSize * u.HScale;
                // Both values are divisors below, so near-zero sizes are rejected.
                if (squared < 1e-12 || Math.Abs(denominator) < 1e-9)
                    throw new FormatException(Messages.ZeroSizeText);
                var travelX = drawn.X - nextDependentOrigin.X;
                var travelY = drawn.Y - nextDependentOrigin.Y;
                var along = (travelX * direction.A + travelY * direction.B) / squared;
                var lateralX = travelX - along * direction.A;
                var lateralY = travelY - along * direction.B;
                // The compensation is applied along the current line matrix, so it cannot
                // cover a lateral component
                if (Math.Sqrt(lateralX * lateralX + lateralY * lateralY) > 0.05 * Math.Max(1, Math.Sqrt(squared) * Math.Abs(u.FontSize)))
                    throw new FormatException(Messages.DependentLateralTravel);
                // The operand is a zero-length insertion before the unit's bytes. Example: along 5
                // with FontSize 10 and HScale 1 gives -500.
                edits.Add((u.Segments[0].Stream, u.Segments[0].Start, u.Segments[0].Start, $"{ContentScanner.FormatNumber(-along * 1000.0 / denominator)} "));
                // Later dependent units in the same run are left untouched.
                dependentOpen = false;
                continue;
            }
            // Fill components are scaled from 0–255 to 0–1 for the rg operator; for example, 255
            // becomes 1.
            var colour = change.Fill is { } fill
                ? $"{ContentScanner.FormatNumber(fill.R / 255.0)} {ContentScanner.FormatNumber(fill.G / 255.0)} {ContentScanner.FormatNumber(fill.B / 255.0)} rg "
                : "";
            if (u.Kind != DrawKind.Text)
            {
                if (change.Lift)
                {
                    if (u.Kind == DrawKind.Path && u.Clips)
                        throw new FormatException(Messages.LiftDependsOnWinding);
                    // The lifted copy restates the unit's state, full matrix and colour inside its
                    // own q/Q pair, and the original bytes are then blanked.
                    lift.Append($"q {u.StateOps()}{LiftedCm()}{colour}{ReadUnitText(u)} Q ");
                    ReplaceUnitText(u, "");
                }
                else if (change.Remove)
                {
                    if (u.Kind == DrawKind.Path && u.Clips)
                        // A lone `n' flushes the path without painting
                        edits.Add((u.Stream, u.OpStart, u.End, "n"));
                    else if (change.ReplaceWith >= 0)
                    {
                        var other = units[change.ReplaceWith];
                        // The other unit's bytes are drawn in place of this one, with a matrix
                        // that relates the other unit's CTM to this unit's.
                        ReplaceUnitText(u, $"q {ContentScanner.FormatMatrix(other.Ctm.Then(u.Ctm.Invert()))} cm {ReadUnitText(other)} Q ");
                    }
                    else
                        ReplaceUnitText(u, "");
                }
                else
                {
                    if (u.Kind == DrawKind.Path && u.Clips)
                        throw new FormatException(Messages.LiftDependsOnWinding);
                    if (u.InText)
                        throw new FormatException(Messages.ModifyingShowingOperator);
                    ReplaceUnitText(u, $"q {Cm()}{colour}{ReadUnitText(u)} Q ");
                }
                continue;
            }
            if (!u.InText)
                throw new FormatException(Messages.TextOutsideBlock);
            var drawnOrigin = ComputeStartPoint(index);
            // After a TJ or Tj edit, this markup stays in place of the original. For TJ units with
            // at least three operands, the first two operands are also kept ahead of further
            // markup.
            var numericKern = u.Op == "TJ" || u.Op == "Tj" ? $"{Messages.DsCanvasMarkup}" : "";
            var originKern = u.Op == "TJ" && u.Operands.Count >= 3
                ? $"{ReadPiece(u.Operands[0])} {ReadPiece(u.Operands[1])} {Messages.DsDxDyMarkup}"
                : "";
            if (change.Lift)
            {
                if (u.Operands.Count == 0)
                    throw new FormatException(Messages.EmptyTextOperator);
                var direction = u.LineMatrix;
                // The line direction is kept but the translation moves to the computed start, so
                // the redrawn text lands where the original did.
                var anchored = new Affine(direction.A, direction.B, direction.C, direction.D, drawnOrigin.X, drawnOrigin.Y);
                var show = ReadPiece(u.Operands[^1]) + (u.Op == "TJ" ? $"{Messages.AsClosingMarkup}" : $"{Messages.UpsilonClosingMarkup}");
                var lead = u.Op == "TJ" && u.Operands.Count >= 3 ? originKern : "";
                lift.Append($"q {u.StateOps()}{lead}{LiftedCm()}{colour}{Messages.BtCmFmsTfDsDxDyMarkup}{ContentScanner.FormatMatrix(anchored)}{Messages.MarkupUpsilonStPeq}{show}{Messages.BtClosingMarkup}");
                // The original is replaced by kerning markup instead of being deleted outright,
                // which keeps following text in its place.
                ReplaceUnitText(u, originKern + numericKern);
                // Within a run of edited dependent units, the reference point stays at the start
                // of the run's first unit.
                if (!dependentOpen || !u.Dependent)
                    nextDependentOrigin = drawnOrigin;
                dependentOpen = true;
            }
            else
            {
                if (change.Remove)
                    ReplaceUnitText(u, originKern + numericKern);
                else
                {
                    if (u.Operands.Count == 0)
                        throw new FormatException(Messages.EmptyTextOperator);
                    var direction = u.LineMatrix;
                    var anchored = new Affine(direction.A, direction.B, direction.C, direction.D, drawnOrigin.X, drawnOrigin.Y);
                    var show = ReadPiece(u.Operands[^1]) + (u.Op == "TJ" ? $"{Messages.AsClosingMarkup}" : $"{Messages.UpsilonClosingMarkup}");
                    ReplaceUnitText(u, $"{originKern}{Messages.TextReopenMarkup}{Cm()}{colour}{Messages.BtCmFmsTfDsDxDyMarkup}{ContentScanner.FormatMatrix(anchored)}{Messages.MarkupUpsilonStPeq}{show}{Messages.LineRestoreMarkup}{ContentScanner.FormatMatrix(direction)}{Messages.MarkupUpsilonStPeq}");
                    // After a modified unit, the reference point becomes the restored line matrix
                    // translation.
                    nextDependentOrigin = new PointD(direction.E, direction.F);
                }
                if (change.Remove)
                {
                    if (!dependentOpen || !u.Dependent)
                        nextDependentOrigin = drawnOrigin;
                }
                dependentOpen = true;
            }
        }
        lifted = lift.ToString();
        var results = streams.ToArray();
        // Streams without edits keep their original array in results.
        foreach (var group in edits.GroupBy(edit => edit.Stream))
        {
            var bytes = streams[group.Key];
            using var written = new MemoryStream(bytes.Length + 256);
            int position = 0;
            // Sorting by Start and then End puts a zero-length insertion before a replacement that
            // begins at the same offset.
            foreach (var edit in group.OrderBy(edit => edit.Start).ThenBy(edit => edit.End))
            {
                // An edit that starts before the previous one ended cannot be spliced, so overlap
                // throws.
                if (edit.Start < position)
                    throw new FormatException(Messages.EditsOverlap);
                written.Write(bytes, position, edit.Start - position);
                // Spaces on both sides stop inserted tokens from fusing with the neighbouring
                // bytes.
                written.WriteByte(0x20);
                written.Write(Encoding.Latin1.GetBytes(edit.Text));
                written.WriteByte(0x20);
                position = edit.End;
            }
            written.Write(bytes, position, bytes.Length - position);
            results[group.Key] = written.ToArray();
        }
        return results;
    }
}
