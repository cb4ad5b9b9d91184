/*
 * Builds a maximized, borderless cash-withdrawal dialog. The left card collects an amount and a
 * required reason, and the right column mirrors them in a summary with the estimated cash left
 * afterwards. The constructor creates the shared input and summary controls, and BuildLayout and
 * its helpers place them. WireEvents then links amount changes to UpdateSummary and starts a
 * one-second clock for the date and time rows. Submit, reached from the register button, F5 or the
 * form's AcceptButton, validates, asks for confirmation and passes amount and trimmed reason to
 * the injected register callback. A non-null receipt closes the dialog with OK, while null or an
 * exception keeps it open; the _submitting flag blocks both resubmitting and cancelling while the
 * callback runs.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Zenvitor.PosGourmet.WinForms;
using Zenvitor.PosMini.Core;

namespace Zenvitor.PosMini.WinForms
{
    internal sealed class CashWithdrawalDialog : Form
    {
        /// <summary>
        /// Read-only source of the shift, user, quick amounts, optional estimated cash and document
        /// type id that the layout and summary display.
        /// </summary>
        private readonly CashWithdrawalDialogContext _context;
        /// <summary>
        /// Called once per confirmed attempt with the amount and trimmed reason; a null result
        /// counts as not registered and leaves the dialog open for another try.
        /// </summary>
        private readonly Func<decimal, string, CashWithdrawalReceipt?> _register;
        /// <summary>
        /// Two decimals, upper bound 999999999999 and the control's default lower bound of zero, so
        /// Submit only has to reject zero itself.
        /// </summary>
        private readonly NumericUpDown _amount;
        private readonly TextBox _reason;
        private readonly Label _reasonCount;
        private readonly Label _dateValue;
        private readonly Label _timeValue;
        private readonly Label _amountValue;
        private readonly Label _paymentValue;
        private readonly Label _rubricValue;
        private readonly Label _balanceValue;
        private readonly Label _processing;
        private readonly Button _registerButton;
        /// <summary>
        /// A Windows Forms timer, so its ticks run on the UI thread and may set label text
        /// directly; it is stopped and disposed in the FormClosed handler.
        /// </summary>
        private readonly System.Windows.Forms.Timer _clock = new() { Interval = 1000 };
        /// <summary>
        /// Set only for the duration of the register call; Submit and CancelAndClose return at once
        /// while it is true, so a repeated F5 or Esc during registration does nothing.
        /// </summary>
        private bool _submitting;

        internal CashWithdrawalDialog(CashWithdrawalDialogContext context, Func<decimal, string, CashWithdrawalReceipt?> register)
        {
            _context = context;
            _register = register;
            // These controls are created here rather than in the builders because event handlers
            // and UpdateSummary reach them through fields after layout.
            _amount = new NumericUpDown { DecimalPlaces = 2, Maximum = 999999999999M, ThousandsSeparator = true, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 29F, FontStyle.Bold) };
            _amount.TextAlign = HorizontalAlignment.Right;
            _amount.BorderStyle = BorderStyle.FixedSingle;
            _reason = new TextBox { Multiline = true, MaxLength = 200, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 12F), ScrollBars = ScrollBars.Vertical };
            _reasonCount = ValueLabel("0 / 200", Ui.Muted, 9F);
            _dateValue = ValueLabel("—", null, 10.5F);
            _timeValue = ValueLabel("—", null, 10.5F);
            _amountValue = ValueLabel("AKZ 0,00", Ui.Orange, 12F);
            _paymentValue = ValueLabel("NUMERÁRIO", null, 10.5F);
            _rubricValue = ValueLabel("—", null, 10.5F);
            _balanceValue = ValueLabel("—", Ui.Navy, 12F);
            _processing = ValueLabel(string.Empty, Ui.Muted, 9F);
            _registerButton = Ui.Button("✓  REGISTAR SANGRIA   (F5)", Ui.Green, 62);
            Text = "Sangria de caixa";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            BackColor = Ui.Navy;
            ForeColor = Ui.Text;
            Font = new Font("Segoe UI", 10F);
            KeyPreview = true;
            MinimumSize = new Size(960, 680);
            WindowState = FormWindowState.Maximized;
            BuildLayout();
            PosFormVisualSystem.Apply(this);
            WireEvents();
            // Runs last so the date, time, amount and balance rows replace their placeholder text,
            // and the balance colour chosen there is applied after PosFormVisualSystem.Apply.
            UpdateSummary();
        }

        /// <summary>
        /// Holds the callback's result from the latest attempt; whenever the dialog closes with OK
        /// it is non-null.
        /// </summary>
        internal CashWithdrawalReceipt? Receipt { get; private set; }

        private void BuildLayout()
        {
            Panel header = new() { Dock = DockStyle.Top, Height = 82, BackColor = Ui.Navy, Padding = new Padding(26, 12, 24, 10) };
            Label sangria = new() { Dock = DockStyle.Left, Width = 60, Text = "⇆", TextAlign = ContentAlignment.MiddleCenter, ForeColor = Ui.Orange, Font = new Font("Segoe UI Symbol", 28F, FontStyle.Bold) };
            Label title = new() { Dock = DockStyle.Fill, Text = "SANGRIA DE CAIXA", TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.White, Font = new Font("Segoe UI", 23F, FontStyle.Bold) };
            Button close = Ui.Button("Esc  —  FECHAR", Ui.NavySoft, 50);
            close.Dock = DockStyle.Right;
            close.Width = 160;
            close.DialogResult = DialogResult.Cancel;
            close.Click += (_, _) => CancelAndClose();
            // Docking is processed from the last-added control backwards, so sangria takes the
            // left edge, close the right edge, and title fills the space between them.
            header.Controls.Add(title);
            header.Controls.Add(close);
            header.Controls.Add(sangria);

            TableLayoutPanel body = new() { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(22, 10, 22, 12), BackColor = Ui.Navy };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58F));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42F));
            body.Controls.Add(BuildInputCard(), 0, 0);
            body.Controls.Add(BuildSummaryColumn(), 1, 0);

            TableLayoutPanel footer = new() { Dock = DockStyle.Bottom, Height = 88, ColumnCount = 2, Padding = new Padding(22, 10, 22, 12), BackColor = Ui.Navy };
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42F));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58F));
            Button cancelButton = Ui.Button("×  CANCELAR   (Esc)", Color.FromArgb(92, 108, 126), 62);
            cancelButton.Dock = DockStyle.Fill;
            cancelButton.Margin = new Padding(0, 0, 10, 0);
            cancelButton.DialogResult = DialogResult.Cancel;
            cancelButton.Click += (_, _) => CancelAndClose();
            _registerButton.Dock = DockStyle.Fill;
            _registerButton.Margin = new Padding(10, 0, 0, 0);
            footer.Controls.Add(cancelButton, 0, 0);
            footer.Controls.Add(_registerButton, 1, 0);

            TableLayoutPanel status = new() { Dock = DockStyle.Bottom, Height = 38, ColumnCount = 2, Padding = new Padding(24, 0, 24, 0), BackColor = Color.FromArgb(16, 36, 57) };
            status.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55F));
            status.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45F));
            // The shift id is padded to at least three digits, for example 7 is shown as 007.
            Label contextText = ValueLabel($"TURNO: {_context.Shift.Id:000}   |   CAIXA: {_context.Shift.RegisterName}   |   OPERADOR: {_context.User.DisplayName}", Color.White, 9F);
            contextText.Dock = DockStyle.Fill;
            contextText.TextAlign = ContentAlignment.MiddleLeft;
            Label erpText = ValueLabel($"ERP: REGISTO LOCAL   |   DOCUMENTO ID {_context.DocumentTypeId}", Color.FromArgb(207, 219, 231), 9F);
            erpText.Dock = DockStyle.Fill;
            erpText.TextAlign = ContentAlignment.MiddleRight;
            status.Controls.Add(contextText, 0, 0);
            status.Controls.Add(erpText, 1, 0);

            // Again the last-added control docks first: header takes the top, status the very
            // bottom, footer sits just above status, and body, added first, fills the remaining
            // middle.
            Controls.Add(body);
            Controls.Add(footer);
            Controls.Add(status);
            Controls.Add(header);
            // Enter, when the focused control does not consume it, clicks the register button and
            // so reaches Submit; Escape is intercepted earlier in ProcessCmdKey.
            AcceptButton = _registerButton;
            CancelButton = cancelButton;
        }

        private Control BuildInputCard()
        {
            Panel card = Card();
            card.Margin = new Padding(0, 0, 8, 0);
            // Four fixed-height rows hold the captions, amount box and quick buttons; the leftover
            // height is split 45 to 55 between the reason box and the read-only fields.
            TableLayoutPanel layout = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6 };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 72F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 56F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 45F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 55F));
            layout.Controls.Add(Caption("Valor a retirar"), 0, 0);
            layout.Controls.Add(BuildAmountInput(), 0, 1);
            layout.Controls.Add(BuildQuickAmounts(), 0, 2);
            layout.Controls.Add(Caption("Motivo  *"), 0, 3);
            layout.Controls.Add(BuildReasonInput(), 0, 4);
            layout.Controls.Add(BuildAvailableFields(), 0, 5);
            card.Controls.Add(layout);
            return card;
        }

        private Control BuildAmountInput()
        {
            TableLayoutPanel panel = new() { Dock = DockStyle.Fill, ColumnCount = 2, Margin = new Padding(0, 2, 0, 4) };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90F));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            Label currency = new() { Dock = DockStyle.Fill, Text = "AKZ", TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.FromArgb(230, 236, 244), ForeColor = Color.FromArgb(66, 82, 105), Font = new Font("Segoe UI", 17F, FontStyle.Bold), Margin = Padding.Empty };
            _amount.Margin = Padding.Empty;
            panel.Controls.Add(currency, 0, 0);
            panel.Controls.Add(_amount, 1, 0);
            return panel;
        }

        private Control BuildQuickAmounts()
        {
            TableLayoutPanel panel = new() { Dock = DockStyle.Fill, ColumnCount = 6, Padding = new Padding(0, 5, 0, 5) };
            for (int i = 0; i < 6; i++) panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16.666F));
            // Keeps the first five distinct positive amounts in their given order; for example
            // [1000, 1000, 0, 3000] becomes [1000, 3000].
            var quick = _context.QuickAmounts.Where(value => value > 0).Distinct().Take(5).ToList();
            var defaults = new[] { 500M, 1000, 2000, 5000, 10000 };
            while (quick.Count < 5)
            {
                // Pads with the default at the current count's position, so [1000, 3000] gains
                // 2000, 5000 and 10000 to reach five buttons; a default already shown is passed
                // over for the next one, wrapping to the first, so [2000] gains 1000, 5000, 10000
                // and 500.
                quick.Add(defaults.Skip(quick.Count).Concat(defaults).First(value => !quick.Contains(value)));
            }

            for (int i = 0; i < 5; i++)
            {
                decimal value = quick[i];
                Button button = QuickButton(value.ToString("N0"));
                // Each lambda captures its own per-iteration value, so every button sets its own
                // amount; Math.Min keeps the value inside the control's Maximum.
                button.Click += (_, _) => { _amount.Value = Math.Min(_amount.Maximum, value); _amount.Focus(); };
                panel.Controls.Add(button, i, 0);
            }
            Button other = QuickButton("OUTRO");
            // Selecting the whole text lets the next keystrokes replace the current amount instead
            // of appending to it.
            other.Click += (_, _) => { _amount.Focus(); _amount.Select(0, _amount.Text.Length); };
            panel.Controls.Add(other, 5, 0);
            return panel;
        }

        private Control BuildReasonInput()
        {
            Panel panel = new() { Dock = DockStyle.Fill, Padding = new Padding(0, 0, 0, 8) };
            _reasonCount.Dock = DockStyle.Bottom;
            _reasonCount.Height = 22;
            _reasonCount.TextAlign = ContentAlignment.MiddleRight;
            _reason.PlaceholderText = "Indique o motivo da sangria…";
            // The counter is added after the text box so it docks first at the bottom, and the
            // reason box fills the height above it.
            panel.Controls.Add(_reason);
            panel.Controls.Add(_reasonCount);
            return panel;
        }

        private Control BuildAvailableFields()
        {
            TableLayoutPanel panel = new() { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = new Padding(0, 5, 0, 0) };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            // Payment mode is fixed to cash and every combo is disabled; rubric and entity stay
            // empty, and the operator box only shows the context user's display name.
            ComboBox method = DisabledCombo("Numerário / Cash", true);
            ComboBox rubric = DisabledCombo(string.Empty, false);
            ComboBox entity = DisabledCombo(string.Empty, false);
            TextBox operatorValue = new() { Dock = DockStyle.Fill, ReadOnly = true, Text = _context.User.DisplayName, Font = new Font("Segoe UI", 11F), BackColor = Color.FromArgb(238, 242, 247) };
            panel.Controls.Add(Labeled("Modo de pagamento", method), 0, 0);
            panel.Controls.Add(Labeled("Rubrica de tesouraria  (indisponível)", rubric), 1, 0);
            panel.Controls.Add(Labeled("Entidade  (indisponível)", entity), 0, 1);
            panel.Controls.Add(Labeled("Operador", operatorValue), 1, 1);
            return panel;
        }

        private Control BuildSummaryColumn()
        {
            TableLayoutPanel layout = new() { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, Margin = new Padding(8, 0, 0, 0) };
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 72F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 28F));
            layout.Controls.Add(BuildSummaryCard(), 0, 0);
            Panel warning = new() { Dock = DockStyle.Fill, Margin = new Padding(0, 10, 0, 0), Padding = new Padding(22, 16, 22, 12), BackColor = Color.FromArgb(255, 247, 214) };
            Label warningTitle = Caption("⚠  ATENÇÃO");
            warningTitle.ForeColor = Color.FromArgb(132, 92, 15);
            warningTitle.Dock = DockStyle.Top;
            Label warningText = ValueLabel("Confirme o valor e o motivo antes de registar a sangria.", Color.FromArgb(83, 72, 49), 10F);
            warningText.Dock = DockStyle.Fill;
            warningText.TextAlign = ContentAlignment.MiddleLeft;
            _processing.Dock = DockStyle.Bottom;
            _processing.Height = 24;
            _processing.TextAlign = ContentAlignment.MiddleLeft;
            // Added in reverse of their visual order: the title docks at the top, the _processing
            // status line at the bottom, and the warning text fills between.
            warning.Controls.Add(warningText);
            warning.Controls.Add(_processing);
            warning.Controls.Add(warningTitle);
            layout.Controls.Add(warning, 0, 1);
            return layout;
        }

        private Control BuildSummaryCard()
        {
            Panel card = Card();
            TableLayoutPanel layout = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7 };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
            // One fixed 44-pixel title row, then five rows at 16.5 percent plus a last at 17.5
            // percent, which together make 100 percent for the six summary rows.
            for (int i = 1; i < 6; i++)
            {
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 16.5F));
            }

            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 17.5F));
            Label title = Caption("▣  RESUMO");
            title.Font = new Font("Segoe UI", 14F, FontStyle.Bold);
            layout.Controls.Add(title, 0, 0);
            layout.Controls.Add(SummaryRow("Data", _dateValue), 0, 1);
            layout.Controls.Add(SummaryRow("Hora", _timeValue), 0, 2);
            layout.Controls.Add(SummaryRow("Valor", _amountValue), 0, 3);
            layout.Controls.Add(SummaryRow("Modo de pagamento", _paymentValue), 0, 4);
            layout.Controls.Add(SummaryRow("Rubrica de tesouraria", _rubricValue), 0, 5);
            layout.Controls.Add(SummaryRow("Saldo após sangria (estimado)", _balanceValue, true), 0, 6);
            card.Controls.Add(layout);
            return card;
        }

        private void WireEvents()
        {
            _amount.ValueChanged += (_, _) => UpdateSummary();
            // Matches the 200-character MaxLength of _reason; the initial "0 / 200" text agrees
            // with the empty box.
            _reason.TextChanged += (_, _) => _reasonCount.Text = $"{_reason.TextLength} / 200";
            _registerButton.Click += (_, _) => Submit();
            _clock.Tick += (_, _) => UpdateClock();
            _clock.Start();
            // On first display the amount gets focus with its text selected, so the cashier can
            // type a value straight away.
            Shown += (_, _) => { _amount.Focus(); _amount.Select(0, _amount.Text.Length); };
            // Stops the timer before disposing it so no further tick reaches labels of a closed
            // form.
            FormClosed += (_, _) => { _clock.Stop(); _clock.Dispose(); };
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape and F5 are handled here before the focused control sees them, so both work
            // while typing in the reason box; returning true marks the key as consumed.
            if (keyData == Keys.Escape)
            {
                CancelAndClose();
                return true;
            }
            if (keyData == Keys.F5)
            {
                Submit();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void CancelAndClose()
        {
            // Closing is refused while a registration is in progress.
            if (_submitting) return;
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void Submit()
        {
            if (_submitting) return;
            // Amount is checked before reason, so only the first failing field is reported and
            // focused.
            if (_amount.Value <= 0) { ShowValidation("Informe um valor superior a zero.", _amount); return; }
            if (string.IsNullOrWhiteSpace(_reason.Text)) { ShowValidation("O motivo da sangria é obrigatório.", _reason); return; }
            // Declining the confirmation returns before any state changes, leaving the button
            // enabled and _processing untouched.
            if (!MiniMessage.Confirm(this, $"Confirmar a sangria de {_amount.Value:N2} Kz?\n\nMotivo: {_reason.Text.Trim()}")) return;

            try
            {
                // Guard, disabled button, status text and wait cursor are set before the callback
                // so repeated keys or clicks during the call are ignored.
                _submitting = true;
                _registerButton.Enabled = false;
                _processing.Text = "A registar e a emitir os comprovativos configurados…";
                UseWaitCursor = true;
                // Receipt is assigned before the null check, so a rejected attempt leaves it null
                // rather than holding an earlier value.
                Receipt = _register(_amount.Value, _reason.Text.Trim());
                if (Receipt is null)
                {
                    _processing.Text = "Registo cancelado ou não autorizado.";
                    return;
                }
                // Closing with OK is the only path that hands a receipt back to the caller.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // Any exception from the callback is shown to the user and the dialog stays open
                // with the entered values for a retry.
                _processing.Text = "Não foi possível registar. Corrija os dados e tente novamente.";
                MiniMessage.Error(this, ex.Message);
            }
            finally
            {
                UseWaitCursor = false;
                // Runs on every path, including after Close; the button is only re-enabled while
                // the form is not disposed, and the guard is cleared last.
                if (!IsDisposed) _registerButton.Enabled = true;
                _submitting = false;
            }
        }

        private void ShowValidation(string message, Control control)
        {
            // The message appears both inline in the warning panel and in an error box, then focus
            // moves to the offending field.
            _processing.Text = message;
            MiniMessage.Error(this, message);
            control.Focus();
        }

        private void UpdateSummary()
        {
            UpdateClock();
            _amountValue.Text = $"AKZ {_amount.Value:N2}";
            if (_context.EstimatedCashBefore.HasValue)
            {
                // Estimated balance is the pre-withdrawal estimate minus the amount, for example
                // 15000 - 20000 = -5000, which is shown in the palette's danger colour.
                decimal after = _context.EstimatedCashBefore.Value - _amount.Value;
                _balanceValue.Text = $"AKZ {after:N2}";
                LoginVisualPalette palette = LoginVisualPalette.Zenvitor(Theme.IsDark);
                _balanceValue.ForeColor = after < 0 ? palette.Danger : palette.TextPrimary;
            }
            else
            {
                // Without an estimate the balance row shows a dash in the muted colour instead of
                // a computed figure.
                _balanceValue.Text = "—";
                _balanceValue.ForeColor = LoginVisualPalette.Zenvitor(Theme.IsDark).TextMuted;
            }
        }

        private void UpdateClock()
        {
            // Uses local time, shown as day-month-year and 24-hour time; called on every tick and
            // on every amount change.
            DateTime now = DateTime.Now;
            _dateValue.Text = now.ToString("dd-MM-yyyy");
            _timeValue.Text = now.ToString("HH:mm:ss");
        }

        private static Panel Card() => new() { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(22, 16, 22, 16) };

        private static Button QuickButton(string text)
        {
            return new Button
            {
                Dock = DockStyle.Fill,
                Text = text,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(241, 247, 255),
                ForeColor = Ui.Navy,
                Font = new Font("Segoe UI Semibold", 10F),
                Margin = new Padding(3),
                Cursor = Cursors.Hand,
                FlatAppearance = { BorderColor = Color.FromArgb(116, 164, 226) }
            };
        }

        private static ComboBox DisabledCombo(string text, bool includeValue)
        {
            ComboBox combo = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, Enabled = false, Font = new Font("Segoe UI", 10.5F) };
            // Only when includeValue is true does the combo get text as its single item, selected;
            // otherwise it stays empty and shows nothing.
            if (includeValue) { combo.Items.Add(text); combo.SelectedIndex = 0; }
            return combo;
        }

        private static Control Labeled(string title, Control control)
        {
            // Stacks a 23-pixel bold caption over the control, which is forced to fill the
            // remaining height.
            TableLayoutPanel panel = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = new Padding(4) };
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 23F));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            Label label = Caption(title);
            label.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            control.Dock = DockStyle.Fill;
            panel.Controls.Add(label, 0, 0);
            panel.Controls.Add(control, 0, 1);
            return panel;
        }

        private static Control SummaryRow(string title, Label value, bool emphasized = false)
        {
            TableLayoutPanel panel = new() { Dock = DockStyle.Fill, ColumnCount = 2, Margin = Padding.Empty };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55F));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45F));
            // Title on the left 55 percent, value on the right 45 percent with ellipsis for long
            // text; an emphasized row uses a 9.5-point title instead of 10.
            Label label = ValueLabel(title, Color.FromArgb(66, 82, 105), emphasized ? 9.5F : 10F);
            label.Dock = DockStyle.Fill;
            label.TextAlign = ContentAlignment.MiddleLeft;
            value.Dock = DockStyle.Fill;
            value.TextAlign = ContentAlignment.MiddleRight;
            value.AutoEllipsis = true;
            panel.Controls.Add(label, 0, 0);
            panel.Controls.Add(value, 1, 0);
            return panel;
        }

        /// <summary>
        /// AutoSize is off so the label takes the size its docking gives it instead of fitting its
        /// text.
        /// </summary>
        private static Label Caption(string text) => new() { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Ui.Navy, Font = new Font("Segoe UI", 11F, FontStyle.Bold), AutoSize = false };

        /// <summary>
        /// A null colour falls back to Ui.Navy, which is what the date, time, payment and rubric
        /// rows use.
        /// </summary>
        private static Label ValueLabel(string text, Color? color = null, float size = 10.5F) => new() { Text = text, ForeColor = color ?? Ui.Navy, Font = new Font("Segoe UI Semibold", size), AutoSize = false };
    }
}
