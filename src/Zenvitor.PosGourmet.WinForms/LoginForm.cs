/*
 * The till's sign-in window: the company to open, and the ERP login name and password that the
 * company's ERP checks (AccessErpUserAuthenticator). Success leaves the company's configuration
 * and the session behind and closes with OK; a refusal is shown in the window, which stays open.
 * The theme button switches light and dark at once and reports the new mode to the caller, which
 * saves it. Colours come from the login palette by each control's role.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

/// <summary>
/// All controls sit at fixed pixel positions inside the 440×480 client area.
/// </summary>
public sealed class LoginForm : Form
{
    private readonly Action<bool> _onThemeToggled;
    /// <summary>
    /// Each control registered through Add is recoloured by ApplyPalette on every theme change. A
    /// control left out keeps its default colours.
    /// </summary>
    private readonly List<(Control Control, LoginVisualRole Role)> _roles = [];
    private readonly ComboBox _company = new() { DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Empresa", DisplayMember = nameof(ZenvitorErpCompany.Name) };
    private readonly TextBox _login = new() { AccessibleName = "Utilizador" };
    private readonly TextBox _password = new() { AccessibleName = "Palavra-passe", UseSystemPasswordChar = true };
    private readonly Label _message = new() { AccessibleName = "Mensagem" };

    public LoginForm(IReadOnlyList<ZenvitorErpCompany> companies, int preselectedCompanyId, string title, Action<bool> onThemeToggled)
    {
        _onThemeToggled = onThemeToggled;
        Theme.Ignore(this);
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(440, 480);
        Font = new Font("Segoe UI", 11F);
        // The form itself is registered, so its background follows the palette.
        Add(this, LoginVisualRole.Background);

        var header = Add(new Panel { Bounds = new Rectangle(0, 0, 440, 100) }, LoginVisualRole.Brand);
        header.Controls.Add(Add(new Label { Text = title, Bounds = new Rectangle(24, 16, 300, 40), Font = new Font("Segoe UI Semibold", 18F) }, LoginVisualRole.Brand));
        header.Controls.Add(Add(new Label { Text = "Zenvitor ERP · iniciar sessão", Bounds = new Rectangle(24, 60, 300, 26) }, LoginVisualRole.Brand));
        var theme = Add(new LoginButton(LoginGlyph.Theme, "Tema claro ou escuro") { Bounds = new Rectangle(336, 28, 40, 40) }, LoginVisualRole.Brand);
        theme.Click += (_, _) => ToggleTheme();
        // This button's DialogResult closes the form with Cancel. As CancelButton, it also answers
        // Escape.
        var exit = Add(new LoginButton(LoginGlyph.Exit, "Sair") { Bounds = new Rectangle(384, 28, 40, 40), DialogResult = DialogResult.Cancel }, LoginVisualRole.Brand);
        header.Controls.AddRange([theme, exit]);

        // The rows are 72 pixels apart: the captions are at 116, 188 and 260, and y ends at 332.
        var y = 116;
        foreach (var (caption, input) in new (string, Control)[] { ("Empresa", _company), ("Utilizador", _login), ("Palavra-passe", _password) })
        {
            Controls.Add(Add(new Label { Text = caption, Bounds = new Rectangle(32, y, 376, 24) }, LoginVisualRole.Secondary));
            // The password box is 330 wide instead of 376 to leave room for the eye button at x
            // 368.
            input.Bounds = new Rectangle(32, y + 26, input == _password ? 330 : 376, 30);
            Controls.Add(Add(input, LoginVisualRole.Surface));
            y += 72;
        }
        // y - 46 is 286, the password box's top (260 + 26), so the eye sits beside the box.
        var eye = Add(new LoginButton(LoginGlyph.Eye, "Mostrar a palavra-passe") { Bounds = new Rectangle(368, y - 46, 40, 30) }, LoginVisualRole.Secondary);
        eye.Click += (_, _) => _password.UseSystemPasswordChar = !_password.UseSystemPasswordChar;
        // The message takes y 332 to 380, and the sign-in button spans 388 to 440, inside the
        // 480-pixel height.
        _message.Bounds = new Rectangle(32, y, 376, 48);
        var signIn = Add(new LoginButton(null, "ENTRAR") { Bounds = new Rectangle(32, y + 56, 376, 52), Font = new Font("Segoe UI Semibold", 12F) }, LoginVisualRole.Primary);
        signIn.Click += (_, _) => SignIn();
        Controls.AddRange([eye, Add(_message, LoginVisualRole.Danger), signIn, header]);
        // Enter in any field runs SignIn.
        AcceptButton = signIn;
        CancelButton = exit;

        _company.Items.AddRange(companies.ToArray());
        // FindIndex gives -1 when the preselected id is absent, and Math.Max turns that into the
        // first company. An empty list selects nothing, so SignIn asks for a company.
        _company.SelectedIndex = companies.Count == 0 ? -1 : Math.Max(0, companies.ToList().FindIndex(company => company.Id == preselectedCompanyId));
        // Focus is set on Shown, because the box cannot take focus before the window is visible.
        Shown += (_, _) => _login.Focus();
        // The current mode is applied before the window is first shown.
        ApplyPalette();
    }

    /// <summary>
    /// This is set only after a successful sign-in, so it stays null when the window is cancelled.
    /// </summary>
    public ZenvitorErpConfiguration? Configuration { get; private set; }

    public ErpUserSession? Session { get; private set; }

    private T Add<T>(T control, LoginVisualRole role) where T : Control
    {
        _roles.Add((control, role));
        return control;
    }

    private void SignIn()
    {
        if (_company.SelectedItem is not ZenvitorErpCompany company)
        {
            _message.Text = "Seleccione a empresa.";
            return;
        }
        Cursor = Cursors.WaitCursor;
        try
        {
            var configuration = ZenvitorErpConfiguration.LoadConfigured(company);
            // The login name is trimmed and the password is not. If this throws, neither Session
            // nor Configuration is set.
            Session = new AccessErpUserAuthenticator(configuration).Authenticate(_login.Text.Trim(), _password.Text);
            Configuration = configuration;
            DialogResult = DialogResult.OK;
        }
        catch (UnauthorizedAccessException ex)
        {
            // A refusal shows its message and selects the password for retyping, with no log line.
            _message.Text = ex.Message;
            _password.SelectAll();
            _password.Focus();
        }
        catch (Exception ex)
        {
            // Settings or database failures are worth a log line; a refused password is not.
            AppDiagnostics.Log(ex, "Início de sessão");
            _message.Text = ex.Message;
        }
        finally
        {
            // The finally block restores the cursor on every path, including the two catch blocks.
            Cursor = Cursors.Default;
        }
    }

    private void ToggleTheme()
    {
        // The mode is flipped for the whole program; the caller saves it through _onThemeToggled.
        Theme.SetRuntimeMode(!Theme.IsDark);
        ApplyPalette();
        _onThemeToggled(Theme.IsDark);
    }

    private void ApplyPalette()
    {
        var palette = LoginVisualPalette.Zenvitor(Theme.IsDark);
        foreach (var (control, role) in _roles)
            if (control is ILoginVisualControl visual) visual.ApplyPalette(palette, role);
            else (control.BackColor, control.ForeColor) = Colors(palette, role);
        // Invalidate(true) repaints the child controls, so the glyphs redraw in their new
        // ForeColor.
        Invalidate(true);
    }

    /// <summary>
    /// The default case covers Brand, Primary and any other role, giving the brand colour with
    /// white text.
    /// </summary>
    private static (Color Back, Color Fore) Colors(LoginVisualPalette palette, LoginVisualRole role) => role switch
    {
        LoginVisualRole.Background => (palette.Background, palette.TextPrimary),
        LoginVisualRole.BackgroundAlt => (palette.BackgroundAlt, palette.TextPrimary),
        // Inputs are the surfaces the operator types on.
        LoginVisualRole.Surface => (palette.Input, palette.TextPrimary),
        LoginVisualRole.Secondary => (palette.Background, palette.TextSecondary),
        LoginVisualRole.Muted => (palette.Background, palette.TextMuted),
        LoginVisualRole.Danger => (palette.Background, palette.Danger),
        LoginVisualRole.Positive => (palette.Positive, Color.White),
        _ => (palette.Brand, Color.White)
    };

    /// <summary>A flat button in its role's colours, with a drawn glyph instead of text when it has one.</summary>
    private sealed class LoginButton : Button, ILoginVisualControl
    {
        /// <summary>
        /// A null glyph makes a plain text button.
        /// </summary>
        private readonly LoginGlyph? _glyph;

        public LoginButton(LoginGlyph? glyph, string text)
        {
            _glyph = glyph;
            // A glyph button shows no text; its text stays as AccessibleName for screen readers.
            Text = glyph is null ? text : "";
            AccessibleName = text;
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            UseVisualStyleBackColor = false;
            Cursor = Cursors.Hand;
            // Tab skips glyph buttons, so the theme, exit and eye buttons are reached by mouse;
            // exit also answers Escape.
            TabStop = glyph is null;
        }

        public void ApplyPalette(LoginVisualPalette palette, LoginVisualRole role)
        {
            (BackColor, ForeColor) = Colors(palette, role);
            // The hover colour is the back colour lightened by 20%.
            FlatAppearance.MouseOverBackColor = ControlPaint.Light(BackColor, 0.2f);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (_glyph is not { } glyph) return;
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // A 20×20 box is centred in the button; on a 40×40 button it starts at (10,10).
            var box = new Rectangle((Width - 20) / 2, (Height - 20) / 2, 20, 20);
            using var pen = new Pen(ForeColor, 2f);
            using var brush = new SolidBrush(ForeColor);
            switch (glyph)
            {
                case LoginGlyph.Eye:
                    // The eye is a 20×12 outline with an 8×8 pupil centred in the box.
                    g.DrawEllipse(pen, box.X, box.Y + 4, box.Width, box.Height - 8);
                    g.FillEllipse(brush, box.X + 6, box.Y + 6, 8, 8);
                    break;
                case LoginGlyph.Theme:
                    g.DrawEllipse(pen, box);
                    // GDI+ angles run clockwise from the right, so a pie from 90° sweeping 180°
                    // fills the circle's left half.
                    g.FillPie(brush, box, 90, 180);
                    break;
                case LoginGlyph.Exit:
                    // A power sign: a ring open at the top and a bar through the opening.
                    g.DrawArc(pen, box, -60, 300);
                    g.DrawLine(pen, box.X + 10, box.Y - 2, box.X + 10, box.Y + 9);
                    break;
            }
        }
    }
}
