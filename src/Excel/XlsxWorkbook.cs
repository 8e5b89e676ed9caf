/*
 * Collects a worksheet in memory and writes it out as SpreadsheetML worksheet XML. Cells live in
 * nested sorted dictionaries keyed by zero-based row and column, each holding a value and a style
 * that ToXml writes as a numeric index into the workbook's cellXfs. Column widths, row heights,
 * images and the freeze and filter flags are kept alongside and read only when ToXml builds the
 * sheet. The XML uses one-based row numbers and letter column names from ColName. Images are only
 * recorded here; ToXml emits just a drawing reference whose relationship id the caller supplies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Allevo.Core.Excel
{
    /// <summary>Cell style index (cellXfs order): 0 normal · 1 header · 2 datetime · 3 wrap · 4 number.</summary>
    public enum XlsxStyle { Normal = 0, Header = 1, Date = 2, Wrap = 3, Number = 4 }

    /// <summary>A sheet: rows are appended top-down.</summary>
    public sealed class XlsxSheet
    {
        /// <summary>
        /// Sorted at both levels so ToXml emits rows and cells in ascending order, which the sheet
        /// format expects.
        /// </summary>
        private readonly SortedDictionary<int, SortedDictionary<int, (object Value, XlsxStyle Style)>> _rows =
            new SortedDictionary<int, SortedDictionary<int, (object, XlsxStyle)>>();
        private readonly Dictionary<int, double> _widths = new Dictionary<int, double>();
        private readonly Dictionary<int, double> _heights = new Dictionary<int, double>();
        internal readonly List<XlsxImage> Images = new List<XlsxImage>();

        internal XlsxSheet(string name) { Name = name; }

        public string Name { get; }
        /// <summary>Freeze the header row (row 0).</summary>
        public bool FreezeHeader { get; set; }
        /// <summary>Add an auto-filter over the used range.</summary>
        public bool AutoFilter { get; set; }
        /// <summary>
        /// Highest used row index plus one, not a count of rows: with only rows 0 and 5 set it
        /// returns 6.
        /// </summary>
        public int RowCount => _rows.Count == 0 ? 0 : _rows.Keys.Max() + 1;

        public XlsxSheet Set(int row, int col, object value, XlsxStyle style = XlsxStyle.Normal)
        {
            if (!_rows.TryGetValue(row, out var r)) _rows[row] = r = new SortedDictionary<int, (object, XlsxStyle)>();
            // An unstyled DateTime is switched to the Date style so its serial number shows as a
            // date. Setting the same cell again replaces value and style.
            r[col] = (value, value is DateTime && style == XlsxStyle.Normal ? XlsxStyle.Date : style);
            return this;
        }

        /// <summary>Append a row of values (bold header when <paramref name="style"/> says so).</summary>
        public int AppendRow(IEnumerable<object> values, XlsxStyle style = XlsxStyle.Normal)
        {
            int row = RowCount, col = 0;
            foreach (var v in values) Set(row, col++, v, style);
            // With no values, an empty row is still registered so RowCount grows and the next
            // append lands below it.
            if (col == 0) _rows[row] = new SortedDictionary<int, (object, XlsxStyle)>();
            return row;
        }

        /// <summary>Convenience: a styled header row, with freeze and filter switched on.</summary>
        public void Header(params string[] titles)
        {
            // The frozen pane always splits after sheet row 1, so the header only lines up with it
            // when this is the first row appended.
            AppendRow(titles, XlsxStyle.Header);
            FreezeHeader = true;
            AutoFilter = true;
        }

        /// <summary>
        /// Indexes are zero-based; width is in characters and height in points, and ToXml adds one
        /// when writing.
        /// </summary>
        public void ColumnWidth(int col, double chars) => _widths[col] = chars;
        public void RowHeight(int row, double points) => _heights[row] = points;

        public void Image(int row, int col, byte[] data, int widthPx, int heightPx)
        {
            // Data shorter than 8 bytes is dropped without error.
            if (data == null || data.Length < 8) return;
            // Only the first two PNG signature bytes are checked; any other data is labelled jpeg.
            bool png = data[0] == 0x89 && data[1] == 0x50;
            Images.Add(new XlsxImage { Row = row, Col = col, Data = data,
                WidthPx = widthPx, HeightPx = heightPx, Extension = png ? "png" : "jpeg" });
            // At 0.75 points per pixel plus 4 points of padding, a 100 px image needs 79 points.
            // The row height is only ever raised, never lowered.
            double ht = heightPx * 0.75 + 4; // px → points
            if (!_heights.TryGetValue(row, out var cur) || cur < ht) _heights[row] = ht;
        }

        /// <summary>Shrink-free auto width from cell text lengths (capped).</summary>
        public void AutoFit(int maxChars = 60)
        {
            var len = new Dictionary<int, int>();
            foreach (var r in _rows.Values)
                foreach (var kv in r)
                {
                    // Null values convert to an empty string and count as length 0.
                    int l = Convert.ToString(kv.Value.Value, CultureInfo.CurrentCulture)?.Length ?? 0;
                    if (!len.TryGetValue(kv.Key, out var cur) || l > cur) len[kv.Key] = l;
                }
            foreach (var kv in len)
                if (!_widths.ContainsKey(kv.Key))
                    _widths[kv.Key] = Math.Min(maxChars, Math.Max(6, kv.Value + 2));
        }

        internal string ToXml(string drawingRelId)
        {
            // Numbers, widths and heights are written with the invariant culture so the decimal
            // separator is always a dot.
            var invariant = CultureInfo.InvariantCulture;
            var sb = new StringBuilder(64 * 1024);
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
            sb.Append("<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">");
            // Sheet views, columns, sheet data, auto-filter and drawing are appended in that
            // order, matching the element sequence the worksheet schema requires.
            if (FreezeHeader)
                sb.Append("<sheetViews><sheetView workbookViewId=\"0\"><pane ySplit=\"1\" topLeftCell=\"A2\" activePane=\"bottomLeft\" state=\"frozen\"/></sheetView></sheetViews>");
            if (_widths.Count > 0)
            {
                sb.Append("<cols>");
                foreach (var kv in _widths.OrderBy(k => k.Key))
                    sb.Append("<col min=\"").Append(kv.Key + 1).Append("\" max=\"").Append(kv.Key + 1)
                      .Append("\" width=\"").Append(kv.Value.ToString(invariant)).Append("\" customWidth=\"1\"/>");
                sb.Append("</cols>");
            }

            sb.Append("<sheetData>");
            int maxCol = 0;
            foreach (var row in _rows)
            {
                sb.Append("<row r=\"").Append(row.Key + 1).Append('"');
                if (_heights.TryGetValue(row.Key, out var h))
                    sb.Append(" ht=\"").Append(h.ToString(invariant)).Append("\" customHeight=\"1\"");
                sb.Append('>');
                foreach (var cell in row.Value)
                {
                    // Tracks the rightmost used column for the auto-filter range.
                    maxCol = Math.Max(maxCol, cell.Key);
                    string r = ColName(cell.Key) + (row.Key + 1);
                    var (v, st) = (cell.Value.Value, (int)cell.Value.Style);
                    // A null value still writes an empty cell so its style applies. Dates become
                    // OLE Automation serials, and bools use type "b". Numbers without a style get
                    // the Number style and are written with round-trip "R" formatting. Anything
                    // else is written as an inline string in the current culture, passed through
                    // XlsxWriter.Esc.
                    if (v == null) sb.Append("<c r=\"").Append(r).Append("\" s=\"").Append(st).Append("\"/>");
                    else if (v is DateTime dt)
                        sb.Append("<c r=\"").Append(r).Append("\" s=\"").Append(st).Append("\"><v>")
                          .Append(dt.ToOADate().ToString(invariant)).Append("</v></c>");
                    else if (v is bool b)
                        sb.Append("<c r=\"").Append(r).Append("\" s=\"").Append(st).Append("\" t=\"b\"><v>")
                          .Append(b ? 1 : 0).Append("</v></c>");
                    else if (v is int || v is long || v is double || v is float || v is decimal)
                        sb.Append("<c r=\"").Append(r).Append("\" s=\"").Append(st == (int)XlsxStyle.Normal ? (int)XlsxStyle.Number : st)
                          .Append("\"><v>").Append(Convert.ToDouble(v, invariant).ToString("R", invariant)).Append("</v></c>");
                    else
                        sb.Append("<c r=\"").Append(r).Append("\" s=\"").Append(st)
                          .Append("\" t=\"inlineStr\"><is><t xml:space=\"preserve\">")
                          .Append(XlsxWriter.Esc(Convert.ToString(v, CultureInfo.CurrentCulture))).Append("</t></is></c>");
                }
                sb.Append("</row>");
            }
            sb.Append("</sheetData>");
            if (AutoFilter && _rows.Count > 0)
                sb.Append("<autoFilter ref=\"A1:").Append(ColName(maxCol)).Append(Math.Max(1, RowCount)).Append("\"/>");
            if (drawingRelId != null) sb.Append("<drawing r:id=\"").Append(drawingRelId).Append("\"/>");
            sb.Append("</worksheet>");
            return sb.ToString();
        }

        public static string ColName(int col)
        {
            var s = ""; col++;
            // Bijective base 26. For col 26: after the increment col is 27, so r is 0 and gives
            // 'A', and col becomes 1. Then r is 0 again and gives another 'A', so the result is
            // "AA". Likewise 0 gives "A" and 27 gives "AB".
            while (col > 0) { int r = (col - 1) % 26; s = (char)('A' + r) + s; col = (col - r) / 26; }
            return s;
        }
    }

    /// <summary>
    /// Holds one image recorded by XlsxSheet.Image: its zero-based anchor cell, its requested pixel
    /// size, the raw bytes, and the extension chosen from the signature check.
    /// </summary>
    internal sealed class XlsxImage
    {
        public int Row, Col, WidthPx, HeightPx;
        public byte[] Data;
        public string Extension;
    }
}
