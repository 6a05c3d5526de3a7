/*
 * The icon every window shows. The art is not here yet, so it is a blank placeholder: one
 * transparent pixel made in code.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace IxroVio.Views;

public static class WindowIcon
{
    /// <summary>The windows' icon; blank until the art is added.</summary>
    public static ImageSource Image { get; } = Blank();

    private static BitmapSource Blank()
    {
        var pixel = BitmapSource.Create(1, 1, 96, 96, PixelFormats.Bgra32, null, new byte[4], 4);
        // Frozen, so any window's thread may use it.
        pixel.Freeze();
        return pixel;
    }
}
