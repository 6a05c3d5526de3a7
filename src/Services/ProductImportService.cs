// PLACEHOLDER (issue 9)
namespace IxroVio.Services;
public static class ProductImportService
{
    public static List<string[]> ReadCsv(string path) => throw new NotImplementedException();
    public static List<string[]> ReadExcel(string path) => throw new NotImplementedException();
}
