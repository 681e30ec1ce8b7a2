/*
 * Builds a spreadsheet workbook in memory, one worksheet per AddPage call. Finish then adds the
 * shared parts and returns the package bytes. AddPage turns a page's blocks into rows: table rows
 * become cells at their column index, and paragraph lines go into column A. Each cell that
 * AsNumber reads as a plain figure is written as a number with a matching number format; any other
 * cell is written as inline text. Cell formats gathered in _styles are shared by all sheets, so
 * Finish must come after every AddPage for the styles part to match the indexes already written
 * into the sheets.
 */
using System.Text;

namespace WindowsPdf.Core.Export;



/// <summary>Writes an .xlsx workbook with one worksheet per pdf page.</summary>

internal sealed class ExcelWriter : IDisposable

{

    /// <summary>
    /// Sheet parts are numbered by _names.Count, so sheet N's part, its sheetId and its
    /// relationship id rIdN stay aligned in Finish.
    /// </summary>
    private readonly Package _package = new();

    private readonly List<string> _names = new();

    // One cell-format per (bold, number format) pair actually used. Style index 0 is the default format.

    private readonly List<(bool Bold, string? Format)> _styles = [(false, null)];



    /// <summary>
    /// Returns the cellXfs index for a bold and format pair, adding the pair on first use; the
    /// first bold "#,##0" cell gets index 1 and every later one reuses it.
    /// </summary>
    private int Style(bool bold, string? format)

    {

        var index = _styles.IndexOf((bold, format));

        if (index >= 0)

        {

            return index;

        }



        _styles.Add((bold, format));

        return _styles.Count - 1;

    }



    /// <summary>Adds a worksheet: each table row becomes a row of cells, and each other recognised line a row of its own.</summary>

    public void AddPage(PageLayout page)

    {

        // Each row holds cells tagged with their zero-based column; widths maps a column to its
        // width in characters.
        var rows = new List<List<(int Index, string Value, bool Bold)>>();

        var widths = new Dictionary<int, double>();

        // Every non-empty table cell is collected here with its column, numeric or not, and only
        // these cells size the columns.
        var numeric = new List<(int, string)>();

        foreach (var block in ExportStructure.Blocks(page))

        {

            if (block is TableBlock table)

            {

                foreach (var row in table.Rows)

                {

                    var cells = new List<(int Index, string Value, bool Bold)>();

                    for (var c = 0; c < row.Length; c++)

                    {

                        // Empty cells are skipped but c still advances, so later cells keep their
                        // column position.
                        if (row[c].Count == 0)

                        {

                            continue;

                        }



                        var cell = string.Join(" ", row[c].Select(l => l.Text));

                        // A cell is bold only when every span of every line in it is bold; a line
                        // with no spans counts as bold, since All is true on an empty sequence.
                        cells.Add((c, cell, row[c].All(l => l.Spans.All(s => s.Bold))));

                        numeric.Add((c, cell));

                    }



                    rows.Add(cells);

                }



                continue;

            }



            // Blocks that are neither tables nor paragraphs add no rows.
            if (block is not ParagraphBlock p)

            {

                continue;

            }



            foreach (var line in p.Lines)

            {

                rows.Add([(0, line.Text, line.Spans.All(s => s.Bold))]);

            }

        }



        foreach (var (index, value) in numeric)

        {

            // Each table column is at least 8 wide and grows to its longest cell plus 2, capped at
            // 60; cells of 3 and 20 characters give max(8, 5, 22) = 22.
            widths[index] = Math.Max(widths.GetValueOrDefault(index, 8), Math.Min(60, value.Length + 2));

        }



        // With no table cells, only column A is sized, to its longest line plus 2 and capped at
        // 90; an empty row counts as 8.
        if (widths.Count == 0 && rows.Count > 0)

        {

            widths[0] = Math.Min(90, rows.Max(r => r.Count == 0 ? 8 : r.Max(c => c.Value.Length + 2)));

        }



        var s = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">");

        if (widths.Count > 0)

        {

            s.Append("<cols>");

            foreach (var (index, width) in widths.OrderBy(w => w.Key))

            {

                // Column numbers in the sheet are one-based, hence index + 1.
                s.Append($"<col min=\"{index + 1}\" max=\"{index + 1}\" width=\"{Package.N(width)}\" customWidth=\"1\"/>");

            }



            s.Append("</cols>\n");

        }



        s.Append("<sheetData>\n");

        // Spreadsheets hold at most 1,048,576 rows, so the sheet stops at a round million.

        for (var r = 0; r < rows.Count && r < 1_000_000; r++)

        {

            s.Append($"<row r=\"{r + 1}\">");

            // Sorting by column keeps cell references ascending within the row.
            foreach (var (index, value, bold) in rows[r].OrderBy(c => c.Index))

            {

                // Column 2 in the fourth row gives C4.
                var reference = ColumnName(index) + (r + 1);

                if (AsNumber(value) is var (number, number_format))

                {

                    // A plain (non-exponent) literal, which every spreadsheet's number reader accepts.

                    s.Append($"<c r=\"{reference}\" s=\"{Style(bold, number_format)}\"><v>");

                    // The pattern prints up to 15 decimals with no grouping or exponent, so
                    // -1234.5 is written as -1234.5.
                    s.Append(number.ToString("0.###############", System.Globalization.CultureInfo.InvariantCulture));

                    s.Append("</v></c>");

                }

                else

                {

                    s.Append($"<c r=\"{reference}\" s=\"{Style(bold, null)}\" t=\"inlineStr\"><is><t xml:space=\"preserve\">");

                    // Text is cut at 32,767 characters, the most a spreadsheet cell holds, and
                    // escaped for XML.
                    s.Append(Package.Esc(value.Length > 32_767 ? value[..32_767] : value));

                    s.Append("</t></is></c>");

                }

            }



            s.Append("</row>\n");

        }



        s.Append("</sheetData></worksheet>");

        // The name uses the one-based page number, so page index 0 becomes Page 1, while the part
        // file is numbered by sheet count.
        _names.Add($"Page {page.Page + 1}");

        _package.Add($"xl/worksheets/sheet{_names.Count}.xml", s.ToString());

    }



    /// <summary>
    /// Converts a zero-based column index to letters in bijective base 26: 0 gives A and 25 gives
    /// Z; 26 gives n = 27, so (27 − 1) % 26 = 0 is A, then n = 26 / 26 = 1 is A, giving AA; 701
    /// gives ZZ.
    /// </summary>
    internal static string ColumnName(int index)

    {

        var s = string.Empty;

        for (var n = index + 1; n > 0; n = (n - 1) / 26)

        {

            s = (char)('A' + (n - 1) % 26) + s;

        }



        return s;

    }



    /// <summary>
    /// Matches an optional opening bracket, a minus, one of three currency signs, a second minus,
    /// and digits either plain or in comma groups of three. After these come an optional decimal
    /// part, a percent sign and a closing bracket. A single space is allowed after the currency
    /// position and before the percent.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Figure = new(

        "^(?<open>\\()?(?<minus>-)?(?<currency>[£$€])? ?(?<minus2>-)?(?<digits>\\d{1,3}(,\\d{3})+|\\d+)(?<fraction>\\.\\d+)? ?(?<percent>%)?(?<close>\\))?$");



    /// <summary>The numeric reading and number format of a plain figure, or <see langword="null"/> for other text.</summary>

    /// <remarks>

    /// Figures are recognised text: <c>1,051,006</c> should sum in a sheet rather than sit left-aligned, and parenthesised or signed amounts

    /// are negative in accounting convention.

    /// </remarks>

    internal static (double Value, string? Format)? AsNumber(string text)

    {

        var match = Figure.Match(text.Trim());

        // A bracket on only one side fails the open/close check, so "(12" and "12)" stay text.
        if (!match.Success || match.Groups["open"].Success != match.Groups["close"].Success)

        {

            return null;

        }



        var digits = match.Groups["digits"].Value.Replace(",", "");

        var fraction = match.Groups["fraction"].Value;

        // Numbers stored as text keep their zeroes (reference numbers, post codes); and anything past 15 significant digits would be rounded by the reader.

        if (digits.Length > 1 && digits[0] == '0' || digits.Length + fraction.Length > 15)

        {

            return null;

        }



        // A ","-grouped figure is plainly a number; an ungrouped one only up to 11 digits.

        var grouped = match.Groups["digits"].Value.Contains(',');

        if (digits.Length > 11 && !grouped)

        {

            return null;

        }



        // The invariant culture makes the dot the decimal separator; for "(£1,234.50)" the digits
        // are 1234 and the fraction is .50, giving 1234.5, which the bracket then makes -1234.5.
        var value = double.Parse(digits + fraction, System.Globalization.CultureInfo.InvariantCulture);

        // Any of the three negative markers negates the value once, and two markers do not cancel,
        // so "(-5)" reads as -5.
        if (match.Groups["open"].Success || match.Groups["minus"].Success || match.Groups["minus2"].Success)

        {

            value = -value;

        }



        // decimals counts the fraction digits without the dot, so .50 gives 2, and the example
        // above gets the format "£"#,##0.00.
        var decimals = Math.Max(0, fraction.Length - 1);

        var format = (grouped ? "#,##0" : "0") + (decimals > 0 ? "." + new string('0', decimals) : "");

        if (match.Groups["currency"].Success)

        {

            format = "\"" + match.Groups["currency"].Value + "\"" + format;

        }



        if (match.Groups["percent"].Success)

        {

            // A percentage is stored as its fraction of one.

            value /= 100;

            format += "%";

        }



        // A bare "0" format maps to null so plain integers use the default style; "42" returns
        // (42, null).
        return (value, format == "0" ? null : format);

    }



    /// <summary>The finished workbook.</summary>

    public byte[] Finish()

    {

        // A workbook needs at least one sheet, so with no pages an empty one-by-one page is added,
        // named Page 1.
        if (_names.Count == 0)

        {

            AddPage(new PageLayout(0, new SizeD(1, 1), [], [], [], false));

        }



        // Distinct formats get custom ids from 164 upward in first-use order, since lower ids
        // belong to built-in formats.
        var formats = _styles.Where(s => s.Format is not null).Select(s => s.Format!).Distinct().ToList();

        var styles = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n<styleSheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">");

        if (formats.Count > 0)

        {

            styles.Append($"<numFmts count=\"{formats.Count}\">" +

                string.Concat(formats.Select((f, i) => $"<numFmt numFmtId=\"{164 + i}\" formatCode=\"{Package.Esc(f)}\"/>")) + "</numFmts>");

        }



        // Font 1 is the bold font that fontId refers to for bold styles.
        styles.Append("<fonts count=\"2\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"11\"/><name val=\"Calibri\"/></font></fonts>" +

            "<fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills>" +

            "<borders count=\"1\"><border><left/><right/><top/><bottom/><diagonal/></border></borders>" +

            "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>");

        // cellXfs follows _styles order exactly, so the s index written in every sheet points at
        // the right entry.
        styles.Append($"<cellXfs count=\"{_styles.Count}\">");

        foreach (var (bold, format) in _styles)

        {

            styles.Append($"<xf numFmtId=\"{(format is null ? 0 : 164 + formats.IndexOf(format))}\" fontId=\"{(bold ? 1 : 0)}\" fillId=\"0\" borderId=\"0\" xfId=\"0\"" + (format is not null ? " applyNumberFormat=\"1\"" : "") + (bold ? " applyFont=\"1\"" : "") + "/>");

        }



        styles.Append("</cellXfs></styleSheet>");



        _package.Add("xl/styles.xml", styles.ToString());

        // Sheet ids and relationship ids both follow list position, matching the part numbers
        // chosen in AddPage.
        _package.Add("xl/workbook.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n" +

            "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">" +

            ($"<sheets>{string.Concat(_names.Select((n, i) => $"<sheet name=\"{Package.Esc(n)}\" sheetId=\"{i + 1}\" r:id=\"rId{i + 1}\"/>"))}</sheets>") + "</workbook>");

        _package.Add("xl/_rels/workbook.xml.rels", Package.Relationships(_names.Select((_, i) => ($"rId{i + 1}", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet", $"worksheets/sheet{i + 1}.xml", false))
            .Append(("style", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles", "styles.xml", false))));

        _package.Add("_rels/.rels", Package.Relationships(new[] { ("d", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument", "xl/workbook.xml", false) }));

        // Each sheet part, the workbook and the styles part need an explicit content type; the
        // rels and other xml parts fall back to the defaults.
        _package.Add("[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n" +

            "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>" +

            "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>" +

            string.Concat(_names.Select((_, i) => $"<Override PartName=\"/xl/worksheets/sheet{i + 1}.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>")) + "</Types>");



        return _package.Finish();

    }



    public void Dispose() => _package.Dispose();

}
