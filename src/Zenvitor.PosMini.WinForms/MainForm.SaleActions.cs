/*
 * Runs the till's sale-screen actions on the main form. Each action starts from the selected line
 * or the current account. It gathers input through a modal dialog or the virtual keypad and checks
 * the restricted operation with Authorize or AuthorizeOperation. It then calls the sale service
 * and ends with Feedback and RefreshAll to redraw. Most actions ask for the value before
 * authorizing, so the approval text carries the exact figure. Failures surface as
 * InvalidOperationException. Shared state is the sale service's current account, the search box,
 * the highlighted line id and its timer.
 */
using Zenvitor.PosGourmet.WinForms;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosMini.Core;
using Zenvitor.PosMini.Infrastructure;

namespace Zenvitor.PosMini.WinForms;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Adds an already-resolved catalog product to the sale. Both the PLU path and the
    /// featured-products picker call it. sourceCode is only echoed in the feedback text.
    /// </summary>
    private void AddSelectedProduct(Product selected, decimal quantity, string sourceCode)
    {
        // Shift and sale context are ensured before the product is checked or added.
        EnsureShiftAndContext();
        _sale.EnsureProductAvailable(selected);

        IReadOnlyCollection<int>? modifierIds = null;
        // Only products with modifiers open the dialog. Cancelling it aborts the add with no
        // change to the sale; otherwise modifierIds stays null.
        if (selected.Modifiers.Count > 0)
        {
            using var modifierDialog = new ModifierSelectionDialog(selected);
            if (ModalMask.ShowDialog(modifierDialog, this) != DialogResult.OK)
                return;

            modifierIds = modifierDialog.SelectedModifierIds;
        }

        // Totals this product's quantity already on the sale, skipping removed lines and clamping
        // negative quantities to zero. Example: lines of 2 and -1 count as 2. With no current
        // account the total is 0.
        var currentLinkedQuantity = _sale.CurrentAccount?.Lines
            .Where(line => !line.IsRemoved && line.ProductId == selected.Id)
            .Sum(line => Math.Max(0m, line.Quantity)) ?? 0m;
        // Only stock-controlled products are checked. Example: stock 2, already 2 on the sale,
        // adding 1 gives 2 < 3, so exceedsStock is true. Overselling needs SellWithoutStock
        // authorization, and the flag is passed on to AddProduct.
        var exceedsStock = selected.ControlsStock && selected.Stock < currentLinkedQuantity + quantity;
        if (exceedsStock && !AuthorizeOperation(RestrictedOperation.SellWithoutStock, "Venda sem stock de " + selected.Name, selected.Id, quantity).Granted)
            return;

        var line = _sale.AddProduct(selected.Id, quantity, modifierIds, exceedsStock);
        _search.Clear();
        _highlightedLine = line.Id;
        // Stopping before starting resets the timer, so the highlight runs its full period from
        // this add even if an earlier one was still counting.
        _highlightTimer.Stop();
        _highlightTimer.Start();
        // The suffix is added only when a non-blank source code was given.
        var sourceSuffix = string.IsNullOrWhiteSpace(sourceCode) ? string.Empty : $"  ·  {sourceCode}";
        Feedback(true, $"{line.Description}  ·  QUANTIDADE {line.Quantity:N3}{sourceSuffix}");
        RefreshAll(line.Id);
    }

    /// <summary>
    /// Returns false when the PLU feature or settings are off or the code does not decode, leaving
    /// the code for other handling. Once it decodes as PLU, a missing product or unreadable value
    /// throws instead of returning false.
    /// </summary>
    private bool TryProcessPlu(string code)
    {
        if (!Feature(MiniFeature.Plu) ||
            !_settings.Plu.Enabled ||
            !_pluDecoder.TryDecode(code, _settings.Plu, 1m, out var provisional) ||
            (provisional is null))
        {
            return false;
        }

        // Codes are matched with leading zeros stripped and case ignored, so "00123" finds catalog
        // code "123".
        var catalogProduct = _sale.Products.FirstOrDefault(value =>
            value.Code.TrimStart('0').Equals(provisional.ProductCode.TrimStart('0'), StringComparison.OrdinalIgnoreCase)) ??
            throw new InvalidOperationException($"O artigo PLU {provisional.ProductCode} não existe no catálogo.");

        // Prefers the account's per-product price override over the catalog gross price. The
        // second decode then gets the price the sale will actually charge when deriving the
        // quantity.
        var effectiveUnitPrice = _sale.CurrentAccount?.ProductPriceOverrides.TryGetValue(catalogProduct.Id, out var overridePrice) == true
            ? overridePrice
            : catalogProduct.GrossPrice;
        var decoded = _pluDecoder.TryDecode(code, _settings.Plu, effectiveUnitPrice, out var exact)
            ? exact
            : null;
        decoded = decoded ?? throw new InvalidOperationException("Não foi possível interpretar o valor do código PLU.");
        AddSelectedProduct(catalogProduct, decoded.Quantity, code);
        return true;
    }

    private void SelectCustomer()
    {
        // Authorization is asked before the dialog opens, so an unauthorized cashier never sees
        // the customer list.
        if (!AuthorizeOperation(RestrictedOperation.IdentifyCustomer, "Identificação/alteração do cliente", null, null).Granted)
            return;

        using var dialog = new CustomerSelectionDialog(_customers);
        if (ModalMask.ShowDialog(dialog, this) != DialogResult.OK || dialog.SelectedCustomer is null)
            return;

        var customer = dialog.SelectedCustomer;
        // Maps the chosen customer to MiniCustomer with the fixed literal "AO" in the fourth
        // position instead of a value from the dialog.
        _sale.SelectCustomer(new MiniCustomer(
            customer.Id,
            customer.Name,
            customer.TaxId,
            "AO",
            customer.Phone,
            customer.Code));
        Feedback(true, $"CLIENTE  ·  {customer.Name}");
        RefreshAll();
    }

    private void ClearCustomer()
    {
        // With no current account nothing is cleared or authorized; the default customer is only
        // reported.
        if (_sale.CurrentAccount is null)
        {
            Feedback(true, "CLIENTE  ·  CONSUMIDOR FINAL");
            return;
        }

        if (!AuthorizeOperation(RestrictedOperation.IdentifyCustomer, "Remoção do cliente da venda", null, null).Granted)
            return;

        _sale.ClearCustomer();
        // The message depends on CustomerRequired, warning that a customer must be chosen again
        // before closing.
        Feedback(true, _settings.CustomerRequired ? "CLIENTE LIMPO  ·  SELECÇÃO OBRIGATÓRIA" : "CLIENTE LIMPO  ·  CONSUMIDOR FINAL");
        RefreshAll();
    }

    private void ChangeQuantity(decimal delta)
    {
        var line = SelectedLine();
        // delta may be positive or negative; authorization receives the delta, not the resulting
        // quantity.
        if (!Authorize(RestrictedOperation.ChangeQuantity, "Alteração de quantidade", line, delta)) return;
        _sale.ChangeQuantity(line.Id, delta);
        // Display clamps a negative quantity to zero.
        Feedback(true, $"{line.Description}  ·  QUANTIDADE {Math.Max(0m, line.Quantity):N2}");
        RefreshAll(line.Id);
    }

    private void SetQuantityFromKeypad()
    {
        var line = SelectedLine();
        // Allowed range is 0.001 to 999999999 with three decimals. The current quantity is clamped
        // into it because NumericUpDown rejects a Value outside Minimum/Maximum. Example: quantity
        // 0 opens the keypad at 0.001.
        using var input = new NumericUpDown
        {
            DecimalPlaces = 3,
            Minimum = 0.001m,
            Maximum = 999999999,
            Increment = 0.001m,
            Value = Math.Clamp(line.Quantity, 0.001m, 999999999)
        };
        if (!VirtualKeyboardForm.EditNumber(this, input, out var newQuantity)) return;
        // Unlike ChangeQuantity, authorization here receives the new absolute quantity.
        if (!Authorize(RestrictedOperation.ChangeQuantity, $"Definição da quantidade de {line.Description}: {newQuantity:N3}", line, newQuantity))
            return;

        _sale.SetQuantity(line.Id, newQuantity);
        Feedback(true, $"{line.Description}  ·  QUANTIDADE {newQuantity:N3}");
        RefreshAll(line.Id);
    }

    private void OpenFeaturedAndFavoriteProducts()
    {
        // Sorting descending on booleans puts true first: highlighted items, then favorites, then
        // alphabetical by name. Unavailable products are excluded.
        var items = _sale.Products
            .Where(product => product.IsAvailable && (product.IsHighlighted || product.IsFavorite))
            .OrderByDescending(product => product.IsHighlighted)
            .ThenByDescending(product => product.IsFavorite)
            .ThenBy(product => product.Name)
            .ToList();

        if (items.Count == 0)
        {
            PosMessageBox.Show(
                this,
                "Não existem artigos marcados como destaque ou favorito.",
                "Destaques e favoritos",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        using var dialog = new ProductSelectionDialog(items, _themeManager, "Artigos em destaque e favoritos");
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.SelectedProduct is null) return;
        // Adds one unit with no source code, so the feedback has no suffix.
        AddSelectedProduct(dialog.SelectedProduct, 1, string.Empty);
    }

    private void ConfirmResetCurrentSale()
    {
        var account = _sale.CurrentAccount;
        if (account is null)
        {
            Feedback(true, "POS PRONTO PARA NOVA VENDA");
            return;
        }

        // Only non-removed lines are counted in the confirmation text.
        var activeLines = account.Lines.Count(line => !line.IsRemoved);
        var message = string.Concat(
            $"Limpar integralmente a venda actual?\n\n" +
            $"Serão removidos {activeLines} artigo(s), o cliente e todos os dados temporários da venda.\n",
            "Nenhum documento será emitido. Esta acção não pode ser anulada.");
        if (PosMessageBox.Show(this, message, "Limpar venda actual", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        // After the reset, the search is cleared and the timer stopped with the id nulled, so no
        // stale line stays highlighted.
        _sale.ResetCurrentSale();
        _search.Clear();
        _highlightTimer.Stop();
        _highlightedLine = null;
        Feedback(true, "VENDA LIMPA  ·  POS PRONTO PARA NOVA VENDA");
        RefreshAll();
    }

    private void Discount()
    {
        var line = SelectedLine();
        // Percentage is limited to 0–100 and starts at the line's current discount.
        using var dialog = new DecimalInputDialog("Desconto", "Percentagem de desconto", line.DiscountPercent, 0, 100);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Authorization follows the dialog so the requested percentage appears in the reason.
        if (!Authorize(RestrictedOperation.Discount, $"Desconto de {dialog.Value:N2}%", line, line.Quantity)) return;
        _sale.SetDiscount(line.Id, dialog.Value);
        Feedback(true, $"DESCONTO {dialog.Value:N2}%  ·  {line.Description}");
        RefreshAll(line.Id);
    }

    private void ChangeUnitPrice()
    {
        var line = SelectedLine();
        using var dialog = new DecimalInputDialog("Preço unitário", "Novo preço unitário bruto", line.UnitGrossPrice, 0, 999999999);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        if (!Authorize(RestrictedOperation.ChangeUnitPrice, $"Preço unitário de {line.Description}: {dialog.Value:N2} Kz", line, line.Quantity)) return;
        _sale.SetUnitPrice(line.Id, dialog.Value);
        Feedback(true, $"PREÇO {dialog.Value:N2} Kz  ·  {line.Description}");
        RefreshAll(line.Id);
    }

    private void CyclePriceUnit()
    {
        var line = SelectedLine();

        var account = _sale.CurrentAccount ?? throw new InvalidOperationException("Não existe venda actual.");
        // Uses the account's price list when positive; otherwise WarehouseId is used as the price
        // list id.
        var priceListId = account.PriceListId > 0 ? account.PriceListId : _configuration.WarehouseId;
        var prices = _priceLists.ReadProductPrice(line.ProductId, priceListId, _user.ProfileId);
        // Up to three price levels; level 1 always has factor 1. A level survives only with a
        // positive price, positive factor and non-blank unit.
        var options = new[]
        {
            (Level: 1, Unit: prices.Unit1, Factor: 1m, Price: prices.GrossPrice1),
            (Level: 2, Unit: prices.Unit2, Factor: prices.Factor2, Price: prices.GrossPrice2),
            (Level: 3, Unit: prices.Unit3, Factor: prices.Factor3, Price: prices.GrossPrice3)
        }.Where(value => value.Price > 0 && value.Factor > 0 && !string.IsNullOrWhiteSpace(value.Unit)).ToList();
        // At least two levels are needed to have something to cycle to.
        if (options.Count < 2)
            throw new InvalidOperationException("O artigo não possui PVP2/PVP3 e unidades alternativas configuradas.");

        // FindIndex gives -1 when the line's level is not among the options, and the modulo then
        // picks the first one. Examples with three options: level 3 at index 2 gives (2+1+3)%3 =
        // 0, wrapping to the first; index -1 gives (−1+1+3)%3 = 0. Adding Count keeps the operand
        // non-negative.
        var index = options.FindIndex(value => value.Level == line.PriceLevel);
        var next = options[(index + 1 + options.Count) % options.Count];
        if (!Authorize(RestrictedOperation.ChangeUnitPrice, $"Alteração para PVP{next.Level}, unidade {next.Unit}, preço {next.Price:N2} Kz", line, line.Quantity))
            return;
        _sale.SetPriceUnit(line.Id, next.Price, next.Unit, next.Factor, next.Level);
        Feedback(true, $"PVP{next.Level}  ·  {next.Unit}  ·  {next.Price:N2} Kz");
        RefreshAll(line.Id);
    }

    private void SetPriceFromKeypad()
    {
        var line = SelectedLine();
        // Net price is precomputed for the mode dialog and for the keypad's starting value when
        // VAT is excluded.
        var netPrice = NetPrice(line.UnitGrossPrice, line.VatRate);
        using var modeDialog = new PriceInputModeDialog(line.Description, line.UnitGrossPrice, netPrice, line.VatRate);
        if (ModalMask.ShowDialog(modeDialog, this) != DialogResult.OK) return;
        var includesVat = modeDialog.IncludesVat;

        using var input = new NumericUpDown
        {
            DecimalPlaces = 2,
            Minimum = 0,
            Maximum = 999999999,
            Increment = 0.01m,
            Value = Math.Clamp(includesVat ? line.UnitGrossPrice : netPrice, 0, 999999999)
        };
        if (!VirtualKeyboardForm.EditNumber(this, input, out var enteredPrice)) return;

        // Whichever price was typed, the other is derived and only the gross is stored. Example at
        // 14%: entering net 100 gives gross 114; entering gross 114 gives net 100.
        var grossPrice = includesVat ? Money.Round(enteredPrice) : GrossPrice(enteredPrice, line.VatRate);
        var netUnitPrice = includesVat ? NetPrice(grossPrice, line.VatRate) : Money.Round(enteredPrice);
        if (!Authorize(RestrictedOperation.ChangeUnitPrice, $"Preço unitário de {line.Description}: {grossPrice:N2} Kz com IVA / {netUnitPrice:N2} Kz sem IVA", line, line.Quantity))
            return;
        _sale.SetUnitPrice(line.Id, grossPrice);
        Feedback(true, $"PREÇO C/ IVA {grossPrice:N2} Kz  ·  S/ IVA {netUnitPrice:N2} Kz  ·  {line.Description}");
        RefreshAll(line.Id);
    }

    /// <summary>
    /// Divides by 1 + rate/100 and rounds with Money.Round. A zero or negative rate just rounds the
    /// price. Since each direction rounds, converting back may not return the typed value.
    /// </summary>
    private static decimal NetPrice(decimal grossPrice, decimal vatRate) =>
        vatRate <= 0 ? Money.Round(grossPrice) : Money.Round(grossPrice / (1m + vatRate / 100m));

    /// <summary>
    /// Inverse of NetPrice: multiplies by 1 + rate/100, with the same zero-or-negative-rate
    /// shortcut.
    /// </summary>
    private static decimal GrossPrice(decimal netPrice, decimal vatRate) =>
        vatRate <= 0 ? Money.Round(netPrice) : Money.Round(netPrice * (1m + vatRate / 100m));

    private void ChangeTaxRate()
    {
        var line = SelectedLine();
        // Rate is limited to 0–100 and starts at the line's current VAT rate.
        using var dialog = new DecimalInputDialog("Taxa de imposto", "Nova taxa de IVA (%)", line.VatRate, 0, 100);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        if (!Authorize(RestrictedOperation.ChangeTaxRate, $"Taxa de IVA de {line.Description}: {dialog.Value:N2}%", line, line.Quantity)) return;
        _sale.SetVatRate(line.Id, dialog.Value);
        Feedback(true, $"IVA {dialog.Value:N2}%  ·  {line.Description}");
        RefreshAll(line.Id);
    }

    private void ReadScale()
    {
        var line = SelectedLine();
        var settings = _erpSettings.Read();
        // Throws before any scale read when the scale is disabled.
        if (!settings.Scale.Enabled) throw new InvalidOperationException("A balança não está activada na Configuração do POS.");

        // The weight replaces the line quantity rather than adding to it. Authorization receives
        // the weight as the quantity.
        var reading = _erpSettings.ReadScaleWeight(settings.Scale);
        if (!Authorize(RestrictedOperation.ChangeQuantity, $"Peso da balança para {line.Description}: {reading:N3} kg", line, reading))
            return;
        _sale.SetQuantity(line.Id, reading);
        // The authorization text says kg, but the feedback uses the line's own unit.
        Feedback(true, $"PESO {reading:N3} {line.Unit}  ·  {line.Description}");
        RefreshAll(line.Id);
    }

    private void OpenPromotions()
    {
        var account = _sale.CurrentAccount ?? throw new InvalidOperationException("Não existe venda activa.");
        // Promotions are authorized under ChangeUnitPrice before the dialog opens.
        if (!AuthorizeOperation(RestrictedOperation.ChangeUnitPrice, "Aplicação de promoção/lista de preços à venda", null, null).Granted)
            return;

        using var dialog = new AccountPriceListDialog(_sale.BaseService, _priceLists, account, _user, true);
        // The dialog result is ignored; only Changed decides whether to report and redraw. The
        // sale service is not called here.
        ModalMask.ShowDialog(dialog, this);
        if (!dialog.Changed)
            return;

        Feedback(true, "PROMOÇÃO / LISTA DE PREÇOS APLICADA");
        RefreshAll();
    }

    private void RemoveSelected()
    {
        var line = SelectedLine();
        if (!Authorize(RestrictedOperation.RemoveProduct, "Remoção de artigo", line, line.Quantity))
            return;

        // RefreshAll gets no line id because the removed line cannot be reselected.
        _sale.RemoveLine(line.Id);
        Feedback(true, $"REMOVIDO  ·  {line.Description}");
        RefreshAll();
    }

    private void Participation()
    {
        var pharmacyHandled = false;
        // The pharmacy handler runs first and can take over through the ref flag; if it handled
        // the request, the generic co-payment flow is skipped.
        ShowPharmacyParticipation(ref pharmacyHandled);
        if (pharmacyHandled)
            return;
    var account = _sale.CurrentAccount
            ?? throw new InvalidOperationException("Não existe venda activa.");
        // Needs at least one non-removed line.
        if (!account.Lines.Any(line => !line.IsRemoved))
            throw new InvalidOperationException("Adicione artigos antes de definir a comparticipação.");

        using var dialog = new ParticipationDialog(account, _participationService);
        if (ModalMask.ShowDialog(dialog, this) != DialogResult.OK) return;
        // A null Allocation is passed through and reported as removing the co-payment.
        _sale.SetParticipation(dialog.Allocation);
        Feedback(true, dialog.Allocation is null
            ? "COMPARTICIPAÇÃO REMOVIDA"
            : $"COMPARTICIPAÇÃO · {dialog.Allocation.EntityName} · {dialog.Allocation.Amount:N2} Kz");
        RefreshAll();
    }

    private void SuspendSale()
    {
        // No authorization or empty-sale check happens here. The returned number is shown padded
        // to four digits.
        var suspended = _sale.SuspendCurrent();
        Feedback(true, $"VENDA #{suspended.Number:0000} SUSPENSA  ·  {suspended.Total:N2} Kz");
        RefreshAll();
    }

    private void ResumeSale()
    {
        // Only one sale may be open at a time, so the current one must be suspended or closed
        // first.
        if (_sale.CurrentAccount is not null)
            throw new InvalidOperationException("Suspenda ou feche a venda actual antes de recuperar outra venda.");

        var suspended = _sale.SuspendedSales;
        if (suspended.Count == 0)
            throw new InvalidOperationException("Não existem vendas suspensas.");

        using var dialog = new SuspendedSalesDialog(suspended);
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.SelectedSale is null) return;
        var account = _sale.Resume(dialog.SelectedSale.Id);
        Feedback(true, $"VENDA #{account.Number:0000} RECUPERADA");
        RefreshAll();
    }

    private void CashWithdrawal()
    {
        var shift = EnsureShift();
        // Balance = opening balance + shift cash total − withdrawals already recorded for this
        // shift. Example: 10000 + 25000 − 5000 = 30000.
        var recorded = _withdrawals.ReadAll()
            .Where(value => value.ShiftId == shift.Id)
            .Sum(value => value.Amount);
        var balance = shift.OpeningBalance + shift.CashTotal - recorded;
        // The dialog gets a callback that records the withdrawal. A null return means
        // authorization was refused and nothing was recorded.
        using var dialog = new CashWithdrawalDialog(
            new(shift, _user, _settings.CashWithdrawalQuickAmounts, balance, _settings.CashWithdrawalDocumentId),
            (amount, reason) =>
            {
                MiniOperator? authorizedBySupervisor = null;
                // A supervisor is asked for only when CashWithdrawalRequiresSupervisor is set. The
                // granting supervisor is stored on the receipt; otherwise it stays null.
                if (_settings.CashWithdrawalRequiresSupervisor)
                {
                    var authorization = AuthorizeOperation(
                        RestrictedOperation.CashWithdrawal,
                        $"Sangria de {amount:N2} Kz — {reason}", null, null);
                    if (!authorization.Granted)
                        return null;

                    authorizedBySupervisor = authorization.Supervisor;
                }

                var receipt = _withdrawals.Record(new(
                    amount,
                    reason,
                    shift.Id,
                    ErpOperatorMapping.ToMini(_user),
                    authorizedBySupervisor,
                    _settings.CashWithdrawalDocumentId));
                // The ticket prints through TryPrint after the withdrawal is saved.
                if (_settings.PrintAuthorizationTicket)
                    TryPrint(() => _ticketPrinter.PrintWithdrawal(receipt));
                return receipt;
            });
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Receipt is null) return;

        var receiptValue = dialog.Receipt;
        Feedback(true, $"SANGRIA REGISTADA  ·  {receiptValue.Amount:N2} Kz");
        PosMessageBox.Show(
            this,
            $"Sangria {receiptValue.Id.ToString()[..8].ToUpperInvariant()}: {receiptValue.Amount:N2} Kz\n" +
            $"Documento configurado: ID {receiptValue.DocumentTypeId}\n" +
            $"{receiptValue.Reason}",
            "Sangria",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
        RefreshAll();
    }
}
