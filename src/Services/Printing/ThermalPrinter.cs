// PLACEHOLDER (issue 5)
namespace IxroVio.Services.Printing;
public static class ThermalPrinter
{
    public static List<string> InstalledPrinters() => new();
    public static string? TestPrint(string printer, int widthMm) => throw new NotImplementedException();
}
