/*
 * The POS dashboard: the day's and the open shift's sales figures and the documents issued on the
 * chosen day. A chosen document can be printed again, sent by WhatsApp, credited or cancelled,
 * each behind its profile permission: DocTipo;<type>;Reimprimir|WhatsApp|Anular, and creating
 * the credit note type (DocTipo;NC;Criar). Refreshing reads the permissions again with the figures.
 */
using System.Drawing;
using System.Windows.Forms;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Core.Services;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

/// <summary>
/// Every action ends in Reload, which reads the figures, the document list and the permissions
/// again.
/// </summary>
public sealed class DashboardForm : Form
{
    private readonly AccessErpReportReader _reports;
    private readonly ErpUserSession _user;
    private readonly AccessErpCreditNoteManager _creditNotes;
    private readonly AccessErpOperationsManager _operations;
    private readonly AccessErpFiscalDocumentWriter _fiscalWriter;
    private readonly AccessErpPosPermissionReader _permissionReader;
    /// <summary>
    /// This is not readonly because Reload replaces it. The constructor's last step is Reload, so
    /// the map passed in is replaced at once.
    /// </summary>
    private ErpPosPermissionMap _permissions;
    private readonly Label _day = Card(), _shift = Card();
    private readonly Label _date = new() { AutoSize = true, Margin = new Padding(12, 14, 12, 0), Font = new Font("Segoe UI Semibold", 12F) };
    private readonly Label _status = new() { Dock = DockStyle.Bottom, Height = 30, Padding = new Padding(12, 6, 0, 0) };
    private readonly DataGridView _documents = BackOfficeUi.Grid("Documento", "Tipo", "Data", "Cliente", "Total (Kz)", "Estado");
    /// <summary>
    /// Only the date part is kept; Reload stores day.Date.
    /// </summary>
    private DateTime _chosenDay = DateTime.Today;

    public DashboardForm(AccessErpReportReader reports, ErpUserSession user, ZenvitorWhatsAppService whatsApp, AccessErpCreditNoteManager creditNotes,
        AccessErpPosSettingsManager erpSettings, AccessErpOperationsManager operations, AccessErpDocumentOperationsManager documentOperations,
        AccessErpCustomerManager customers, AccessErpFiscalDocumentWriter fiscalWriter, AccessErpPosPermissionReader permissionReader,
        ErpPosPermissionMap permissions, PosService sale, bool themeToggleEnabled, bool isDarkTheme, Action<bool> onThemeChanged)
    {
        (_reports, _user, _creditNotes, _operations, _fiscalWriter, _permissionReader, _permissions) =
            (reports, user, creditNotes, operations, fiscalWriter, permissionReader, permissions);
        BackOfficeUi.Prepare(this, "Dashboard do POS", 1180, 720);
        var cards = new TableLayoutPanel { Dock = DockStyle.Top, Height = 150, ColumnCount = 2, Padding = new Padding(8), ColumnStyles = { new ColumnStyle(SizeType.Percent, 50), new ColumnStyle(SizeType.Percent, 50) } };
        cards.Controls.AddRange([_day, _shift]);
        var days = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 58, Padding = new Padding(8), WrapContents = false };
        days.Controls.AddRange([
            BackOfficeUi.Button("◀ DIA ANTERIOR", DashboardButtonKind.Tab, () => Reload(_chosenDay.AddDays(-1)), 160), _date,
            BackOfficeUi.Button("DIA SEGUINTE ▶", DashboardButtonKind.Tab, () => Reload(_chosenDay.AddDays(1)), 160),
            BackOfficeUi.Button("ACTUALIZAR", DashboardButtonKind.Neutral, () => Reload(_chosenDay), 130)]);
        // The toggle flips the captured isDarkTheme and reports it through onThemeChanged. It then
        // relabels itself with the mode a further click would switch to.
        if (themeToggleEnabled)
        {
            // toggle is declared as null first so the click lambda can refer to the button it
            // belongs to.
            Button? toggle = null;
            toggle = BackOfficeUi.Button(isDarkTheme ? "MODO CLARO" : "MODO ESCURO", DashboardButtonKind.Neutral, () =>
            {
                isDarkTheme = !isDarkTheme;
                onThemeChanged(isDarkTheme);
                toggle!.Text = isDarkTheme ? "MODO CLARO" : "MODO ESCURO";
            }, 140);
            days.Controls.Add(toggle);
        }
        // The customer column (index 3) gets the largest share of the width.
        _documents.Columns[3].FillWeight = 200;

        // The bar flows right to left, so FECHAR is at the right edge and REIMPRIMIR leftmost.
        var bar = BackOfficeUi.Bar(DockStyle.Bottom,
            BackOfficeUi.Button("FECHAR", DashboardButtonKind.Neutral, Close, 120),
            BackOfficeUi.Button("ANULAR", DashboardButtonKind.Danger, () =>
            {
                // Selected throws when no row is chosen or the profile lacks
                // DocTipo;<type>;Anular. BackOfficeUi.Run then shows the message.
                var document = Selected("Anular");
                // A cancelled or blank reason stops here, and nothing is cancelled.
                if (BackOfficeUi.Ask(this, "Anular " + document.Number, "Motivo da anulação") is not { } reason) return;
                documentOperations.Cancel(document.Id, _user, reason);
                // Reload clears the status line, so the confirmation is written after it.
                Reload(_chosenDay);
                _status.Text = $"Documento {document.Number} anulado.";
            }, 130),
            BackOfficeUi.Button("NOTA DE CRÉDITO", DashboardButtonKind.Primary, () =>
            {
                // The permission check and the licence check both run before the question.
                // IssueCreditNote calls Selected(null) again on the current row.
                var document = Selected(null);
                fiscalWriter.ValidateLicenseForDocumentClosing();
                if (PosMessageBox.Show(this, $"Emitir a nota de crédito do que falta creditar de {document.Number}?", "Nota de crédito", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    IssueCreditNote();
            }, 180),
            BackOfficeUi.Button("WHATSAPP", DashboardButtonKind.Neutral, () =>
            {
                // The document is read again by its id for the phone, customer name and total used
                // below.
                var document = reports.ReadDocument(Selected("WhatsApp").Id);
                // The customer's phone is filled in, and the operator may change it.
                if (BackOfficeUi.Ask(this, "Enviar " + document.Number + " por WhatsApp", "Telemóvel", document.CustomerPhone) is not { } phone) return;
                var text = $"Documento {document.Number}\nCliente: {document.CustomerName}\nTotal: {document.Total:N2} Kz";
                // TryQueue only queues the message, which is why the status line says "em envio"
                // rather than sent. A queueing failure is thrown so Run shows it.
                if (!WhatsAppBackgroundSender.TryQueue(whatsApp, phone, text, "reenvio de " + document.Number, out var error))
                    throw new InvalidOperationException("WhatsApp não enviado: " + error);
                _status.Text = $"Documento {document.Number} em envio por WhatsApp para {phone}.";
            }, 130),
            BackOfficeUi.Button("REIMPRIMIR", DashboardButtonKind.Neutral, () =>
            {
                var document = reports.ReadDocument(Selected("Reimprimir").Id);
                // A second copy is printed with an empty Account and a table named "2.ª via". A
                // null result means the document's type has no printer. The POS settings are read
                // at each click.
                _status.Text = SalesDocumentPrinter.PrintIfConfigured(new Account(), new DiningTable { Name = "2.ª via" }, erpSettings.Read(), document) is null
                    ? $"O documento {document.TypeCode} não tem impressora configurada." : $"Documento {document.Number} enviado para a impressora.";
            }, 140));
        Controls.Add(_documents);
        Controls.Add(days);
        Controls.Add(cards);
        Controls.Add(_status);
        Controls.Add(bar);
        // The grid is brought to the front so it fills only what the cards, the day bar, the
        // status line and the bottom bar leave.
        _documents.BringToFront();
        Reload(_chosenDay);
    }

    private static Label Card() => new() { Dock = DockStyle.Fill, Margin = new Padding(6), Padding = new Padding(12), BackColor = Theme.Surface, Font = new Font("Segoe UI", 11F) };

    /// <summary>
    /// Three lines are produced: count, total and VAT; cash in the drawer; and the payments joined
    /// by " · ". With no payments, the text ends at "Recebido: ".
    /// </summary>
    private static string Figures(ErpSalesFigures figures) =>
        $"Documentos: {figures.Documents} · total {figures.Total:N2} Kz · IVA {figures.VatTotal:N2} Kz\nNumerário na gaveta: {figures.Cash:N2} Kz\nRecebido: " +
        string.Join(" · ", figures.Payments.Select(payment => $"{payment.Method} {payment.Amount:N2} Kz"));

    private void Reload(DateTime day)
    {
        // Permissions are read again on every reload, so a change to the profile applies after
        // ACTUALIZAR or after any action.
        _permissions = _permissionReader.Read(_user);
        _chosenDay = day.Date;
        _date.Text = _chosenDay.ToString("dd/MM/yyyy");
        _day.Text = $"VENDAS DE {_chosenDay:dd/MM/yyyy}\n" + Figures(_reports.ReadDayFigures(_chosenDay));
        var shift = _operations.ReadOpenShiftForSales(false);
        // When no shift is open, the card says so and no shift figures are read.
        _shift.Text = shift is null ? "TURNO\nNão existe turno aberto neste posto." : $"TURNO #{shift.Id} · {shift.RegisterName}\n" + Figures(_reports.ReadShiftFigures(shift.Id));
        _documents.Rows.Clear();
        foreach (var document in _reports.ReadDocuments(_chosenDay))
            _documents.Rows[_documents.Rows.Add(document.Number, document.TypeCode, document.IssuedAt.ToString("HH:mm"), document.CustomerName,
                document.Total.ToString("N2"), document.Cancelled ? "Anulado" : "Emitido")].Tag = document;
        _status.Text = "";
    }

    /// <summary>The chosen document, when the profile may do the action on its type (null: create a credit note).</summary>
    private ErpDocumentSummary Selected(string? action)
    {
        var document = _documents.CurrentRow?.Tag as ErpDocumentSummary ?? throw new InvalidOperationException("Seleccione um documento.");
        // A null action checks the DocumentType function for "NC", the right to create credit
        // notes, whatever the chosen document's type. Any other action checks a navigation key,
        // such as "DocTipo;FT;Anular" for an FT document.
        if (action is null ? !_permissions.Allows(GourmetPosFunction.DocumentType, "NC") : !_permissions.AllowsNavigation($"DocTipo;{document.TypeCode};{action}"))
            throw new UnauthorizedAccessException("O perfil não permite esta operação sobre " + document.Number + ".");
        return document;
    }

    /// <summary>Issues on the open shift the credit note of what the chosen document has left to return (behind the licence check).</summary>
    internal void IssueCreditNote()
    {
        var document = Selected(null);
        // The creditable lines are read fresh for this document. The open shift is passed as read,
        // even when none is open.
        var issued = _fiscalWriter.IssueCreditNote(document.Id, _creditNotes.ReadCreditableLines(document.Id), _operations.ReadOpenShiftForSales(false), _user);
        Reload(_chosenDay);
        // The status is set after Reload, because Reload clears it.
        _status.Text = $"Nota de crédito {issued.DocumentNumber} emitida sobre {document.Number}.";
    }
}
