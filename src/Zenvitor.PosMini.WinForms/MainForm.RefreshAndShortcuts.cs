/*
 * Drives the pharmacy sales screen from the current sale, which `_sale.CurrentAccount` exposes.
 * The grid rows carry `OrderLine` tags, and the refresh methods read them to build the line
 * captions, the selected-product panel, the totals and the customer display.
 * `ReloadOperationalContext` loads the cash-register types that `RefreshShift` later looks up.
 * Keyboard shortcuts and scanner reads both run through `Execute`. `Execute` turns any exception
 * into a red feedback line and a message box, then always sends focus back to the search box.
 */
using System.ComponentModel;
using System.Media;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosGourmet.WinForms;
using Zenvitor.PosMini.Core;
using Zenvitor.PosMini.Infrastructure;

namespace Zenvitor.PosMini.WinForms;

internal sealed partial class MainForm : Form
{
    private void RefreshPharmacyLineMetadata()
    {
        // Removed lines are dropped here, so the stock check in LineConditions only adds up
        // quantities from lines that are still active.
        var lines = _sale.CurrentAccount?.Lines.Where(line => !line.IsRemoved).ToList() ?? [];
        foreach (DataGridViewRow row in _grid.Rows)
        {
            // Rows whose Tag is not an OrderLine get no metadata and keep whatever values they
            // already had.
            if (row.Tag is not OrderLine line)
                continue;
            // When no lookup delegate is set, profile stays null, so the presentation cell ends up
            // empty and the prescription flag is false.
            var profile = PharmacyProductLookup?.Invoke(line.ProductId);
            // Blank parts are filtered out, so a product with only a dosage shows a single line
            // and no stray newline.
            row.Cells["Presentation"].Value = string.Join(Environment.NewLine, new[]
            {
                profile?.Dosage,
                profile?.Presentation
            }.Where(value => !string.IsNullOrWhiteSpace(value)));
            // The caption object goes in the cell Tag rather than its Value, and a Tag change does
            // not repaint the cell. That is why the grid is invalidated after the loop.
            row.Cells["Description"].Tag = new PharmacyLineCaption(
                PharmacyLineLotLabel?.Invoke(line.Id) ?? "",
                profile?.RequiresPrescription == true,
                LineConditions(line, lines));
        }
        _grid.Invalidate();
    }

    private void RefreshPharmacyScreen()
    {
        var account = _sale.CurrentAccount;
        // `_pharmacyScreen` is dereferenced without a check, so this method must only run after
        // the screen exists. A missing customer or entity falls back to fixed default texts.
        _pharmacyScreen!.SetCustomer(
            account?.CustomerName ?? "Consumidor final",
            account?.CustomerTaxId ?? "999999999",
            account?.CustomerPhone ?? "—",
            account?.CustomerReference ?? "—",
            account?.Participation?.EntityName ?? "Sem entidade selecionada");
        _pharmacyScreen.SetOperation(
            _user.DisplayName,
            _terminalCard.Detail,
            _terminalCard.StatusText);
        _pharmacyScreen.SetFooter(
            "Versão: " + CurrentVersion(),
            "Base de dados: LOCAL  ·  " + _configuration.DisplayName,
            "Documento: " + _documentStatus.Detail + "  ·  Impressora: " + _printerStatus.StatusText);
        // The item count is the number of grid rows, not the sum of quantities.
        var itemCount = _grid.Rows.Count;
        var participationAmount = account?.Participation?.Amount ?? 0m;
        var participationState = account?.Participation == null ? "Por aplicar" : "Aplicada";
        // With no participation the method shows a dash. Any provider type other than Manual is
        // labelled API.
        var participationMethod = account?.Participation == null ? "—"
            : account.Participation.ProviderType == ParticipationProviderType.Manual ? "Manual" : "API";
        _pharmacyScreen.SetTotals(itemCount, participationAmount, _vatTotal.Text);
        // The verification time is always passed as null here, so a full refresh clears any time
        // set earlier through UpdatePharmacyParticipationPresentation.
        _pharmacyScreen.SetParticipation(
            account?.Participation?.EntityName ?? "Sem entidade selecionada",
            participationMethod,
            participationState,
            participationAmount,
            null);
        RefreshPharmacySelectedProduct();
    }

    /// <summary>
    /// Lets callers push a participation state that includes the time it was verified. It stays on
    /// screen until the next RefreshPharmacyScreen overwrites it.
    /// </summary>
    internal void UpdatePharmacyParticipationPresentation(string entity, string method, string state, decimal amount, DateTime? verifiedAt)
    {
        _pharmacyScreen!.SetParticipation(entity, method, state, amount, verifiedAt);
    }

    private void RefreshPharmacySelectedProduct()
    {
        if (_pharmacyScreen == null)
            return;
        // The product panel is filled only when exactly one row is selected. Multi-selection or no
        // selection clears every field to null.
        var line = _grid.SelectedRows.Count == 1 && _grid.SelectedRows[0].Tag is OrderLine selectedLine ? selectedLine : null;
        var product = line == null ? null : _sale.Products.FirstOrDefault(value => value.Id == line.ProductId);
        var profile = line == null ? null : PharmacyProductLookup?.Invoke(line.ProductId);
        var participation = line == null ? 0m : PharmacyLineParticipation?.Invoke(line.Id) ?? 0m;
        _pharmacyScreen.SetProduct(
            line?.Description,
            profile?.ActiveIngredient,
            profile?.Dosage,
            profile?.Presentation,
            product?.ControlsStock == true ? $"{product.Stock:0.###} {product.Unit}" : product == null ? null : "Não controlado",
            line == null ? null : $"{line.UnitGrossPrice:N2} Kz",
            line == null ? null : participation > 0 ? $"{participation:N2} Kz" : "Sem valor por artigo",
            profile?.RequiresPrescription,
            profile?.GenericAlternative,
            line == null ? null : PharmacyLineLotLabel?.Invoke(line.Id));
    }

    /// <summary>
    /// Builds the flag list for one line. The flags come out in a fixed order: PROMO, then a stock
    /// flag, then MODIF.
    /// </summary>
    private IReadOnlyList<string> LineConditions(OrderLine line, IReadOnlyCollection<OrderLine> visibleLines)
    {
        var result = new List<string>();
        if (line.DiscountPercent > 0)
            result.Add("PROMO");
        var product = _sale.Products.FirstOrDefault(value => value.Id == line.ProductId);
        if (product?.ControlsStock == true)
        {
            // Stock is compared with the quantity of every visible line of the same product, not
            // just this line. With stock 5 and two lines of 3 (total 6), both lines show STOCK
            // BAIXO. Stock of 0 or less always shows SEM STOCK instead.
            var quantity = visibleLines.Where(value => value.ProductId == line.ProductId).Sum(value => value.Quantity);
            if (product.Stock <= 0)
                result.Add("SEM STOCK");
            else if (product.Stock <= quantity)
                result.Add("STOCK BAIXO");
        }
        if (line.Modifiers.Count > 0)
            result.Add("MODIF.");
        return result;
    }

    private void RefreshTotals(Account? account)
    {
        var lines = account?.Lines.Where(line => !line.IsRemoved).ToList() ?? [];
        // The subtotal is the gross amount before discount, and modifiers are added to it. The
        // discount is worked out on its own line so both totals can be shown side by side.
        var subtotal = lines.Sum(line => Money.Round(line.Quantity * line.UnitGrossPrice) + line.ModifiersTotal);
        var discount = lines.Sum(line => Money.Round(line.Quantity * line.UnitGrossPrice * line.DiscountPercent / 100m));
        // VAT is taken out of the line's BaseTotal at the line rate. Each modifier's VAT is taken
        // out at that modifier's own rate and added on.
        var vat = lines.Sum(line => VatIncluded(line.BaseTotal, line.VatRate) +
            line.Modifiers.Sum(modifier => VatIncluded(modifier.TotalFor(line.Quantity), modifier.VatRate)));
        _subtotal.Text = $"{subtotal:N2} Kz";
        _discountTotal.Text = $"{discount:N2} Kz";
        _vatTotal.Text = $"{vat:N2} Kz";
        _itemCount.Text = lines.Count.ToString("N0");
        // Quantities use three decimals because they can be fractional, for example weighed items.
        _quantityTotal.Text = lines.Sum(line => line.Quantity).ToString("N3");
    }

    private void RefreshCustomerDisplay(bool recreate = false, bool showError = false)
    {
        try
        {
            // Settings are read again on every call, so turning the display off in the settings
            // closes it the next time this runs.
            var settings = _customerDisplaySettings.Read();
            if (!settings.Enabled)
            {
                CloseCustomerDisplay();
                return;
            }
            if (recreate)
                CloseCustomerDisplay();
            // A window the user closed ends up disposed and is rebuilt here. A live window only
            // gets the new settings applied.
            if (_customerDisplay == null || _customerDisplay.IsDisposed)
            {
                _customerDisplay = new CustomerDisplayForm(settings, _customerDisplaySettings);
                _customerDisplay.Show();
            }
            else
            {
                _customerDisplay.ApplySettings(settings, _customerDisplaySettings);
            }
            _customerDisplay.SetAdvertisements(_sale.Products);
            SyncCustomerDisplay(_sale.CurrentAccount);
        }
        catch (Exception exception)
        {
            AppDiagnostics.Log(exception, "Abertura do visor do cliente no POS Farmácia");
            CloseCustomerDisplay();
            if (showError)
            {
                PosMessageBox.Show(this, "Não foi possível abrir o visor do cliente.\n\n" + exception.Message,
                    "Visor do cliente", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }

    private void SyncCustomerDisplay(Account? account)
    {
        if (_customerDisplay == null || _customerDisplay.IsDisposed)
            return;
        // Render needs a table, so the counter sale uses a fixed table object named for the
        // pharmacy counter.
        var table = new DiningTable { Id = MiniErpComposition.VirtualTableId, RoomId = MiniErpComposition.VirtualRoomId, RoomName = "POS Farmácia", Name = "Balcão" };
        _customerDisplay.Render(account, table);
    }

    private void CloseCustomerDisplay()
    {
        if (_customerDisplay == null)
            return;
        // The finally block disposes and clears the field even if Close throws, so the next
        // refresh always starts from a null display.
        try
        {
            if (!_customerDisplay.IsDisposed)
                _customerDisplay.Close();
        }
        finally
        {
            _customerDisplay.Dispose();
            _customerDisplay = null;
        }
    }

    /// <summary>
    /// Extracts the VAT already included in a gross amount. For gross 114 at rate 14: 114 / 1.14 =
    /// 100, so the VAT is 14. A rate of zero or below gives 0 and skips the division.
    /// </summary>
    private static decimal VatIncluded(decimal gross, decimal rate) => rate <= 0 ? 0m : Money.Round(gross - (gross / (1m + rate / 100m)));

    private void PaintRows()
    {
        foreach (DataGridViewRow row in _grid.Rows)
        {
            // The highlighted line gets the selected-row colour. Other rows alternate colour by
            // row index, with even rows using Surface.
            var highlighted = row.Tag is OrderLine line && line.Id == _highlightedLine;
            row.DefaultCellStyle.BackColor = highlighted
                ? _themeManager.Colors.SelectedRow
                : row.Index % 2 == 0 ? _themeManager.Colors.Surface : _themeManager.Colors.GridAlternate;
            row.DefaultCellStyle.ForeColor = _themeManager.Colors.TextPrimary;
        }
        // When nothing is selected, the last row is selected, and the grid always scrolls so the
        // newest line is visible.
        if (_grid.Rows.Count > 0 && _grid.SelectedRows.Count == 0)
            _grid.Rows[^1].Selected = true;
        if (_grid.Rows.Count > 0)
            _grid.FirstDisplayedScrollingRowIndex = Math.Max(0, _grid.Rows.Count - 1);
    }

    /// <summary>
    /// Must run before RefreshShift. Otherwise the register-type lookup works on stale or empty
    /// data and the register name and function fall back to empty text.
    /// </summary>
    private void ReloadOperationalContext()
    {
        _cashRegisterTypes = _operations.ReadCashRegisterTypes();
        _workstationCashRegisterTypeId = _operations.ReadWorkstationCashRegisterTypeId();
    }

    private void RefreshShift(ErpShiftSummary? shift)
    {
        // A shift's own register type wins. Without a shift, the workstation's configured type is
        // used.
        var registerTypeId = shift?.RegisterTypeId ?? _workstationCashRegisterTypeId;
        var registerType = _cashRegisterTypes.FirstOrDefault(value => value.Id == registerTypeId);
        var registerName = shift?.RegisterName ?? registerType?.Name ?? string.Empty;
        // The register function uses the type's Description when it has one and falls back to the
        // type's Name.
        var registerFunction = string.IsNullOrWhiteSpace(registerType?.Description)
            ? registerType?.Name ?? string.Empty
            : registerType.Description;
        var posTitle = "POS FARMÁCIA v" + CurrentVersion() + "  •  " + _configuration.DisplayName;
        var context = FormatOperationalContext(registerName, registerFunction, shift?.Id, shift?.Closed == true);

        _operatorCard.Detail = (string.IsNullOrWhiteSpace(registerName) ? "—" : registerName.ToUpperInvariant())
            + "  ·  " + _user.DisplayName;
        _terminalCard.Detail = Environment.MachineName.ToUpperInvariant() + "  ·  " + (shift == null ? "SEM TURNO" : $"#{shift.Id}");
        _terminalCard.StatusText = shift == null ? "" : shift.Closed ? "FECHADO" : "ABERTO";
        // An open shift gets the positive theme colour. No shift or a closed shift gets the
        // warning colour.
        _themeManager.Register(_terminalCard, shift != null && !shift.Closed ? PosThemeRole.Positive : PosThemeRole.Warning);
        _terminalCard.AccessibleName = "Contexto operacional do POS Farmácia";
        _terminalCard.AccessibleDescription = posTitle + ". " + context;
        RefreshDeviceStatus();
    }

    /// <summary>
    /// Register and type are trimmed and upper-cased, and blanks become a dash. For ("Caixa 1",
    /// null, 7, false) the result is "CAIXA: CAIXA 1  •  TIPO: —  •  TURNO #7 ABERTO".
    /// </summary>
    internal static string FormatOperationalContext(string? cashRegisterName, string? cashRegisterType, int? shiftId, bool shiftClosed)
    {
        var register = string.IsNullOrWhiteSpace(cashRegisterName) ? "—" : cashRegisterName.Trim().ToUpperInvariant();
        var type = string.IsNullOrWhiteSpace(cashRegisterType) ? "—" : cashRegisterType.Trim().ToUpperInvariant();
        var shift = shiftId.HasValue
            ? $"TURNO #{shiftId.Value} {(shiftClosed ? "FECHADO" : "ABERTO")}"
            : "TURNO: SEM TURNO";
        return $"CAIXA: {register}  •  TIPO: {type}  •  {shift}";
    }

    private static string CurrentVersion()
    {
        // A product version that does not parse as a Version is shown unchanged.
        if (!Version.TryParse(Application.ProductVersion, out var version))
            return Application.ProductVersion;
        return version.Build > 0 ? version.ToString(3) : version.ToString(2);
    }

    private void Feedback(bool success, string text)
    {
        _feedback.Text = text;
        _feedback.ForeColor = success ? _themeManager.Colors.Positive : _themeManager.Colors.Danger;
    }

    private void ShowProductNotFound(string query)
    {
        // A blank query is worded generically in the message box, and any other query is shown in
        // guillemets.
        var searchedText = string.IsNullOrWhiteSpace(query) ? "a pesquisa introduzida" : $"«{query}»";
        Feedback(false, "ARTIGO NÃO ENCONTRADO  ·  " + query);
        // The search box is cleared and a modal error is shown, so a failed scan cannot be added
        // by accident when Enter is pressed again.
        _search.Clear();
        SystemSounds.Hand.Play();
        PosMessageBox.Show(this,
            $"Nenhum artigo corresponde a {searchedText}.\n\nO artigo não foi adicionado à venda.",
            "Artigo não encontrado", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    private bool CanOpenDashboard()
    {
        return _user.CanAccessReports && _permissions.CanViewShiftMovements;
    }

    private bool CanOpenShifts()
    {
        return _permissions.CanOpenShift || _permissions.CanCloseShift || _permissions.CanViewShiftMovements;
    }

    /// <summary>
    /// Every shortcut and scanner action runs through here. Exceptions never escape into the event
    /// handler, and the search box gets focus back afterwards, even after a failure.
    /// </summary>
    private void Execute(Action action)
    {
        try
        {
            action();
        }
        catch (Exception exception)
        {
            Feedback(false, exception.Message);
            PosMessageBox.Show(this, exception.Message, "Zenvitor POS Farmácia",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            FocusSearch();
        }
    }

    private void FocusSearch()
    {
        // BeginInvoke delays the focus change until the current message has been handled, so a
        // message box or key event that is still running cannot take focus back. The IsDisposed
        // checks cover the form closing before the call (an action that closed it, whose handle is
        // gone) and in the meantime.
        if (IsDisposed || !IsHandleCreated)
            return;
        BeginInvoke(new Action(() =>
        {
            if (IsDisposed)
                return;
            if (_search.CanFocus)
            {
                _search.Focus();
                _search.SelectAll();
            }
        }));
    }

    private void HandleShortcut(object? sender, KeyEventArgs e)
    {
        Action? action = null;
        if (e.Modifiers == Keys.None)
        {
            // Unmodified function keys come first. Quantity, remove and suspend keys only act when
            // their feature is enabled, and F11 and F12 both close the sale.
            action = e.KeyCode switch
            {
                Keys.F2 => SelectCustomer,
                Keys.F3 => () => _search.Focus(),
                Keys.F4 => ShowPharmacyPrescription,
                Keys.F5 => Participation,
                Keys.F6 when Feature(MiniFeature.ChangeQuantity) => SetQuantityFromKeypad,
                Keys.Delete when Feature(MiniFeature.RemoveProduct) => RemoveSelected,
                Keys.F8 when Feature(MiniFeature.SuspendedSales) => SuspendSale,
                Keys.F9 when Feature(MiniFeature.SuspendedSales) => ResumeSale,
                Keys.F10 => ShowPharmacyDetails,
                Keys.F11 => CloseSale,
                Keys.F12 => CloseSale,
                _ => null
            };
        }
        if (action != null)
        {
            e.Handled = true;
            e.SuppressKeyPress = true;
            Execute(action);
            return;
        }
        if (e.Modifiers == Keys.None)
        {
            // These keys are kept for the fixed layout. A reserved key whose feature is disabled
            // returns here without being handled, so it can never fire a configurable shortcut.
            switch (e.KeyCode)
            {
                case Keys.F2:
                case Keys.F3:
                case Keys.F4:
                case Keys.F5:
                case Keys.F6:
                case Keys.Delete:
                case Keys.F8:
                case Keys.F9:
                case Keys.F10:
                case Keys.F11:
                case Keys.F12:
                    return;
            }
        }
        // The configured shortcuts are tested in this order and the first match wins. If two
        // operations share the same keys, the one earlier in the chain takes it.
        if (MatchesShortcut(e, "Customer"))
            action = SelectCustomer;
        else if (MatchesShortcut(e, "QuantityInput"))
            action = SetQuantityFromKeypad;
        else if (MatchesShortcut(e, "Quantity"))
            action = () => ChangeQuantity(1m);
        else if (MatchesShortcut(e, "Remove"))
            action = RemoveSelected;
        else if (MatchesShortcut(e, "Discount"))
            action = Discount;
        else if (MatchesShortcut(e, "PriceInput"))
            action = SetPriceFromKeypad;
        else if (MatchesShortcut(e, "UnitPrice"))
            action = ChangeUnitPrice;
        else if (MatchesShortcut(e, "PriceUnit"))
            action = CyclePriceUnit;
        else if (MatchesShortcut(e, "TaxRate"))
            action = ChangeTaxRate;
        else if (MatchesShortcut(e, "Scale"))
            action = ReadScale;
        else if (MatchesShortcut(e, "Promotions"))
            action = OpenPromotions;
        else if (MatchesShortcut(e, "Participation"))
            action = Participation;
        else if (MatchesShortcut(e, "SuspendSale"))
            action = SuspendSale;
        else if (MatchesShortcut(e, "ResumeSale"))
            action = ResumeSale;
        else if (MatchesShortcut(e, "CloseSale"))
            action = CloseSale;
        else if (MatchesShortcut(e, "CashDrawer"))
            action = OpenCashDrawer;
        else if (MatchesShortcut(e, "CashWithdrawal"))
            action = CashWithdrawal;
        else if (MatchesShortcut(e, "Calculator"))
            action = OpenCalculator;
        else if (MatchesShortcut(e, "Search"))
            action = () => _search.Focus();
        if (action == null)
            return;
        e.Handled = true;
        e.SuppressKeyPress = true;
        Execute(action);
    }

    private bool MatchesShortcut(KeyEventArgs e, string operation)
    {
        if (!_settings.Shortcuts.TryGetValue(operation, out var value) || string.IsNullOrWhiteSpace(value))
            return false;
        try
        {
            // KeyData includes modifiers, so a setting such as "Ctrl+D" matches only that exact
            // combination. Text that cannot be parsed is caught and counts as no match, and so do
            // missing or blank settings.
            return new KeysConverter().ConvertFromInvariantString(value.Trim()) is Keys expected
                && e.KeyData == expected;
        }
        catch
        {
            return false;
        }
    }

    private void StartScanner()
    {
        // Any previous scanner is disposed first, so calling this again reopens the port with
        // fresh settings.
        _scanner?.Dispose();
        _scanner = null;
        var scannerSetting = _erpSettings.Read().Scanner;
        if (!scannerSetting.Enabled)
            return;
        try
        {
            _scanner = new SerialBarcodeScanner(scannerSetting);
            // A scanned code is handled exactly as if it had been typed into the search box,
            // including Execute's error handling and refocusing.
            _scanner.CodeReceived += (_, code) =>
            {
                _search.Text = code;
                Execute(ProcessSearch);
            };
            _scanner.ReadFailed += (_, error) =>
            {
                AppDiagnostics.Log(error, "Leitura do scanner POS Farmácia");
                Feedback(false, "ERRO NO SCANNER COM");
            };
            _scanner.Start();
        }
        catch (Exception exception)
        {
            _scanner?.Dispose();
            _scanner = null;
            AppDiagnostics.Log(exception, "Abertura do scanner POS Farmácia");
            Feedback(false, "SCANNER COM INDISPONÍVEL  ·  " + exception.Message);
        }
    }

    /// <summary>
    /// In-flight and unknown states are grouped as needing reconciliation. An authorized encounter
    /// with a closing time is shown as invoiced, and any other state shows as not yet authorized.
    /// </summary>
    private static string PharmacyStatus(PharmacyEncounter encounter)
        => encounter.State switch
        {
            PharmacyAuthorizationState.Authorized => encounter.ClosedAt.HasValue ? "Autorizado · facturado" : "Autorizado",
            PharmacyAuthorizationState.Rejected => "Não autorizado",
            PharmacyAuthorizationState.InReview => "Em análise na ADV",
            PharmacyAuthorizationState.Cancelled => "Cancelado",
            PharmacyAuthorizationState.Submitting or PharmacyAuthorizationState.Unknown or PharmacyAuthorizationState.Cancelling => "Por reconciliar na ADV",
            _ => "Por autorizar"
        };

}
