using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Velocity.Branding;

/// <summary>
/// The Velocity logo, read from the app itself.
///
/// Two forms of it are offered: <see cref="Logo" /> returns the bytes exactly
/// as shipped, and <see cref="Watermark" /> returns a faded PNG copy meant to
/// be drawn behind report content.
/// </summary>
internal static class VelocityBrand
{
    private const string PackUri = "pack://application:,,,/Assets/logo_velocity_light.jpg";
    static readonly object _gate = new();
    private static byte[] _logo;
    /// <summary>
    /// The Tried flags record that a read was attempted, not that it worked, so a missing logo is
    /// looked up once per process and later calls return the cached null.
    /// </summary>
    private static bool _logoTried;
    private static byte[] _watermark;
    private static bool _watermarkTried;

    /// <summary>
    /// The logo exactly as it was published.
    ///
    /// Returned untouched. It is read once; later calls return the same result.
    /// </summary>
    public static byte[] Logo()
    {
        lock (_gate)
        {
            if (_logoTried) return _logo;
            _logoTried = true;
            _logo = TryReadRaw();
            return _logo;
        }
    }

    /// <summary>
    /// The logo faded, for placing behind the report rather than on it.
    ///
    /// A different set of bytes from <see cref="Logo" />: a PNG whose alpha is
    /// scaled by <paramref name="opacity" />. It is computed once; later calls
    /// return that first result whatever opacity they pass.
    /// </summary>
    public static byte[] Watermark(double opacity = 0.08)
    {
        lock (_gate)
        {
            // TryFade calls Logo while _gate is still held here; a C# lock is re-entrant for the
            // same thread, so this does not deadlock.
            if (_watermarkTried) return _watermark;
            _watermarkTried = true;
            // Where WPF is absent (off Windows) TryFade cannot even be compiled; that failure
            // surfaces here, outside its own catch, and leaves no watermark.
            try { _watermark = TryFade(opacity); } catch { }
            return _watermark;
        }
    }

    /// <summary>The raw logo file, from the app's resources or the Assets folder beside it.</summary>
    static byte[] TryReadRaw()
    {
        try
        {
            var packed = PackStream();
            if (packed != null)
            {
                using (var stream = packed)
                using (var ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    // An empty resource stream falls through to the file on disk instead of
                    // caching an empty array.
                    if (ms.Length > 0) return ms.ToArray();
                }
            }
        }
        catch
        {
            // Not available as a pack resource. The file beside the app is the
            // same artwork on disk, so it is read from there instead.
        }

        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", "logo_velocity_light.jpg");
            if (File.Exists(path)) return File.ReadAllBytes(path);
        }
        catch
        {
        }

        // Null when neither source yields bytes, and that null is cached, so callers of Logo and
        // Watermark must handle it.
        return null;
    }

    /// <summary>
    /// The pack resource's stream. A method of its own, so that where WPF is absent the failure to
    /// load it is raised at the call inside TryReadRaw's try, which then reads the file instead.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static Stream PackStream() => Application.GetResourceStream(new Uri(PackUri, UriKind.Absolute))?.Stream;

    /// <summary>
    /// The logo, faded.
    ///
    /// Every pixel's alpha is drawn down by <paramref name="opacity" />; the
    /// colour under it is kept. Multiplying the alpha is what keeps the JPEG's
    /// own background inside the picture, merely lighter, rather than cut out.
    /// </summary>
    static byte[] TryFade(double opacity)
    {
        var raw = Logo();
        if (raw == null) return null;

        try
        {
            // Opacity is clamped to 0.01..1.0; 0.005 becomes 0.01, which takes an alpha of 255
            // down to 3.
            if (opacity < 0.01) opacity = 0.01;
            if (opacity > 1.0) opacity = 1.0;

            BitmapSource frame;
            using (var stream = new MemoryStream(raw))
            {
                // OnLoad decodes the whole image now, which is why frame is still usable after the
                // using block disposes the stream.
                var decoder = BitmapDecoder.Create(stream,
                    BitmapCreateOptions.None,
                    BitmapCacheOption.OnLoad);
                if (decoder.Frames.Count == 0) return null;
                frame = decoder.Frames[0];
            }

            // A JPEG has no alpha channel. Converting first gives one to draw
            // the fade with.
            var bgra = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
            bgra.Freeze();

            int width = bgra.PixelWidth;
            int height = bgra.PixelHeight;
            if (width <= 0 || height <= 0) return null;

            // Bgra32 is four bytes per pixel with alpha last, hence stride width*4 and the loop
            // starting at index 3 and stepping by 4.
            var stride = width * 4;
            var pixels = new byte[stride * height];
            bgra.CopyPixels(pixels, stride, 0);

            // With the default 0.08, a fully opaque alpha of 255 becomes Math.Round(20.4) = 20.
            for (int i = 3; i < pixels.Length; i += 4)
                pixels[i] = (byte)Math.Round(pixels[i] * opacity);

            var faded = BitmapSource.Create(width, height,
                bgra.DpiX, bgra.DpiY,
                PixelFormats.Bgra32, null,
                pixels, stride);
            faded.Freeze();

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(faded));
            using (var ms = new MemoryStream())
            {
                encoder.Save(ms);
                return ms.ToArray();
            }
        }
        catch
        {
            return null;
        }
    }
}
