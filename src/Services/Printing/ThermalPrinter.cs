/*
 * Prints on the shop's receipt printer through Windows printing. The text BillText lays out is
 * drawn in a fixed-width font sized so its columns fill the roll, with the UPI QR code under it;
 * the same page serves the preview. Also lists the installed printers and sends the test page for
 * Settings.
 */
using System.IO;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;

namespace IxroVio.Services.Printing;

public static class ThermalPrinter
{
    /// <summary>What the roll cannot print on, each side, in millimetres.</summary>
    private const double EdgeMm = 5;

    /// <summary>The printers on this computer, local and shared, by name. Empty when none can be read.</summary>
    public static List<string> InstalledPrinters()
    {
        try
        {
            using var server = new LocalPrintServer();
            return Queues(server).Select(q => q.FullName).OrderBy(n => n).ToList();
        }
        catch (PrintSystemException e)
        {
            App.Log("Listing the printers", e);
            return new List<string>();
        }
    }

    /// <summary>Sends a row of figures as wide as the roll. Null when sent, else what went wrong.</summary>
    public static string? TestPrint(string printer, int widthMm) => Print(printer, BillText.TestPage(widthMm), null, widthMm);

    /// <summary>
    /// Sends the text, and the QR code for a payment link when there is one, to the printer by
    /// name. Null when sent, else what went wrong, in words for the counter.
    /// </summary>
    public static string? Print(string printer, string text, string? qrLink, int widthMm)
    {
        if (string.IsNullOrWhiteSpace(printer)) return "No printer is chosen. Pick one in Settings.";
        try
        {
            using var server = new LocalPrintServer();
            var queue = Queues(server).FirstOrDefault(q => q.FullName == printer);
            if (queue == null) return $"\"{printer}\" is not on this computer any more. Pick another one in Settings.";
            var dialog = new PrintDialog { PrintQueue = queue };
            var document = Page(text, qrLink, widthMm);
            var pages = ((IDocumentPaginatorSource)document).DocumentPaginator;
            // A roll is as long as the driver says its page is; the width is the paper's.
            pages.PageSize = new Size(document.PageWidth, dialog.PrintableAreaHeight > 0 ? dialog.PrintableAreaHeight : 1122);
            dialog.PrintDocument(pages, "Bill");
            return null;
        }
        catch (Exception e) when (e is PrintSystemException or InvalidOperationException)
        {
            App.Log("Printing on " + printer, e);
            return "The printer did not take it: " + e.Message;
        }
    }

    /// <summary>The page as it prints: the text in a fixed-width font, then the QR code.</summary>
    public static FlowDocument Page(string text, string? qrLink, int widthMm)
    {
        var width = widthMm / 25.4 * 96;
        var inner = width - 2 * EdgeMm / 25.4 * 96;
        var document = new FlowDocument
        {
            PageWidth = width,
            ColumnWidth = width,
            PagePadding = new Thickness(EdgeMm / 25.4 * 96, 0, EdgeMm / 25.4 * 96, 0),
            Background = Brushes.White,
            Foreground = Brushes.Black,
            FontFamily = new FontFamily("Courier New"),
            // Courier New is a hair over 0.6 of its size wide; sized at 0.61 this many columns fill
            // the printable width without a full line wrapping.
            FontSize = inner / (BillText.Columns(widthMm) * 0.61),
            TextAlignment = TextAlignment.Left,
        };
        var paragraph = new Paragraph { Margin = new Thickness(0) };
        foreach (var line in text.Split('\n'))
        {
            paragraph.Inlines.Add(new Run(line));
            paragraph.Inlines.Add(new LineBreak());
        }
        document.Blocks.Add(paragraph);
        if (qrLink != null)
        {
            var image = new Image { Source = Qr(qrLink), Width = inner * 0.6, Height = inner * 0.6 };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
            document.Blocks.Add(new BlockUIContainer(image));
        }
        return document;
    }

    private static IEnumerable<PrintQueue> Queues(LocalPrintServer server) =>
        server.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections });

    private static BitmapImage Qr(string link)
    {
        var png = PngByteQRCodeHelper.GetQRCode(link, QRCodeGenerator.ECCLevel.M, 8);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(png);
        image.EndInit();
        image.Freeze();
        return image;
    }
}
