/*
 * Loads a PNG icon embedded in the assembly, scales it to a square of the asked size, and paints
 * every visible pixel in one colour while keeping its alpha. Results are cached by name, colour
 * and size, so callers share the same bitmap instance on repeat calls.
 */
using System.Drawing.Imaging;
using System.Reflection;

namespace Zenvitor.PosMini.WinForms;

internal static class PosIconProvider
{
    private static readonly Dictionary<(string Name, int Color, int Size), Bitmap> Cache = [];

    internal static Bitmap Get(string name, Color color, int size = 24)
    {
        var key = (name.ToLowerInvariant(), color.ToArgb(), size);
        if (Cache.TryGetValue(key, out var cached)) return cached;

        var assembly = Assembly.GetExecutingAssembly();
        var suffix = $".Assets.Icons.{key.Item1}.png";
        // Takes the first resource whose name ends with ".Assets.Icons.<name>.png", ignoring case,
        // and throws when none matches.
        var resourceName = assembly.GetManifestResourceNames()
                               .FirstOrDefault(value => value.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                           ?? throw new InvalidOperationException($"O ícone incorporado '{name}' não foi encontrado.");

        using var stream = assembly.GetManifestResourceStream(resourceName)!;
        using var source = new Bitmap(stream);
        using var scaled = new Bitmap(source, new Size(size, size));
        var icon = new Bitmap(size, size, PixelFormat.Format32bppArgb);

        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                var alpha = scaled.GetPixel(x, y).A;
                // Only alpha is kept from the source, so the shape survives but its own colours
                // are replaced by the requested one.
                if (alpha > 0) icon.SetPixel(x, y, Color.FromArgb(alpha, color));
            }
        }

        Cache[key] = icon;
        return icon;
    }
}
