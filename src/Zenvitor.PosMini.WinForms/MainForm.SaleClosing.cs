/*
 * Runs the pharmacy counter's sale workflow on top of the shared sale service. Closing a sale
 * checks the cart, the shift and the document type, then takes payment through a modal dialog. It
 * issues the main fiscal document and, when the account carries a participation allocation, also a
 * credit note and a current-account document for the participating entity, and links all three.
 * Restricted actions go to profile permissions first and fall back to supervisor credentials.
 * After every change, RefreshAll rebuilds the cart grid, totals, customer card and status panels
 * from the current account.
 */
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Infrastructure;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;

namespace Zenvitor.PosMini.WinForms;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Validation failures surface as InvalidOperationException, while a cancelled dialog or a
    /// refusing PharmacyCanClose hook returns silently with nothing issued.
    /// </summary>
    private void CloseSale()
    {
        // The hook is checked before any dialog so the sale can be refused up front, and checked
        // again after payment because state can change while the payment dialog is open.
        if (PharmacyCanClose is not null && !PharmacyCanClose()) return;
        Account account = _sale.CurrentAccount ?? throw new InvalidOperationException("Não existe venda activa.");
        // Removed lines stay in Lines with IsRemoved set, so only live lines count toward the
        // non-empty rule.
        if (!account.Lines.Any(line => !line.IsRemoved)) throw new InvalidOperationException("A venda não possui artigos.");
        // Makes sure a shift is open and the account has a valid document type and operational
        // context before the payment dialog reads them.
        EnsureShiftAndContext();
        if (_sale.SalesDocumentTypes.Count == 0) throw new InvalidOperationException("O perfil não possui permissão para emitir documentos de venda no POS.");
        ErpPosSettings erp = _erpSettings.Read();
        // A fixed counter table stands in for a dining table; the same instance goes to payment,
        // every issue call and printing, so all documents of this sale share it.
        DiningTable pharmacyTable = new() { Id = Zenvitor.PosMini.Infrastructure.MiniErpComposition.VirtualTableId, RoomId = Zenvitor.PosMini.Infrastructure.MiniErpComposition.VirtualRoomId, RoomName = "POS Farmácia", Name = "Balcão" };
        PosThemeColors colors = _themeManager.Colors;
        Zenvitor.PosGourmet.WinForms.PaymentVisualPalette paymentVisualPalette = new(colors.Background, colors.BackgroundAlt, colors.Surface, colors.SurfaceHover,
            colors.Border, colors.GridHeader, colors.GridAlternate, colors.TextPrimary, colors.TextSecondary, colors.TextMuted, colors.Brand, colors.BrandText, colors.SelectedRow,
            colors.Positive, colors.Danger);
        using Zenvitor.PosGourmet.WinForms.PaymentDialog dialog = new(
            account, pharmacyTable, _sale.SalesDocumentTypes, _sale.PaymentMethods,
            _customers, _hotel, erp.PaymentTerminal, _erpSettings, false, _whatsApp, _user, _permissions, "Venda",
            paymentVisualPalette);
        if (Zenvitor.PosGourmet.WinForms.ModalMask.ShowDialog(dialog, this) != DialogResult.OK || dialog.Request is null) return;
        // The participation was validated against the account's customer. If the payment dialog
        // changed the customer ID, name or tax ID (names and tax IDs are compared trimmed and
        // case-insensitively), the sale is rejected rather than issued to a different customer.
        if (account.Participation is not null && (dialog.Request.CustomerId != account.CustomerId || !string.Equals(dialog.Request.CustomerName?.Trim(), account.CustomerName?.Trim(), StringComparison.OrdinalIgnoreCase) || !string.Equals(dialog.Request.CustomerTaxId?.Trim(), account.CustomerTaxId?.Trim(), StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("O cliente foi alterado no pagamento. Selecione o cliente no atendimento e volte a validar a comparticipação antes de finalizar.");
        if (PharmacyCanClose is not null && !PharmacyCanClose()) return;
        // Lets the sale service reject the payment request before the license check and before
        // anything is written to the ERP.
        _sale.ValidateClose(dialog.Request);
        // First throws if the dialog returned an ID that is not in SalesDocumentTypes.
        SalesDocumentType document = _sale.SalesDocumentTypes.First(value => value.Id == dialog.Request.SalesDocumentTypeId);
        SalesDocumentType? companionType = null;
        if (account.Participation is not null)
        {
            // The companion type is resolved and checked before anything is issued, so a
            // misconfigured profile fails while no document exists yet.
            companionType = _sale.SalesDocumentTypes.FirstOrDefault(value => value.Id == account.Participation.DocumentTypeId)
                ?? throw new InvalidOperationException("O perfil não permite emitir o documento associado à comparticipação.");
            if (!companionType.IsCurrentAccount || companionType.RequiresSettlement) throw new InvalidOperationException("O documento da entidade comparticipadora deve ser de conta corrente e sem liquidação imediata.");
        }
        // The license check is the last validation, placed directly before the first ERP write.
        _fiscalWriter.ValidateLicenseForDocumentClosing();
        try
        {
            // Each issue call runs under a wait overlay covering the form. An exception propagates
            // out of the try, skips every later step and still runs FocusSearch.
            ErpFiscalIssueResult issued = Zenvitor.PosGourmet.WinForms.PosWaitOverlay.RunStartup(
                RectangleToScreen(ClientRectangle),
                "A emitir o documento no Zenvitor ERP…",
                () => _fiscalWriter.Issue(account, dialog.Request, document, pharmacyTable, _user));
            // These values are stored right away so the later steps (credit note, companion line
            // description, printing and WhatsApp text) see the issued number.
            account.ErpDocumentId = issued.DocumentId;
            account.SalesDocumentNumber = issued.DocumentNumber;
            account.FiscalHash = issued.FiscalHash;
            ErpFiscalIssueResult? companionIssued = null;
            ErpFiscalIssueResult? creditIssued = null;
            // Order: a credit note referencing the main document, then the entity's
            // current-account document, then the link between them. If a later step throws, the
            // documents already issued stay issued and FinishLocal is never reached.
            if (account.Participation is not null)
            {
                ParticipationAllocation allocation = account.Participation;
                creditIssued = Zenvitor.PosGourmet.WinForms.PosWaitOverlay.RunStartup(
                    RectangleToScreen(ClientRectangle),
                    "A transferir a responsabilidade para a entidade comparticipadora…",
                    () => _fiscalWriter.IssueParticipationCreditNote(issued.DocumentId, account, allocation, document.ParticipationLedgerCode, pharmacyTable, _user));
                // Builds a one-line account for the allocated amount that is addressed to the
                // participating entity.
                Account companion = BuildParticipationAccount(account, allocation, issued.DocumentNumber, document.ParticipationLedgerCode);
                // Only DocumentTotal is set on the settlement, which matches the companion type
                // being required to be current-account with no immediate settlement.
                CloseAccountRequest companionClose = new()
                {
                    CustomerId = allocation.EntityId, CustomerName = allocation.EntityName, CustomerTaxId = allocation.EntityTaxId,
                    CustomerTaxCountryCode = "AO", SalesDocumentTypeId = companionType.Id,
                    Settlement = new PaymentSettlement { DocumentTotal = allocation.Amount }
                };
                companionIssued = Zenvitor.PosGourmet.WinForms.PosWaitOverlay.RunStartup(
                    RectangleToScreen(ClientRectangle),
                    "A emitir a conta corrente da entidade comparticipadora…",
                    () => _fiscalWriter.Issue(companion, companionClose, companionType, pharmacyTable, _user));
                // Linking needs all three document IDs, so it comes after the last issue. The
                // allocation then records the IDs and numbers that the refreshed screen displays.
                _fiscalWriter.LinkParticipation(issued.DocumentId, creditIssued.DocumentId, companionIssued.DocumentId, allocation);
                allocation.ErpDocumentId = companionIssued.DocumentId;
                allocation.ErpDocumentNumber = companionIssued.DocumentNumber;
                allocation.CreditNoteDocumentId = creditIssued.DocumentId;
                allocation.CreditNoteDocumentNumber = creditIssued.DocumentNumber;
            }
            // The sale is finished locally only after every ERP document has succeeded.
            _sale.FinishLocal(dialog.Request);
            PharmacySaleIssued(account, issued);
            string print = string.Empty;
            // A printing failure does not undo the sale; its message is added to the success box.
            // A null result from PrintIfConfigured means nothing was printed, so no printer note
            // is added.
            try { if (Zenvitor.PosGourmet.WinForms.SalesDocumentPrinter.PrintIfConfigured(account, pharmacyTable, erp, _reports.ReadDocument(issued.DocumentId)) is not null) print = "\nDocumento enviado para a impressora configurada."; }
            catch (Exception ex) { print = "\nA venda foi emitida, mas a impressão falhou: " + ex.Message; }
            // WhatsApp delivery is only queued. A queueing failure is appended to the message
            // rather than thrown.
            if (dialog.Request.SendByWhatsApp && !Zenvitor.PosGourmet.WinForms.WhatsAppBackgroundSender.TryQueue(_whatsApp, account.CustomerPhone, BuildSalesWhatsAppText(account), $"fecho da venda #{account.Number:0000}", out string whatsAppError)) print += "\nWhatsApp não enviado: " + whatsAppError;
            Feedback(true, "VENDA FECHADA  ·  " + issued.DocumentNumber);
            // companionIssued is set only inside the participation block, together with
            // creditIssued, which is what makes the null-forgiving operators hold here.
            string participationText = companionIssued is null ? string.Empty : $"\nComparticipação: {companionIssued.DocumentNumber} emitido para {account.Participation!.EntityName}." + $"\nTransferência: {creditIssued!.DocumentNumber}.";
            Zenvitor.PosGourmet.WinForms.PosMessageBox.Show(this,
                $"Documento {issued.DocumentNumber} emitido com sucesso.{participationText}{print}",
                "Zenvitor POS Farmácia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            RefreshAll();
        }
        finally
        {
            // The finally block returns focus to product search whether issuing succeeded or
            // threw.
            FocusSearch();
        }
    }

    /// <summary>
    /// Reads SalesDocumentNumber, which CloseSale assigns after issuing, so this must be called
    /// after the document exists. The total is formatted with two decimals.
    /// </summary>
    private static string BuildSalesWhatsAppText(Account account) =>
        $"Documento {account.SalesDocumentNumber}\nCliente: {account.CustomerName}\nTotal: {account.Total:N2} Kz";

    /// <summary>
    /// The saved settings affect line permissions, the action buttons, the menu and the theme, so
    /// all of these are rebuilt. The action buttons are cleared first so BuildActions does not add
    /// them a second time.
    /// </summary>
    private void OpenSettings()
    {
        using SettingsForm form = new(_settings, _settingsStore, _erpSettings.Read().Documents, OpenStationParticipationSettings);
        if (form.ShowDialog(this) != DialogResult.OK) return;
        _linePermissions.UseDocumentType(_settings.LinePermissionDocumentId);
        _actions.Controls.Clear();
        BuildActions();
        BuildMainMenu(); ApplyCurrentTheme();
        Feedback(true, "CONFIGURAÇÕES GUARDADAS");
        RefreshAll();
    }

    /// <summary>
    /// Passed to AdvSettingsDialog as the callback for opening participation entity settings.
    /// </summary>
    private void OpenParticipationSettings()
    {
        OpenPharmacyEntitySettings();
    }

    /// <summary>
    /// Passed to SettingsForm: the entities with their provider, and this station's allowed
    /// entities and encrypted credentials. Entities take current-account documents without
    /// settlement, as in the entity editor.
    /// </summary>
    private void OpenStationParticipationSettings()
    {
        using var dialog = new ParticipationSettingsDialog(_participationStore, _customers, _erpSettings, _user, _permissions,
            _sale.SalesDocumentTypes.Where(d => d.IsCurrentAccount && !d.RequiresSettlement).ToList());
        dialog.ShowDialog();
    }

    /// <summary>
    /// Takes its Id from allocation.CompanionAccountId and copies shift, register, number, table
    /// and operator from the source account; the customer is the entity. A blank ledger code falls
    /// back to "SCX", otherwise it is trimmed. Example: an allocation of 1500 gives one line of
    /// quantity 1 at unit price 1500 with VAT 0 and no stock movement.
    /// </summary>
    private static Account BuildParticipationAccount(Account source, ParticipationAllocation allocation, string sourceDocumentNumber, string ledgerCode) => new()
    {
        Id = allocation.CompanionAccountId, ShiftId = source.ShiftId, CashRegisterTypeId = source.CashRegisterTypeId, CashRegisterTypeName = source.CashRegisterTypeName,
        Number = source.Number, TableId = source.TableId, CustomerId = allocation.EntityId, CustomerName = allocation.EntityName,
        CustomerTaxId = allocation.EntityTaxId, CustomerTaxCountryCode = "AO", OpenedByOperatorId = source.OpenedByOperatorId,
        OpenedByOperatorName = source.OpenedByOperatorName, OpenedByOperatorLevel = source.OpenedByOperatorLevel,
        Lines = [new OrderLine { ProductId = 0, Code = string.IsNullOrWhiteSpace(ledgerCode) ? "SCX" : ledgerCode.Trim(), Unit = "UN", Quantity = 1, Description = "Comparticipação de " + sourceDocumentNumber, UnitGrossPrice = allocation.Amount, VatRate = 0m, SuppressStockMovement = true }]
    };

    /// <summary>
    /// UseShellExecute lets the shell resolve and launch the executable.
    /// </summary>
    private void OpenCalculator() => Process.Start(new ProcessStartInfo("calc.exe") { UseShellExecute = true });

    /// <summary>
    /// Returns the open shift or asks the user to open one. Cancelling throws, so callers such as
    /// CloseSale stop before issuing anything.
    /// </summary>
    private ErpShiftSummary EnsureShift()
    {
        ErpShiftSummary? shift = _operations.ReadOpenShiftForSales(true);
        if (shift is not null) return shift;
        using ShiftOpenDialog dialog = new(_operations.ReadCashRegisterTypes(), _user.CashRegisterTypeId);
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.SelectedRegister is null)
            throw new InvalidOperationException("A venda exige um turno aberto.");
        shift = _operations.OpenShift(_user, dialog.SelectedRegister.Id, dialog.OpeningBalance);
        // Updates the shift panel immediately with the newly opened shift.
        RefreshShift(shift);
        return shift;
    }


    /// <summary>
    /// Order matters: the shift is resolved first so its values are ready for the context, the
    /// document type is corrected, and the context is set only when the account has no shift yet
    /// (ShiftId &lt;= 0), so an existing account keeps its original context.
    /// </summary>
    private void EnsureShiftAndContext()
    {
        ErpShiftSummary shift = EnsureShift();
        Account account = _sale.BeginSale();
        EnsureDocumentType(account);
        if (account.ShiftId <= 0) _sale.SetOperationalContext(shift.Id, shift.RegisterTypeId, shift.RegisterName, _user.Id, _user.DisplayName, _user.Level);
    }

    /// <summary>
    /// Resolution order is the configured ID, then the first available type, then null when the
    /// list is empty. A settings read failure is logged and the lookup continues with 0.
    /// </summary>
    private SalesDocumentType? ConfiguredDocument()
    {
        int configuredId = 0;
        try { configuredId = _erpSettings.Read().SalesDocumentId; }
        catch (Exception ex) { Zenvitor.PosGourmet.WinForms.AppDiagnostics.Log(ex, "Leitura do documento inicial do POS Farmácia"); }
        return _sale.SalesDocumentTypes.FirstOrDefault(value => value.Id == configuredId)
            ?? _sale.SalesDocumentTypes.FirstOrDefault();
    }

    private void EnsureDocumentType(Account account)
    {
        // Keeps the account's type while it is still in the allowed list, and replaces it only
        // when it is missing or no longer listed.
        if (_sale.SalesDocumentTypes.Any(value => value.Id == account.SalesDocumentTypeId)) return;
        SalesDocumentType? document = ConfiguredDocument();
        // With no document types at all, the account is left unchanged; CloseSale rejects that
        // case separately.
        if (document is not null) _sale.BaseService.SetAccountDocumentType(account.Id, document.Id);
    }

    private void RefreshDocumentStatus(Account? account)
    {
        // Prefers the account's own type and falls back to the configured default when there is no
        // account or its type is not listed.
        SalesDocumentType? current = account is null
            ? ConfiguredDocument()
            : _sale.SalesDocumentTypes.FirstOrDefault(value => value.Id == account.SalesDocumentTypeId) ?? ConfiguredDocument();
        _documentStatus.Detail = current?.Abbreviation ?? "—";
        _documentStatus.StatusText = current is null ? "SEM DOC." : string.Empty;
        _documentStatus.AccessibleName = "Tipo de documento da venda";
        _documentStatus.AccessibleDescription = current is null
            ? "Não existe documento de venda configurado."
            : "Documento actual: " + current.DisplayName + ". Prima Enter para alterar mediante as permissões do perfil.";
        // The Danger role marks the state where no document type could be resolved.
        _themeManager.Register(_documentStatus, current is null ? PosThemeRole.Danger : PosThemeRole.Header);
        _documentStatus.Invalidate();
    }

    private void ChangeDocumentType()
    {
        // Filters the types by the profile's DocumentType permission on each abbreviation.
        // BeginSale is reached only after at least one type is allowed.
        List<SalesDocumentType> allowed = _sale.SalesDocumentTypes.Where(value => _permissions.Allows(Zenvitor.PosGourmet.Infrastructure.GourmetPosFunction.DocumentType, value.Abbreviation)).ToList();
        if (allowed.Count == 0) throw new UnauthorizedAccessException("O perfil não tem permissão para criar nenhum dos documentos configurados no POS.");
        Account account = _sale.BeginSale();
        EnsureDocumentType(account);
        using DocumentTypeSelectionDialog selector = new(allowed, account.SalesDocumentTypeId, _themeManager);
        if (Zenvitor.PosGourmet.WinForms.ModalMask.ShowDialog(selector, this) != DialogResult.OK || selector.SelectedDocument is null) return;
        _sale.BaseService.SetAccountDocumentType(account.Id, selector.SelectedDocument.Id);
        Feedback(true, "DOCUMENTO  ·  " + selector.SelectedDocument.DisplayName);
        RefreshAll();
    }

    /// <summary>
    /// Reduces the full authorization result to its Granted flag, passing the line's product ID.
    /// </summary>
    private bool Authorize(Zenvitor.PosMini.Core.RestrictedOperation operation, string reason, OrderLine line, decimal? quantity)
        => AuthorizeOperation(operation, reason, line.ProductId, quantity).Granted;

    /// <summary>
    /// If the profile allows the operation directly, it is granted without a dialog. Otherwise
    /// eligible supervisors are offered; the reason entered in the dialog replaces the original one
    /// before the credentials are checked.
    /// </summary>
    private Zenvitor.PosMini.Core.AuthorizationResult AuthorizeOperation(Zenvitor.PosMini.Core.RestrictedOperation operation, string reason, int? productId, decimal? quantity)
    {
        Zenvitor.PosMini.Core.AuthorizationContext context = new(Zenvitor.PosMini.Infrastructure.ErpOperatorMapping.ToMini(_user), operation, reason, 1, productId, quantity);
        bool allowed = _linePermissions.CanPerformDirect(context.Requester, operation);
        if (allowed) return new Zenvitor.PosMini.Core.AuthorizationResult(true, context.Requester, $"Permitido pelo perfil de {context.Requester.DisplayName}.");
        var supervisors = _linePermissions.ReadEligibleSupervisors(context.Requester, operation);
        using SupervisorDialog dialog = new(reason, supervisors);
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return new Zenvitor.PosMini.Core.AuthorizationResult(false, null, "Operação cancelada.");
        context = context with { Reason = dialog.Reason };
        Zenvitor.PosMini.Core.AuthorizationResult result = _authorization.Authorize(context, dialog.Credentials);
        // A denial is shown as a warning. A grant prints a ticket when configured, and print
        // errors are contained by TryPrint, so the grant still stands.
        if (!result.Granted)
            Zenvitor.PosGourmet.WinForms.PosMessageBox.Show(this, result.Message, "Autorização", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        else if (_settings.PrintAuthorizationTicket)
            TryPrint(() => _ticketPrinter.PrintAuthorization(context, result));
        return result;
    }

    /// <summary>
    /// Print errors become a warning message and are not rethrown, so the caller's operation is
    /// kept.
    /// </summary>
    private void TryPrint(Action print)
    {
        try { print(); }
        catch (Exception ex) { Zenvitor.PosGourmet.WinForms.PosMessageBox.Show(this, "A operação foi registada, mas o ticket não foi impresso.\n\n" + ex.Message, "Impressão", MessageBoxButtons.OK, MessageBoxIcon.Warning);}    
    }

    /// <summary>
    /// Requires exactly one selected row tagged with an OrderLine, and throws otherwise.
    /// </summary>
    private OrderLine SelectedLine()
    {
        if (_grid.SelectedRows.Count == 1 && _grid.SelectedRows[0].Tag is OrderLine line) return line;
        throw new InvalidOperationException("Seleccione uma linha do carrinho.");
    }

    /// <summary>
    /// Rebuilds the grid from scratch each time. selectLine, when given, takes precedence over
    /// _highlightedLine for reselecting a row.
    /// </summary>
    private void RefreshAll(Guid? selectLine = null)
    {
        Account? account = _sale.CurrentAccount;
        _grid.Rows.Clear();
        if (account is not null)
        {
            // Row numbers follow visible lines only. Example: lines A, removed B and C are shown
            // as rows 1 and 2.
            var visible = account.Lines.Where(value => !value.IsRemoved).ToList();
            for (int index = 0; index < visible.Count; index++)
            {
                OrderLine line = visible[index];
                string modifiers = line.Modifiers.Count == 0 ? string.Empty : Environment.NewLine + string.Join(" · ", line.Modifiers.Select(value => "+ " + value.Description));
                // Both hooks are optional: a missing hook yields no dosage text and a
                // participation of 0.
                PharmacyProductProfile? product = PharmacyProductLookup?.Invoke(line.ProductId);
                decimal participation = PharmacyLineParticipation?.Invoke(line.Id) ?? 0m;
                // Discount column example: 2 × 500 at 10% gives Money.Round(100) = 100,00. The
                // last column is the line total minus participation, floored at 0; a total of 1000
                // with 300 participation shows 700.
                var row = _grid.Rows[_grid.Rows.Add(
                    index + 1, line.Description + modifiers,
                    string.Join(Environment.NewLine, new[] { product?.Dosage, product?.Presentation }.Where(value => !string.IsNullOrWhiteSpace(value))),
                    line.Quantity.ToString("0.###"),
                    line.UnitGrossPrice.ToString("N2") + " Kz",
                    participation == 0m ? "—" : participation.ToString("N2") + " Kz",
                    line.DiscountPercent == 0 ? "0,00 Kz" : Money.Round(line.Quantity * line.UnitGrossPrice * line.DiscountPercent / 100m).ToString("N2") + " Kz",
                    Math.Max(0, line.Total - participation).ToString("N2") + " Kz")];
                row.Tag = line;
                // The caption tag carries the lot label, the prescription flag and the line
                // conditions that are used when drawing the description cell.
                row.Cells["Description"].Tag = new PharmacyLineCaption(PharmacyLineLotLabel?.Invoke(line.Id) ?? "", product?.RequiresPrescription ?? false, LineConditions(line, visible));
                if (line.Id == (selectLine ?? _highlightedLine)) { _grid.ClearSelection(); row.Selected = true; }
            }
        }
        RefreshTotals(account);
        // Shows the account total minus the whole participation amount, floored at zero, or 0 when
        // there is no account.
        _total.Text = Math.Max(0m, (account?.Total ?? 0m) - (account?.Participation?.Amount ?? 0m)).ToString("N2") + " Kz";
        // With no account, the card shows either the required-selection or the final-consumer
        // text, depending on the CustomerRequired setting.
        _customerCard.CustomerName = account is null ? _settings.CustomerRequired ? "SELECÇÃO OBRIGATÓRIA" : "CONSUMIDOR FINAL" : account.CustomerName.ToUpperInvariant();
        _customerCard.TaxId = account?.CustomerTaxId ?? "999999999";
        string reference = string.IsNullOrWhiteSpace(account?.CustomerReference) ? string.Empty : "REF. " + account.CustomerReference.ToUpperInvariant();
        string participationLabel = account?.Participation is null ? string.Empty : $"COMPART. {account.Participation.EntityName.ToUpperInvariant()} {account.Participation.Amount:N2} Kz";
        _customerCard.Supplementary = string.Join("  ·  ", new[] { reference, participationLabel }.Where(value => !string.IsNullOrWhiteSpace(value)));
        _customerCard.Invalidate();
        // Uses the Danger role when a customer is required but missing, meaning there is no
        // account or CustomerId <= 0.
        _themeManager.Register(_customerCard, _settings.CustomerRequired && (account is null || account.CustomerId <= 0) ? PosThemeRole.Danger : PosThemeRole.Header);
        _lineDisplay.Show(account);
        SyncCustomerDisplay(account);
        RefreshDocumentStatus(account);
        // The open shift is read again on every refresh so the shift panel tracks changes made
        // elsewhere.
        RefreshShift(_operations.ReadOpenShiftForSales(true));
        PaintRows();
        RefreshPharmacyScreen();
        RefreshPharmacy();
        RefreshPharmacyLineMetadata();
        RefreshPharmacySelectedProduct();
    }
}
