/*
 * Sheets are collected in order with AddSheet, filled by the caller and only serialised when Save
 * runs. Save streams each worksheet part, plus drawing parts for sheets with images, into a new
 * zip as it goes. Meanwhile it builds the content types, workbook and workbook relationships, and
 * writes those last with the fixed styles. Sheet i always maps to part sheet{i}.xml, sheetId i and
 * relationship rId{i}. Media files are numbered across the whole workbook by a counter that is
 * passed through WriteDrawing.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Allevo.Core.Excel
{
    /// <summary>
    /// Dependency-free XLSX writer: a workbook of <see cref="XlsxSheet"/>s saved as an Open XML
    /// package with System.IO.Compression.
    /// </summary>
    public sealed class XlsxWriter
    {
        private const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private const string PkgRel = "http://schemas.openxmlformats.org/package/2006/relationships";
        /// <summary>
        /// Prefixed to every XML part; Put writes UTF-8 without a byte order mark to match it.
        /// </summary>
        private const string Xml = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>";

        /// <summary>
        /// List order is the workbook's tab order and decides each sheet's number.
        /// </summary>
        private readonly List<XlsxSheet> _sheets = new List<XlsxSheet>();

        /// <summary>
        /// The writer keeps the returned sheet, so rows and images added to it any time before Save
        /// are included.
        /// </summary>
        public XlsxSheet AddSheet(string name)
        {
            var sheet = new XlsxSheet(name);
            _sheets.Add(sheet);
            return sheet;
        }

        public void Save(string path)
        {
            // FileMode.Create replaces an existing file. Entries are written as soon as they are
            // ready because ZipArchive in Create mode only adds entries.
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                // Media files get their content types only from these extension defaults; sheets
                // and drawings get overrides added in the loop.
                var types = new StringBuilder(Xml + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                    + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                    + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                    + "<Default Extension=\"png\" ContentType=\"image/png\"/>"
                    + "<Default Extension=\"jpeg\" ContentType=\"image/jpeg\"/>"
                    + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
                    + "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>");
                var book = new StringBuilder(Xml + "<workbook xmlns=\"" + Main + "\" xmlns:r=\"" + Rel + "\"><sheets>");
                var bookRels = new StringBuilder(Xml + "<Relationships xmlns=\"" + PkgRel + "\">");
                // Shared counter so media names never repeat: two images on sheet 1 become image1
                // and image2, and sheet 2's first image becomes image3.
                int media = 0;
                // Runs 1-based because part names, sheetId and relationship ids all start at 1.
                for (int i = 1; i <= _sheets.Count; i++)
                {
                    var sheet = _sheets[i - 1];
                    types.Append("<Override PartName=\"/xl/worksheets/sheet").Append(i)
                         .Append(".xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>");
                    // Escaped because the name sits in an attribute: "Parts & <list>" is written
                    // as "Parts &amp; &lt;list&gt;".
                    book.Append("<sheet name=\"").Append(Esc(sheet.Name)).Append("\" sheetId=\"").Append(i)
                        .Append("\" r:id=\"rId").Append(i).Append("\"/>");
                    bookRels.Append("<Relationship Id=\"rId").Append(i).Append("\" Type=\"").Append(Rel)
                            .Append("/worksheet\" Target=\"worksheets/sheet").Append(i).Append(".xml\"/>");
                    string drawingRelId = null;
                    if (sheet.Images.Count > 0)
                    {
                        // rId1 cannot clash, because the sheet's own rels part holds only this one
                        // relationship.
                        drawingRelId = "rId1";
                        types.Append("<Override PartName=\"/xl/drawings/drawing").Append(i)
                             .Append(".xml\" ContentType=\"application/vnd.openxmlformats-officedocument.drawing+xml\"/>");
                        Put(zip, "xl/worksheets/_rels/sheet" + i + ".xml.rels", Xml + "<Relationships xmlns=\"" + PkgRel + "\">"
                            + "<Relationship Id=\"rId1\" Type=\"" + Rel + "/drawing\" Target=\"../drawings/drawing" + i + ".xml\"/></Relationships>");
                        media = WriteDrawing(zip, i, sheet.Images, media);
                    }
                    // A null id leaves the drawing reference out of the sheet XML, so sheets
                    // without images get no rels part.
                    Put(zip, "xl/worksheets/sheet" + i + ".xml", sheet.ToXml(drawingRelId));
                }
                // Styles take the id after the last sheet. With two sheets, the sheets use rId1
                // and rId2 and styles use rId3.
                bookRels.Append("<Relationship Id=\"rId").Append(_sheets.Count + 1).Append("\" Type=\"").Append(Rel)
                        .Append("/styles\" Target=\"styles.xml\"/></Relationships>");
                Put(zip, "[Content_Types].xml", types.Append("</Types>").ToString());
                Put(zip, "_rels/.rels", Xml + "<Relationships xmlns=\"" + PkgRel + "\"><Relationship Id=\"rId1\" Type=\"" + Rel
                    + "/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
                Put(zip, "xl/workbook.xml", book.Append("</sheets></workbook>").ToString());
                Put(zip, "xl/_rels/workbook.xml.rels", bookRels.ToString());
                Put(zip, "xl/styles.xml", Styles);
            }
        }

        /// <summary>The drawing part, its rels and the media files; returns the last media number used.</summary>
        private static int WriteDrawing(ZipArchive zip, int sheetNo, List<XlsxImage> images, int media)
        {
            // Each image gets a one-cell anchor at its Col and Row with zero offsets, plus a
            // relationship rId{n} in this drawing's own rels part.
            var drawing = new StringBuilder(Xml + "<xdr:wsDr xmlns:xdr=\"http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing\""
                + " xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:r=\"" + Rel + "\">");
            var rels = new StringBuilder(Xml + "<Relationships xmlns=\"" + PkgRel + "\">");
            for (int n = 1; n <= images.Count; n++)
            {
                var img = images[n - 1];
                // Pre-increment, so the workbook's first image is image1; the extension comes from
                // the image and must match a default content type above.
                string file = "image" + (++media) + "." + img.Extension;
                // Image bytes go straight to the entry stream, since Put only writes text.
                using (var s = zip.CreateEntry("xl/media/" + file).Open()) s.Write(img.Data, 0, img.Data.Length);
                rels.Append("<Relationship Id=\"rId").Append(n).Append("\" Type=\"").Append(Rel)
                    .Append("/image\" Target=\"../media/").Append(file).Append("\"/>");
                // Sizes are in EMU: 9525 per pixel at 96 dpi.
                drawing.Append("<xdr:oneCellAnchor><xdr:from><xdr:col>").Append(img.Col).Append("</xdr:col><xdr:colOff>0</xdr:colOff><xdr:row>")
                       .Append(img.Row).Append("</xdr:row><xdr:rowOff>0</xdr:rowOff></xdr:from><xdr:ext cx=\"").Append(img.WidthPx * 9525L)
                       .Append("\" cy=\"").Append(img.HeightPx * 9525L).Append("\"/><xdr:pic><xdr:nvPicPr><xdr:cNvPr id=\"").Append(n + 1)
                       .Append("\" name=\"Picture ").Append(n).Append("\"/><xdr:cNvPicPr/></xdr:nvPicPr><xdr:blipFill><a:blip r:embed=\"rId").Append(n)
                       .Append("\"/><a:stretch><a:fillRect/></a:stretch></xdr:blipFill><xdr:spPr><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></xdr:spPr>")
                       .Append("</xdr:pic><xdr:clientData/></xdr:oneCellAnchor>");
            }
            Put(zip, "xl/drawings/drawing" + sheetNo + ".xml", drawing.Append("</xdr:wsDr>").ToString());
            Put(zip, "xl/drawings/_rels/drawing" + sheetNo + ".xml.rels", rels.Append("</Relationships>").ToString());
            return media;
        }

        /// <summary>cellXfs in <see cref="XlsxStyle"/> order; 22 is the built-in "m/d/yy h:mm" date format.</summary>
        private const string Styles = Xml + "<styleSheet xmlns=\"" + Main + "\">"
            + "<fonts count=\"2\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"11\"/><name val=\"Calibri\"/></font></fonts>"
            + "<fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills>"
            + "<borders count=\"1\"><border><left/><right/><top/><bottom/><diagonal/></border></borders>"
            + "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>"
            + "<cellXfs count=\"5\">"
            + "<xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/>"
            + "<xf numFmtId=\"0\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\"/>"
            + "<xf numFmtId=\"22\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\"/>"
            + "<xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyAlignment=\"1\"><alignment wrapText=\"1\" vertical=\"top\"/></xf>"
            + "<xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\"/>"
            + "</cellXfs><cellStyles count=\"1\"><cellStyle name=\"Normal\" xfId=\"0\" builtinId=\"0\"/></cellStyles></styleSheet>";

        private static void Put(ZipArchive zip, string name, string text)
        {
            // Disposing the writer flushes the text and closes the entry stream before the next
            // entry is created.
            using (var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false)))
                w.Write(text);
        }

        /// <summary>Escapes text for XML element content and attribute values.</summary>
        internal static string Esc(string s)
        {
            // Null and empty both give an empty string.
            if (string.IsNullOrEmpty(s)) return string.Empty;
            // The ampersand must be replaced first; otherwise the "&lt;" made for "<" would become
            // "&amp;lt;".
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }
    }
}
