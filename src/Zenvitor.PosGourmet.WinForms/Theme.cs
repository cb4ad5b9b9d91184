/*
 * The shared till theme. Colours are read from the current palette on every access, so controls
 * built after a mode change take the new colours. The mode chosen at run time is also kept as the
 * product's preference (a one-word file beside its other local files), so the next start opens in
 * it before any settings are read. PrepareApplication styles each form once, when it is first
 * idle, through PosFormVisualSystem; a screen that themes itself opts out with Ignore.
 */
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace Zenvitor.PosGourmet.WinForms;

public static class Theme
{
    private static readonly ConditionalWeakTable<Control, object> Ignored = new();
    private static readonly ConditionalWeakTable<Form, object> Styled = new();
    private static string _profile = "Zenvitor";

    public static bool IsDark { get; private set; }
    private static LoginVisualPalette Palette => LoginVisualPalette.Zenvitor(IsDark);

    public static Color Background => Palette.Background;
    public static Color BackgroundAlt => Palette.BackgroundAlt;
    public static Color Surface => Palette.Surface;
    public static Color Input => Palette.Input;
    public static Color Raised => Palette.Raised;
    public static Color Text => Palette.TextPrimary;
    public static Color Muted => Palette.TextMuted;
    public static Color Brand => Palette.Brand;
    public static Color Green => Palette.Positive;
    public static Color Red => Palette.Danger;
    public static Color Orange => Palette.Warning;
    // Navy is a title text colour, so it turns light on the dark palette; NavySoft and Blue carry
    // white text.
    public static Color Navy => IsDark ? Color.FromArgb(201, 214, 232) : Color.FromArgb(31, 58, 95);
    public static Color NavySoft => IsDark ? Color.FromArgb(52, 80, 111) : Color.FromArgb(62, 92, 130);
    public static Color Blue => IsDark ? Color.FromArgb(61, 124, 201) : Color.FromArgb(47, 111, 179);

    private static string PreferenceFile => Path.Combine(AppDiagnostics.ProductFolder(_profile), "tema.txt");

    public static void UseProductProfile(string product) => _profile = product;

    public static void LoadPreference() =>
        IsDark = File.Exists(PreferenceFile) && File.ReadAllText(PreferenceFile).Trim() == "escuro";

    public static void SetRuntimeMode(bool dark)
    {
        IsDark = dark;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PreferenceFile)!);
            File.WriteAllText(PreferenceFile, dark ? "escuro" : "claro");
        }
        // An unsaved preference only changes how the next start looks.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public static void PrepareApplication() => Application.Idle += (_, _) =>
    {
        foreach (Form form in Application.OpenForms)
            if (!Styled.TryGetValue(form, out _))
            {
                Styled.Add(form, form.Name);
                PosFormVisualSystem.Apply(form);
            }
    };

    public static void Ignore(Control control) => Ignored.GetValue(control, _ => control.Name);

    internal static bool IsIgnored(Control control) => Ignored.TryGetValue(control, out _);

    public static Button Button(string text, Color color, int height = 52) => new()
    {
        Text = text,
        Height = height,
        BackColor = color,
        ForeColor = Color.White,
        FlatStyle = FlatStyle.Flat,
        Font = new Font("Segoe UI Semibold", 10F),
        Cursor = Cursors.Hand,
        Margin = new Padding(4),
        UseVisualStyleBackColor = false
    };

    public static Label Label(string text, float size = 10, FontStyle style = FontStyle.Regular, Color? color = null)
        => new() { Text = text, AutoSize = true, Font = new Font("Segoe UI", size, style), ForeColor = color ?? Text };
}

public static class PosFormVisualSystem
{
    /// <summary>
    /// Gives inputs and grids the theme's colours and makes unreadable text (for example a label
    /// coloured like the panel it sits on) take the theme's text colour. Buttons and readable
    /// labels keep the colours their screen chose.
    /// </summary>
    public static void Apply(Control root)
    {
        if (Theme.IsIgnored(root))
            return;
        switch (root)
        {
            case TextBoxBase or NumericUpDown or ComboBox or ListBox:
                root.BackColor = Theme.Input;
                root.ForeColor = Theme.Text;
                break;
            case DataGridView grid:
                grid.BackgroundColor = Theme.Surface;
                grid.GridColor = Theme.Muted;
                grid.DefaultCellStyle.BackColor = Theme.Input;
                grid.DefaultCellStyle.ForeColor = Theme.Text;
                break;
            case Label or CheckBox or RadioButton when Math.Abs(root.ForeColor.GetBrightness() - BackColorBehind(root).GetBrightness()) < 0.25f:
                root.ForeColor = Theme.Text;
                break;
        }
        foreach (Control child in root.Controls)
            Apply(child);
    }

    private static Color BackColorBehind(Control control)
    {
        while (control.BackColor.A < 255 && control.Parent is not null)
            control = control.Parent;
        return control.BackColor;
    }
}
