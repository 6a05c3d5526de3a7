/*
 * Reading a list of categories from a file, as Settings' "Import from a file" does: a CSV with
 * quoted fields, and the first sheet of an .xlsx the test builds itself.
 */
using System.IO.Compression;
using System.Text;
using IxroVio.Services;
using Xunit;

namespace IxroVio.Tests;

/// <summary>
/// xUnit makes a new instance for each test and calls Dispose after it, so each test gets its own
/// temporary folder, deleted when the test ends.
/// </summary>
public class ImportTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// recursive: true, since the folder still holds the test's files.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void CsvKeepsCommasQuotesAndLineBreaksInsideQuotes()
    {
        var path = Path.Combine(_dir, "categories.csv");
        // Rows are expected to break only at line breaks outside quotes. A comma and doubled
        // quotes inside quotes stay data, and the quoted \n stays inside its cell.
        File.WriteAllText(path,
            "Category,Note\r\n\"Oil, ghee\",x\r\n\"Say \"\"cheese\"\"\",\"two\nlines\"\r\n\r\nSoap\r\n");
        var rows = ProductImportService.ReadCsv(path);
        // The file's last line break adds no row; the blank line in the middle is one empty cell.
        Assert.Equal(5, rows.Count);
        Assert.Equal(new[] { "Category", "Note" }, rows[0]);
        Assert.Equal(new[] { "Oil, ghee", "x" }, rows[1]);
        Assert.Equal(new[] { "Say \"cheese\"", "two\nlines" }, rows[2]);
        Assert.Equal(new[] { "" }, rows[3]);
        Assert.Equal(new[] { "Soap" }, rows[4]);
    }

    [Fact]
    public void XlsxGivesOnlyTheFirstSheetsRowsAsText()
    {
        var path = Path.Combine(_dir, "categories.xlsx");
        // Row 3 is a number cell with no t attribute, row 4 starts at column B, and the second
        // sheet's row must not come back.
        WriteWorkbook(path,
            Sheet("<row r=\"1\">" + Text("A1", "Category") + "</row>"
                  + "<row r=\"2\">" + Text("A2", "Rice") + Text("B2", "Grains") + "</row>"
                  + "<row r=\"3\"><c r=\"A3\"><v>2026</v></c></row>"
                  + "<row r=\"4\">" + Text("B4", "Loose") + "</row>"),
            Sheet("<row r=\"1\">" + Text("A1", "Not this one") + "</row>"));
        var rows = ProductImportService.ReadExcel(path);
        Assert.Equal(4, rows.Count);
        Assert.Equal("Category", rows[0][0]);
        Assert.Equal(new[] { "Rice", "Grains" }, rows[1]);
        // The number comes back as its text.
        Assert.Equal("2026", rows[2][0]);
        // The empty A4 is filled with "", which keeps Loose at index 1.
        Assert.Equal(new[] { "", "Loose" }, rows[3]);
    }

    [Fact]
    public void ATextFileNamedXlsxIsRefused()
    {
        // Settings catches this and says it could not read the file.
        var path = Path.Combine(_dir, "categories.xlsx");
        File.WriteAllText(path, "Oil\nSoap\n");
        // ThrowsAny accepts any exception type, so only the failure is pinned, not which error is
        // raised.
        Assert.ThrowsAny<Exception>(() => ProductImportService.ReadExcel(path));
    }

    /// <summary>
    /// Main names the workbook and worksheet elements, Rel the r:id attribute and relationship
    /// types, and Pkg the .rels parts.
    /// </summary>
    private const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private const string Pkg = "http://schemas.openxmlformats.org/package/2006/relationships";

    /// <summary>
    /// An inline string keeps its text in the cell, so no shared strings part is needed. The text
    /// goes in unescaped, so it must not hold &lt; or &amp;.
    /// </summary>
    private static string Text(string cell, string text) =>
        $"<c r=\"{cell}\" t=\"inlineStr\"><is><t>{text}</t></is></c>";

    private static string Sheet(string rows) => $"<worksheet xmlns=\"{Main}\"><sheetData>{rows}</sheetData></worksheet>";

    /// <summary>The smallest workbook Excel's format allows: the parts list, the package's link to the
    /// workbook, the workbook naming its sheets, its links to them, and the sheets.</summary>
    private static void WriteWorkbook(string path, params string[] sheets)
    {
        // Sheet i becomes part sheet{i}.xml, relationship rId{i} and name S{i}. Two sheets give n
        // = [1, 2], and the first argument is listed first, so it is the first sheet.
        var n = Enumerable.Range(1, sheets.Length).ToList();
        var parts = new Dictionary<string, string>
        {
            ["[Content_Types].xml"] =
                "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
                + string.Concat(n.Select(i => $"<Override PartName=\"/xl/worksheets/sheet{i}.xml\" "
                    + "ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>"))
                + "</Types>",
            ["_rels/.rels"] = $"<Relationships xmlns=\"{Pkg}\"><Relationship Id=\"rId1\" "
                + $"Type=\"{Rel}/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>",
            ["xl/workbook.xml"] = $"<workbook xmlns=\"{Main}\" xmlns:r=\"{Rel}\"><sheets>"
                + string.Concat(n.Select(i => $"<sheet name=\"S{i}\" sheetId=\"{i}\" r:id=\"rId{i}\"/>"))
                + "</sheets></workbook>",
            ["xl/_rels/workbook.xml.rels"] = $"<Relationships xmlns=\"{Pkg}\">"
                + string.Concat(n.Select(i => $"<Relationship Id=\"rId{i}\" Type=\"{Rel}/worksheet\" "
                    + $"Target=\"worksheets/sheet{i}.xml\"/>"))
                + "</Relationships>",
        };
        // n is 1-based, hence sheets[i - 1].
        foreach (var i in n) parts[$"xl/worksheets/sheet{i}.xml"] = sheets[i - 1];

        // The archive is disposed when the method returns, after every entry is written, which
        // finishes the file.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, xml) in parts)
        {
            // No byte order mark. Each writer is disposed at the end of its pass, closing the
            // entry before the next one is created, since Create mode writes one entry at a time.
            using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
            writer.Write(xml);
        }
    }
}
