namespace Zenvitor.PosMini;

/// <summary>Per-user folder of the Mini till's local files.</summary>
public static class MiniStorage
{
    public static string Root =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenvitor", "POS Mini");
}
