/*
 * Cuts each decoded content stream into tokens, queues the non-keyword tokens as operands, and on
 * each keyword either updates a tracked graphics state or emits a DrawUnit that snapshots that
 * state. The state is a struct that q pushes by value and Q pops. Its State dictionary is replaced
 * on every change rather than edited, so earlier units and saved states keep the values they
 * captured. Operands, open paths and state all carry across stream boundaries, so a unit can
 * record segments in several streams. Inline image data is skipped by searching for an EI that is
 * followed by plausible operators. FormatNumber and FormatMatrix write values back in
 * content-stream syntax.
 */
using System.Globalization;
using System.Text;

namespace WindowsPdf.Core;

/// <summary>
/// Content model of one page, read by walking every operator of the page's decoded
/// content streams. A <see cref="DrawUnit"/> is one drawing operator (a painted path,
/// a text showing, an inline image, an XObject or a shading) together with the CTM,
/// text state, graphics state and clip bounds in force when it is drawn.
/// </summary>
internal static class ContentScanner
{
    /// <summary>
    /// Starting State for every scan; SetTextState always copies before writing, so nothing here
    /// ever adds keys to this instance.
    /// </summary>
    internal static readonly Dictionary<string, string> NoState = new();
    /// <summary>
    /// Lists every key that SetTextState can write into a State dictionary, in a fixed order.
    /// </summary>
    internal static readonly string[] StateOrder =
    {
        "gs", "fillSpace", "fill", "strokeSpace", "stroke",
        "w", "J", "j", "M", "d", "ri", "i",
        "Tf", "Tc", "Tw", "Tz", "TL", "Tr", "Ts",
    };

    /// <summary>
    /// Used only by PlausibleOperator to decide where inline image data ends; no entry is longer
    /// than three characters, matching that method's length check.
    /// </summary>
    private static readonly HashSet<string> s_operators = new()
    {
        "b", "B", "b*", "B*", "BDC", "BI", "BMC", "BT", "BX",
        "c", "cm", "CS", "cs",
        "d", "d0", "d1", "Do", "DP",
        "EI", "EMC", "ET", "EX",
        "f", "F", "f*",
        "G", "g", "gs",
        "h",
        "i", "ID",
        "j", "J",
        "K", "k",
        "l",
        "M", "m", "MP",
        "n",
        "q", "Q",
        "re", "RG", "rg", "ri",
        "s", "S", "SC", "sc", "SCN", "scn", "sh",
        "T*", "Tc", "Td", "TD", "Tf", "Tj", "TJ", "TL", "Tm", "Tr", "Ts", "Tw", "Tz",
        "v",
        "w", "W", "W*",
        "y",
        "'", "\"",
    };

    /// <summary>
    /// Kind of token returned by Next; only Keyword ends an operand run in Scan.
    /// </summary>
    private enum Tok
    {
        End,
        /// <summary>
        /// Chosen by the first byte alone (+, -, . or digit); text that then fails to parse reads
        /// as 0 through Num.
        /// </summary>
        Number,
        Name,
        String,
        Array,
        Dict,
        /// <summary>
        /// Any bare token not starting like a number, and also a lone closing delimiter or brace.
        /// </summary>
        Keyword,
    }

    /// <summary>
    /// A struct, so q saves a full copy; the State reference inside it is shared but never edited
    /// in place.
    /// </summary>
    private struct GState
    {
        /// <summary>
        /// Transforms user-space points into the page space that the clip box and path bounds use.
        /// </summary>
        public Affine Ctm;
        public double FontSize;
        /// <summary>
        /// Horizontal scale as a fraction: Tz 100 gives 1, Tz 50 gives 0.5.
        /// </summary>
        public double HScale;
        /// <summary>
        /// Distance moved down by T*, ' and "; set by TL and TD, and not copied into units.
        /// </summary>
        public double Leading;
        public double Rise;
        /// <summary>
        /// Raw operator text keyed by operator or colour role, e.g. "fill" holding "1 0 0 rg".
        /// </summary>
        public Dictionary<string, string> State;
        /// <summary>
        /// Clip is kept as one axis-aligned box; the four edges start infinite, meaning no clip.
        /// </summary>
        public double ClipL;
        public double ClipB;
        public double ClipR;
        public double ClipT;
    }

    // PDF special characters (PDF 32000-1:2008 7.2.2): NUL, TAB, LF, FF, CR,
    // SPACE are whitespace; ( ) [ ] < > { } / % are delimiters. A line comment
    // runs until the next CR or LF.
    private static bool IsSpace(byte b) => b is 0 or 9 or 10 or 12 or 13 or 32;

    private static bool IsDelim(byte b) =>
        b is (byte)'%' or (byte)'(' or (byte)')' or (byte)'/' or (byte)'<' or (byte)'>'
            or (byte)'[' or (byte)']' or (byte)'{' or (byte)'}';

    /// <summary>
    /// Leaves i on the first byte of a token or at d.Length; a comment stops before its CR or LF,
    /// which the next pass consumes as whitespace.
    /// </summary>
    private static void SkipSpace(byte[] d, ref int i)
    {
        while (i < d.Length)
        {
            if (IsSpace(d[i]))
            {
                i++;
            }
            else if (d[i] == '%')
            {
                while (i < d.Length && d[i] != '\n' && d[i] != '\r') i++;
            }
            else
            {
                break;
            }
        }
    }

    /// <summary>
    /// Advances i past one token and reports where it began; tokens that never close (a string, hex
    /// string or nested body) run to the end of the data instead of failing.
    /// </summary>
    private static Tok Next(byte[] d, ref int i, out int start)
    {
        SkipSpace(d, ref i);
        start = i;
        if (i >= d.Length) return Tok.End;
        byte c = d[i];

        if (c == '(')
        {
            // Depth reaches 1 on the opening parenthesis, so "(a(b)c)" goes 1, 2, 1, 0 and ends
            // after the last ")".
            int depth = 0;
            for (; i < d.Length; i++)
            {
                // Skips the escaped byte, so "\)" and "\(" do not change the depth.
                if (d[i] == '\\') i++;
                else if (d[i] == '(') depth++;
                else if (d[i] == ')' && --depth == 0)
                {
                    i++;
                    break;
                }
            }
            return Tok.String;
        }

        if (c == '<')
        {
            // "<<" opens a dictionary; a single "<" is a hex string running through the next ">".
            if (i + 1 < d.Length && d[i + 1] == '<')
            {
                i += 2;
                SkipNested(d, ref i, true);
                return Tok.Dict;
            }
            while (i < d.Length && d[i] != '>') i++;
            if (i < d.Length) i++;
            return Tok.String;
        }

        if (c == '[')
        {
            i++;
            SkipNested(d, ref i, false);
            return Tok.Array;
        }

        if (c == '/')
        {
            i++;
            while (i < d.Length && !IsSpace(d[i]) && !IsDelim(d[i])) i++;
            return Tok.Name;
        }

        // Returned as a one-byte keyword so the caller always moves forward; Scan's switch matches
        // none of them, so they only discard pending operands.
        if (c == ')' || c == '>' || c == ']' || c == '{' || c == '}')
        {
            i++;
            return Tok.Keyword;
        }

        bool number = c == '+' || c == '-' || c == '.' || c >= '0' && c <= '9';
        while (i < d.Length && !IsSpace(d[i]) && !IsDelim(d[i])) i++;
        return number ? Tok.Number : Tok.Keyword;
    }

    // Skips the body of an array or dictionary whose opening delimiter has been
    // consumed, including any arrays and dictionaries nested inside it.
    private static void SkipNested(byte[] d, ref int i, bool dict)
    {
        // True on the stack means a dictionary waiting for ">>", false an array waiting for "]".
        Stack<bool> open = new();
        open.Push(dict);
        while (open.Count > 0)
        {
            SkipSpace(d, ref i);
            // An unterminated body simply ends at the end of the data.
            if (i >= d.Length) return;
            // A closer only closes the matching kind on top; a mismatched one falls through to
            // Next as a stray keyword.
            if (open.Peek())
            {
                if (d[i] == '>' && i + 1 < d.Length && d[i + 1] == '>')
                {
                    i += 2;
                    open.Pop();
                    continue;
                }
            }
            else if (d[i] == ']')
            {
                i++;
                open.Pop();
                continue;
            }
            if (d[i] == '[')
            {
                i++;
                open.Push(false);
                continue;
            }
            if (d[i] == '<' && i + 1 < d.Length && d[i + 1] == '<')
            {
                i += 2;
                open.Push(true);
                continue;
            }
            // Other tokens go through Next, so brackets inside strings do not change the nesting;
            // the guard forces at least one byte of progress.
            int before = i;
            Next(d, ref i, out _);
            if (i == before) i++;
        }
    }

    /// <summary>
    /// Reads the token as ASCII in the invariant culture, exponents allowed; any text that does not
    /// parse gives 0.
    /// </summary>
    private static double Num(byte[] d, int start, int end)
    {
        return double.TryParse(Encoding.ASCII.GetString(d, start, end - start), NumberStyles.Float,
            CultureInfo.InvariantCulture, out double value)
            ? value
            : 0;
    }

    /// <summary>
    /// Content-stream walker. Works on each page's DECODED streams; returns the page's
    /// units in drawing order with <see cref="DrawUnit.Segments"/> already covering every
    /// stream the unit spans. The CTM, text state and clip are as they stand when each
    /// unit's drawing operator is reached.
    /// </summary>
    public static List<DrawUnit> Scan(IReadOnlyList<byte[]> streams)
    {
        // Latest keyword text, read by CreateDrawUnit and JoinOperands.
        string Operator = null;
        int start = 0;
        List<DrawUnit> units = new();
        // No font size, leading or rise until set; no clip.
        GState GraphicsState = new()
        {
            Ctm = Affine.Identity,
            HScale = 1,
            State = NoState,
            ClipL = double.NegativeInfinity,
            ClipB = double.NegativeInfinity,
            ClipR = double.PositiveInfinity,
            ClipT = double.PositiveInfinity,
        };

        // Page-space bounds of the open path, meaningful only while points is above zero.
        double pathL = 0, pathB = 0, pathR = 0, pathT = 0; // current path, for a clip (W n) region
        Stack<GState> gstack = new();
        // prevDrawing is true when the last text operator was a showing with no line move since;
        // hasClipW marks W or W* seen for the open path.
        bool inText = false, prevDrawing = false, hasClipW = false;
        // Counts BT operators, so the first text block is 1; units after ET keep the last block's
        // number.
        int block = 0;
        // Location (absolute index into `streams`) of the current path's FIRST
        // path-construction operator (or of its first operand), or -1 when no path
        // is open since the last paint.
        int pathStreamIndex = -1, pathStart = -1;
        // One per m, l, c, v or y and four per re; h adds none.
        int points = 0;
        // Text line matrix; reset by BT and moved by Td, TD, Tm, T*, ' and ".
        Affine line = Affine.Identity;
        // Not cleared between streams, so an operator's operands may begin in an earlier stream.
        List<(int Stream, int Start, int End, Tok Tok)> Operands = new();
        // Current stream and byte offset; a new unit takes them as its end.
        int Index = 0, Position = 0;

        // A missing operand reads as 0.
        double OperandNumber(int k) => k < Operands.Count
            ? Num(streams[Operands[k].Stream], Operands[k].Start, Operands[k].End)
            : 0;
        // Six operands read in the order a b c d e f.
        Affine OperandMatrix() => new(OperandNumber(0), OperandNumber(1), OperandNumber(2), OperandNumber(3), OperandNumber(4), OperandNumber(5));

        // `from` is the real stream + token offset where the unit's own content starts.
        DrawUnit CreateDrawUnit(DrawKind kind, (int Stream, int Start) from)
        {
            // Stream and End mark the end of the operator keyword, OpStart its first byte.
            DrawUnit unit = new()
            {
                Kind = kind,
                Stream = Index,
                End = Position,
                Op = Operator,
                OpStart = start,
                Ctm = GraphicsState.Ctm,
                Operands = Operands.Select(o => (o.Stream, o.Start, o.End)).ToList(),
                InText = inText,
                Block = block,
                LineMatrix = line,
                FontSize = GraphicsState.FontSize,
                HScale = GraphicsState.HScale,
                Rise = GraphicsState.Rise,
                State = GraphicsState.State,
                ClipL = GraphicsState.ClipL,
                ClipB = GraphicsState.ClipB,
                ClipR = GraphicsState.ClipR,
                ClipT = GraphicsState.ClipT,
            };
            // Example: from (0, 120), Index 2, Position 15 gives (0, 120, length of stream 0), (1,
            // 0, length of stream 1) and (2, 0, 15).
            if (from.Stream == Index)
            {
                unit.Segments.Add((Index, from.Start, Position));
            }
            else
            {
                unit.Segments.Add((from.Stream, from.Start, streams[from.Stream].Length));
                for (int s = from.Stream + 1; s < Index; s++)
                    unit.Segments.Add((s, 0, streams[s].Length));
                unit.Segments.Add((Index, 0, Position));
            }
            return unit;
        }

        // Records an operator's text under `key` (`gs` operators accumulate), dropping
        // `forget`; a null text removes the key.
        void SetTextState(string key, string text, string forget = null)
        {
            // A new dictionary each time keeps units and saved states that hold the old one
            // unchanged.
            Dictionary<string, string> state = new(GraphicsState.State);
            if (forget != null) state.Remove(forget);
            if (text == null)
                state.Remove(key);
            else
                state[key] = key == "gs" && state.TryGetValue("gs", out string prior) ? prior + " " + text : text;
            GraphicsState.State = state;
        }

        // Rebuilds the operator as written, e.g. "0.5 g".
        string JoinOperands() => string.Join(" ", Operands.Select(DecodeOperand)) + " " + Operator;

        // Latin1 maps each byte to one character, so any byte value is kept.
        string DecodeOperand((int Stream, int Start, int End, Tok Tok) o) =>
            Encoding.Latin1.GetString(streams[o.Stream], o.Start, o.End - o.Start);

        // Points go through the CTM first, so the bounds are in page space.
        void AddPathPoint(double x, double y)
        {
            PointD p = GraphicsState.Ctm.Apply(x, y);
            if (points == 0)
            {
                pathL = pathR = p.X;
                pathB = pathT = p.Y;
            }
            else
            {
                pathL = Math.Min(pathL, p.X);
                pathR = Math.Max(pathR, p.X);
                pathB = Math.Min(pathB, p.Y);
                pathT = Math.Max(pathT, p.Y);
            }
            points++;
        }

        // Position restarts at each stream, but pending operands, the open path and all state
        // carry over.
        for (Index = 0; Index < streams.Count; Index++)
        {
            byte[] data = streams[Index];
            Position = 0;
            while (true)
            {
                Tok tok = Next(data, ref Position, out start);
                if (tok == Tok.End) break;
                if (tok != Tok.Keyword)
                {
                    Operands.Add((Index, start, Position, tok));
                    continue;
                }
                // A unit's content starts at its first operand if any, else at the operator
                // itself.
                Operator = Encoding.ASCII.GetString(data, start, Position - start);
                (int Stream, int Start) from = Operands.Count > 0
                    ? (Operands[0].Stream, Operands[0].Start)
                    : (Index, start);
                switch (Operator)
                {
                    // These operators also choose the device colour space, so any earlier
                    // fillSpace entry is dropped.
                    case "g": case "k": case "rg":
                        SetTextState("fill", JoinOperands(), "fillSpace");
                        break;
                    // Choosing a colour space resets the colour, so the earlier fill entry is
                    // dropped.
                    case "cs":
                        SetTextState("fillSpace", JoinOperands(), "fill");
                        break;
                    // sc and scn keep the colour space and replace only the colour.
                    case "sc": case "scn":
                        SetTextState("fill", JoinOperands());
                        break;
                    case "G": case "K": case "RG":
                        SetTextState("stroke", JoinOperands(), "strokeSpace");
                        break;
                    case "CS":
                        SetTextState("strokeSpace", JoinOperands(), "stroke");
                        break;
                    case "SC": case "SCN":
                        SetTextState("stroke", JoinOperands());
                        break;
                    case "J": case "M": case "d": case "i": case "j": case "w":
                    case "gs": case "ri": case "Tc": case "Tw": case "Tr":
                        SetTextState(Operator, JoinOperands());
                        break;
                    // An unmatched Q is ignored and leaves the state as it is.
                    case "q": gstack.Push(GraphicsState); break;
                    case "Q":
                        if (gstack.Count <= 0) break;
                        GraphicsState = gstack.Pop();
                        break;
                    case "cm":
                        // Composes the operand matrix with the existing CTM instead of replacing
                        // it.
                        GraphicsState.Ctm = OperandMatrix().Then(GraphicsState.Ctm);
                        break;
                    // Starts a new block; the first showing in it is never dependent.
                    case "BT":
                        inText = true;
                        block++;
                        line = Affine.Identity;
                        prevDrawing = false;
                        break;
                    case "ET":
                        inText = false;
                        break;
                    case "Tf":
                        // The size is the second operand: "/F1 12 Tf" gives 12.
                        GraphicsState.FontSize = OperandNumber(1);
                        SetTextState("Tf", JoinOperands());
                        break;
                    case "Tz":
                        GraphicsState.HScale = OperandNumber(0) / 100;
                        SetTextState("Tz", JoinOperands());
                        break;
                    case "TL":
                        GraphicsState.Leading = OperandNumber(0);
                        SetTextState("TL", JoinOperands());
                        break;
                    case "Ts":
                        GraphicsState.Rise = OperandNumber(0);
                        SetTextState("Ts", JoinOperands());
                        break;
                    case "Td":
                        line = Affine.Translate(OperandNumber(0), OperandNumber(1)).Then(line);
                        prevDrawing = false;
                        break;
                    case "TD":
                        // "0 -14 TD" sets leading to 14 and records it as "14 TL", as if TL had
                        // been written.
                        GraphicsState.Leading = -OperandNumber(1);
                        SetTextState("TL", FormatNumber(GraphicsState.Leading) + " TL");
                        line = Affine.Translate(OperandNumber(0), OperandNumber(1)).Then(line);
                        prevDrawing = false;
                        break;
                    case "Tm":
                        line = OperandMatrix();
                        prevDrawing = false;
                        break;
                    case "T*":
                        // With leading 14, moves the line matrix by (0, -14).
                        line = Affine.Translate(0, -GraphicsState.Leading).Then(line);
                        prevDrawing = false;
                        break;
                    case "Tj": case "TJ": case "'": case "\"":
                    {
                        // ' and " move to the next line first, so they never depend on the showing
                        // before them.
                        if (Operator == "'" || Operator == "\"")
                        {
                            line = Affine.Translate(0, -GraphicsState.Leading).Then(line);
                            prevDrawing = false;
                        }
                        // " takes word spacing then character spacing then the string; they are
                        // stored as Tw and Tc would be.
                        if (Operator == "\"" && Operands.Count >= 3)
                        {
                            SetTextState("Tw", DecodeOperand(Operands[0]) + " Tw");
                            SetTextState("Tc", DecodeOperand(Operands[1]) + " Tc");
                        }
                        DrawUnit tj = CreateDrawUnit(DrawKind.Text, from);
                        // Dependent means the start comes from the previous showing's advance,
                        // since no line move came between.
                        tj.Dependent = prevDrawing;
                        // Units carry no text yet (decoded with the fonts), so
                        // whether the Tj can be invisible is judged from its
                        // source: an empty string, or a TJ of kerning only.
                        // Kerning before the first non-empty string is summed into InitKerning.
                        tj.LikelyEmpty = true;
                        if (Operands.Count > 0)
                        {
                            // The string or array to show is always the last operand.
                            var to = Operands[^1];
                            byte[] s = streams[to.Stream];
                            if (to.Tok == Tok.String)
                            {
                                tj.LikelyEmpty = EmptyString(s, to.Start, to.End);
                            }
                            else if (to.Tok == Tok.Array)
                            {
                                // Example: [-200 -50 (Hi) 30] gives InitKerning -250 and not
                                // empty; [120] gives InitKerning 120 and LikelyEmpty.
                                int j = to.Start + 1; bool any = false;
                                while (true)
                                {
                                    Tok tok2 = Next(s, ref j, out int start2);
                                    if (tok2 == Tok.End || j > to.End || tok2 == Tok.Keyword && s[start2] == ']') break;
                                    else if (tok2 == Tok.Number && !any) tj.InitKerning += Num(s, start2, j);
                                    else if (tok2 == Tok.String && !EmptyString(s, start2, j)) any = true;
                                }
                                tj.LikelyEmpty = !any;
                            }
                        }
                        units.Add(tj);
                        prevDrawing = true;
                        break;
                    }
                    // The first construction operator since the last paint fixes where the path
                    // unit starts and clears the counters.
                    case "c": case "h": case "l": case "m": case "v": case "y": case "re":
                        if (pathStart < 0)
                        {
                            pathStart = from.Start;
                            pathStreamIndex = from.Stream;
                            points = 0;
                            hasClipW = false;
                        }
                        switch (Operator)
                        {
                            case "re":
                                (double x, double y, double w, double h) = (OperandNumber(0), OperandNumber(1), OperandNumber(2), OperandNumber(3));
                                // "10 20 30 40 re" adds (10,20), (40,20), (10,60) and (40,60),
                                // each through the CTM.
                                AddPathPoint(x, y); AddPathPoint(x + w, y); AddPathPoint(x, y + h); AddPathPoint(x + w, y + h);
                                break;
                            case "c":
                                // Control points widen the bounds because a Bezier curve stays
                                // inside the hull of its points, but only the end point is
                                // counted.
                                AddPathPoint(OperandNumber(0), OperandNumber(1)); AddPathPoint(OperandNumber(2), OperandNumber(3)); AddPathPoint(OperandNumber(4), OperandNumber(5));
                                points -= 2;
                                break;
                            case "v": case "y":
                                AddPathPoint(OperandNumber(0), OperandNumber(1)); AddPathPoint(OperandNumber(2), OperandNumber(3));
                                points--;
                                break;
                            case "m": case "l":
                                AddPathPoint(OperandNumber(0), OperandNumber(1));
                                break;
                        }
                        break;
                    // Only flagged; the clip takes effect when the path is ended by the next
                    // painting or n.
                    case "W": case "W*":
                        hasClipW = true;
                        break;
                    case "n": case "f": case "F": case "f*": case "B": case "B*":
                    case "b": case "b*": case "S": case "s":
                        if (Operator != "n")
                        {
                            // A bare painting operator with no open path becomes a unit covering
                            // just the operator.
                            DrawUnit path = CreateDrawUnit(DrawKind.Path, pathStart >= 0 ? (pathStreamIndex, pathStart) : (Index, start));
                            path.Clips = hasClipW;
                            // Fewer than two counted points, such as a lone m before f, marks the
                            // path as likely invisible.
                            path.LikelyEmpty = points < 2;
                            units.Add(path);
                        }
                        // Also runs for n, so "re W n" clips without making a unit; bounds 0..100
                        // then 50..200 leave a clip of 50..100.
                        if (hasClipW && points > 0)
                        {
                            GraphicsState.ClipL = Math.Max(GraphicsState.ClipL, pathL);
                            GraphicsState.ClipB = Math.Max(GraphicsState.ClipB, pathB);
                            GraphicsState.ClipR = Math.Min(GraphicsState.ClipR, pathR);
                            GraphicsState.ClipT = Math.Min(GraphicsState.ClipT, pathT);
                        }
                        pathStart = -1;
                        points = 0;
                        hasClipW = false;
                        break;
                    // Starts at the XObject name operand.
                    case "Do":
                        units.Add(CreateDrawUnit(DrawKind.XObject, from));
                        break;
                    case "sh":
                        units.Add(CreateDrawUnit(DrawKind.Shading, from));
                        break;
                    // The unit starts at BI itself; key and value tokens are skipped until the ID
                    // keyword.
                    case "BI":
                    {
                        (int Stream, int Start) imageFrom = (Index, start);
                        while (true)
                        {
                            int before = Position;
                            Tok key = Next(data, ref Position, out int keyStart);
                            if (key == Tok.End)
                                throw new FormatException("Inline image has no ID operator.");
                            if (key == Tok.Keyword && Position - keyStart == 2 && data[keyStart] == 'I' && data[keyStart + 1] == 'D')
                                break;
                            // Forces progress so a token that does not advance cannot stall the
                            // loop.
                            if (Position == before) Position++;
                        }
                        // Exactly one whitespace byte after ID belongs to the operator, not the
                        // image data.
                        if (Position < data.Length && IsSpace(data[Position])) Position++;
                        // The image data ends at the first whitespace-delimited EI that is
                        // followed by tokens that look like ordinary content operators.
                        int imageEnd = -1;
                        // EI must have whitespace before it and whitespace or the end of data
                        // after it.
                        for (int at = Position; at + 1 < data.Length; at++)
                        {
                            if (data[at] != 'E' || data[at + 1] != 'I' || at <= 0 || !IsSpace(data[at - 1])) continue;
                            if (at + 2 < data.Length && !IsSpace(data[at + 2])) continue;
                            int probe = at + 2;
                            bool plausible = true;
                            // Up to four following tokens are probed; numbers, names and strings
                            // pass, any keyword must be a known operator, and reaching the end
                            // also passes.
                            for (int n = 0; n < 4; n++)
                            {
                                Tok after = Next(data, ref probe, out int afterStart);
                                if (after == Tok.End) break;
                                if (after == Tok.Keyword && !PlausibleOperator(data, afterStart, probe))
                                {
                                    plausible = false;
                                    break;
                                }
                            }
                            if (plausible)
                            {
                                imageEnd = at + 2;
                                break;
                            }
                        }
                        if (imageEnd < 0)
                            throw new FormatException("Inline image has no EI operator.");
                        // Scanning resumes just after EI; the operand list is cleared below as for
                        // any operator.
                        Position = imageEnd;
                        DrawUnit image = CreateDrawUnit(DrawKind.InlineImage, imageFrom);
                        image.Op = "BI"; // inline-image note (Measure note path keyed off this)
                        units.Add(image);
                        break;
                    }
                }
                // Runs after every keyword, including unhandled ones like BDC or EMC, so operands
                // never leak into the next operator.
                Operands.Clear();
            }
        }
        return units;
    }

    /// <summary>
    /// A literal is empty only as "()"; a hex string is empty when only whitespace lies between its
    /// brackets.
    /// </summary>
    private static bool EmptyString(byte[] d, int start, int end)
    {
        if (d[start] == '(') return end - start <= 2;
        for (int i = start + 1; i < end - 1; i++)
            if (!IsSpace(d[i])) return false;
        return true;
    }

    /// <summary>
    /// Rejects any keyword longer than three bytes before the set lookup.
    /// </summary>
    private static bool PlausibleOperator(byte[] d, int start, int end)
    {
        return end - start <= 3 && s_operators.Contains(Encoding.ASCII.GetString(d, start, end - start));
    }

    /// <summary>
    /// Rounds to five decimals and drops trailing zeros in the invariant culture: 14.0 gives "14",
    /// 0.123456 gives "0.12346".
    /// </summary>
    public static string FormatNumber(double v)
    {
        if (double.IsNaN(v) || double.IsInfinity(v))
            throw new FormatException("Cannot write a non-finite number to a content stream.");
        return Math.Round(v, 5).ToString("0.#####", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Six numbers separated by spaces in a b c d e f order, ready as operands of cm or Tm.
    /// </summary>
    public static string FormatMatrix(Affine m) =>
        $"{FormatNumber(m.A)} {FormatNumber(m.B)} {FormatNumber(m.C)} {FormatNumber(m.D)} {FormatNumber(m.E)} {FormatNumber(m.F)}";
}
