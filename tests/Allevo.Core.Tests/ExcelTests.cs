/*
 * Round-trip tests in which XlsxWriter output is read back by XlsxReader and compared as text.
 * They cover typed cells, escaped names, a custom number format patched into the saved styles, and
 * the drawing and media parts for an image. They also check CSV parsing across delimiters, quoting
 * and encodings, and ReadTable keying rows by header. Each file goes to a path from the TestFiles
 * base.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Allevo.Core.Excel;
using Xunit;

namespace Allevo.Core.Tests
{
    public class ExcelTests : TestFiles
    {
        [Fact]
        public void SavedWorkbookReadsBackWithTypedCells()
        {
            var book = new XlsxWriter();
            // XML special characters in the sheet name test escaping in the workbook part.
            var sheet = book.AddSheet("Parts & <list>");
            sheet.Header("Name", "Qty", "Ok", "When", "Day");
            // Booleans read back as TRUE and FALSE; the date with a time keeps hours and minutes,
            // and the midnight one reads back as a date only.
            sheet.AppendRow(new object[] { "a & <b> \"c\"", 42, true, new DateTime(2026, 3, 4, 13, 30, 0), new DateTime(2026, 3, 5) });
            // The shorter row reads back with only its three cells, without padding.
            sheet.AppendRow(new object[] { "x", 2.5, false });
            sheet.AutoFit();
            book.AddSheet("Second").AppendRow(new object[] { "other" });
            string path = PathOf("book.xlsx");
            book.Save(path);

            Assert.Equal(new[] { "Parts & <list>", "Second" }, XlsxReader.SheetNames(path));
            var rows = XlsxReader.Read(path);
            Assert.Equal(new[] { "Name", "Qty", "Ok", "When", "Day" }, rows[0]);
            Assert.Equal(new[] { "a & <b> \"c\"", "42", "TRUE", "2026-03-04 13:30", "2026-03-05" }, rows[1]);
            Assert.Equal(new[] { "x", "2.5", "FALSE" }, rows[2]);
            // Looking up "second" finds "Second", so sheet names are matched ignoring case.
            Assert.Equal("other", XlsxReader.Read(path, "second")[0][0]);
        }

        [Fact]
        public void CustomNumberFormatWithColourAndTextIsNotADate()
        {
            var book = new XlsxWriter();
            book.AddSheet("Stock").AppendRow(new object[] { 42, -7 });
            string path = PathOf("formats.xlsx");
            book.Save(path);
            // Update mode can't rewrite an entry in place, so styles.xml is read, deleted and
            // created again.
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Update))
            {
                var entry = zip.GetEntry("xl/styles.xml");
                string styles;
                using (var r = new StreamReader(entry.Open())) styles = r.ReadToEnd();
                entry.Delete();
                // The last cellXfs entry is the last xf starting this way; 16 is the length of the
                // matched text, so only its format id changes to 164.
                int last = styles.LastIndexOf("<xf numFmtId=\"0\"", StringComparison.Ordinal);
                styles = styles.Substring(0, last) + "<xf numFmtId=\"164\"" + styles.Substring(last + 16);
                // numFmts goes before fonts, as the schema orders. The quoted literal and the
                // [Red] section make a format whose text holds a date letter, yet the numbers must
                // still read as 42 and -7.
                styles = styles.Replace("<fonts", "<numFmts count=\"1\"><numFmt numFmtId=\"164\" formatCode=\"#,##0 &quot;adet&quot;;[Red]-#,##0\"/></numFmts><fonts");
                using (var w = new StreamWriter(zip.CreateEntry("xl/styles.xml").Open())) w.Write(styles);
            }
            Assert.Equal(new[] { "42", "-7" }, XlsxReader.Read(path)[0]);
        }

        [Fact]
        public void SheetWithImageHoldsDrawingAndMedia()
        {
            // Arbitrary bytes; they only need to come back unchanged.
            byte[] png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3 };
            var book = new XlsxWriter();
            var sheet = book.AddSheet("Pictures");
            sheet.AppendRow(new object[] { "part" });
            sheet.Image(0, 1, png, 40, 20);
            string path = PathOf("pictures.xlsx");
            book.Save(path);

            using (var zip = ZipFile.OpenRead(path))
            {
                string Text(string name) { using (var r = new StreamReader(zip.GetEntry(name).Open())) return r.ReadToEnd(); }
                // Follows the chain sheet to drawing to image to media file, plus the content-type
                // override for the drawing.
                Assert.Contains("<drawing r:id=\"rId1\"/>", Text("xl/worksheets/sheet1.xml"));
                Assert.Contains("../drawings/drawing1.xml", Text("xl/worksheets/_rels/sheet1.xml.rels"));
                Assert.Contains("r:embed=\"rId1\"", Text("xl/drawings/drawing1.xml"));
                Assert.Contains("../media/image1.png", Text("xl/drawings/_rels/drawing1.xml.rels"));
                Assert.Contains("/xl/drawings/drawing1.xml", Text("[Content_Types].xml"));
                using (var m = new MemoryStream()) { zip.GetEntry("xl/media/image1.png").Open().CopyTo(m); Assert.Equal(png, m.ToArray()); }
            }
            // Adding the drawing leaves the cell data readable.
            Assert.Equal("part", XlsxReader.Read(path)[0][0]);
        }

        [Fact]
        public void CsvWithSemicolonsAndQuotes()
        {
            string path = PathOf("list.csv");
            // Covers a byte order mark, CRLF lines, ';' as the delimiter and a quoted field
            // holding a delimiter and doubled quotes.
            File.WriteAllText(path, "Code;Note\r\nA1;\"x; \"\"quoted\"\"\"\r\nB2;plain\r\n", new UTF8Encoding(true));
            var rows = XlsxReader.ReadCsv(path);
            // ReadCsv counts the header as a row.
            Assert.Equal(3, rows.Count);
            Assert.Equal(new[] { "A1", "x; \"quoted\"" }, rows[1]);
            Assert.Equal(new[] { "B2", "plain" }, rows[2]);
        }

        [Fact]
        public void CsvInWindows1254()
        {
            string path = PathOf("tr.csv");
            // No byte order mark, ',' as the delimiter and LF lines; the reader must still decode
            // the Turkish letters correctly.
            File.WriteAllBytes(path, Encoding.GetEncoding(1254).GetBytes("Ad,Şehir\nIşık,Çorum\n"));
            var rows = XlsxReader.ReadCsv(path);
            Assert.Equal(new[] { "Ad", "Şehir" }, rows[0]);
            Assert.Equal(new[] { "Işık", "Çorum" }, rows[1]);
        }

        [Fact]
        public void TableKeysRowsByHeaderAndSkipsBlankRows()
        {
            string path = PathOf("table.csv");
            // The header ends with an empty column, the first row has an extra value, the third is
            // all delimiters and the last is short.
            File.WriteAllText(path, "Code;Name;\nA1;Bolt;extra\n;;\nB2\n");
            var rows = XlsxReader.ReadTable(path);
            Assert.Equal(2, rows.Count);
            Assert.Equal("Bolt", rows[0]["name"]);
            // Two keys only: the cell under the empty header and the extra value are both dropped.
            Assert.Equal(2, rows[0].Count);
            Assert.Equal("B2", rows[1]["Code"]);
            // A cell missing from a short row reads as "", not as an absent key.
            Assert.Equal("", rows[1]["Name"]);
        }
    }
}
