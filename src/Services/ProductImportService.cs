/*
 * Reads a list a shop brings from elsewhere - a CSV file, or the first sheet of a spreadsheet - into
 * rows of cell texts, for Settings' "Import from a file". What the rows mean is the caller's to say;
 * this only reads them. A CSV field in double quotes may hold commas, line breaks and doubled quotes.
 */
using System.Globalization;
using System.IO;
using System.Text;
using ExcelDataReader;

namespace IxroVio.Services;

public static class ProductImportService
{
    /// <summary>Every line of a CSV file as its fields. A line break inside quotes stays in the field, and
    /// a file's last line break adds no empty row.</summary>
    public static List<string[]> ReadCsv(string path)
    {
        var text = File.ReadAllText(path);
        var rows = new List<string[]>();
        var row = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted)
            {
                // A doubled quote is a quote in the text; a single one closes the field.
                if (c != '"') field.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                else quoted = false;
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { row.Add(field.ToString()); field.Clear(); }
            else if (c is '\r' or '\n')
            {
                // \r\n is one line break.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                row.Add(field.ToString());
                field.Clear();
                rows.Add(row.ToArray());
                row.Clear();
            }
            else field.Append(c);
        }
        if (field.Length > 0 || row.Count > 0)
        {
            row.Add(field.ToString());
            rows.Add(row.ToArray());
        }
        return rows;
    }

    /// <summary>Every row of the first sheet of an .xlsx (or an old .xls) as cell texts; an empty cell
    /// reads as "", and a number as it would be typed (2026, 12.5).</summary>
    public static List<string[]> ReadExcel(string path)
    {
        // The old .xls format names its text by Windows code pages, which .NET brings only on request.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = ExcelReaderFactory.CreateReader(stream);
        var rows = new List<string[]>();
        while (reader.Read())
        {
            var cells = new string[reader.FieldCount];
            for (var i = 0; i < cells.Length; i++)
                cells[i] = Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture) ?? string.Empty;
            rows.Add(cells);
        }
        return rows;
    }
}
