// PLACEHOLDER (issue 4)
using System.Windows.Media;
namespace IxroVio.Views;
public static class WindowIcon { public static ImageSource? Image => null; }
