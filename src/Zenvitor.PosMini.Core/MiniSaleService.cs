/*
 * Wraps a PosService for a single table and tracks at most one current sale through a nullable
 * account id. BeginSale opens that sale on first need, and most edits look it up again through
 * CurrentAccount or RequireAccount before forwarding the account id to PosService. FinishLocal,
 * SuspendCurrent, AbandonEmptySale and ResetCurrentSale clear the id, and Resume sets it again
 * from the table's open accounts. When CustomerRequired is set, SelectCustomer must run before
 * AddProduct or closing, or those calls throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Core.Services;

namespace Zenvitor.PosMini.Core;

/// <summary>Adaptador fino entre a UI Mini e o motor provado do POS.</summary>
public sealed class MiniSaleService
{
    private readonly PosService _pos;
    private readonly MiniSettings _settings;
    private readonly int _tableId;
    /// <summary>
    /// Null means no sale is active. Only BeginSale and Resume set it; ImportEmployeeDraft leaves
    /// it untouched.
    /// </summary>
    private Guid? _accountId;

    public MiniSaleService(PosService pos, MiniSettings settings, int tableId)
    {
        _pos = pos;
        _settings = settings;
        _tableId = tableId;
    }

    /// <summary>
    /// Looked up in PosService on every access rather than cached, so it reflects that service's
    /// current state of the account.
    /// </summary>
    public Account? CurrentAccount => _accountId is null ? null : _pos.GetAccount(_accountId.Value);

    public PosService BaseService => _pos;

    /// <summary>
    /// Lists the other open accounts of this table that still have a non-removed line, newest
    /// update first. The current sale and empty drafts are excluded.
    /// </summary>
    public IReadOnlyList<Account> SuspendedSales =>
        _pos.GetOpenAccounts(_tableId)
            .Where(account => account.Id != _accountId && account.Lines.Any(line => !line.IsRemoved))
            .OrderByDescending(account => account.UpdatedAt)
            .ToList();

    public IReadOnlyList<Product> Products => _pos.Products;

    public IReadOnlyList<PaymentMethod> PaymentMethods => _pos.PaymentMethods;

    public IReadOnlyList<SalesDocumentType> SalesDocumentTypes => _pos.SalesDocumentTypes;

    public void EnsureProductAvailable(Product product)
    {
        // Matches on Id only, so a product already known by id is never added twice. Otherwise the
        // whole product list is replaced by a copy with the product appended.
        if (_pos.Products.Any(current => current.Id == product.Id)) return;
        _pos.ReplaceProducts(_pos.Products.Append(product).ToList());
    }

    public Account BeginSale()
    {
        // Idempotent: repeated calls return the same open sale instead of creating another
        // account.
        if (CurrentAccount is not null) return CurrentAccount;
        var account = _pos.CreateAccount(_tableId);
        _accountId = account.Id;
        // Without the customer requirement, a new sale starts on the default final-consumer
        // identity with customer id 0. With it, the customer is left unset, so AddProduct throws
        // until SelectCustomer runs.
        if (!_settings.CustomerRequired)
            _pos.SetAccountCustomer(account.Id, 0, "Consumidor final", "999999999", "AO");
        return account;
    }

    public void SelectCustomer(MiniCustomer customer)
    {
        // Ids of zero or below count as an unidentified customer. Because BeginSale runs next,
        // selecting a customer can itself open the sale.
        if (customer.Id <= 0 && _settings.CustomerRequired)
            throw new InvalidOperationException("Seleccione explicitamente um cliente ERP identificado.");
        var account = BeginSale();
        _pos.SetAccountCustomer(
            account.Id,
            customer.Id,
            customer.Name,
            customer.TaxId,
            customer.CountryCode,
            customer.Phone,
            customer.Reference);
    }

    public void ClearCustomer()
    {
        var account = CurrentAccount;
        if (account is null) return;
        // Puts back the default identity with id 0. Under CustomerRequired, this makes later
        // AddProduct and close calls throw again.
        _pos.SetAccountCustomer(account.Id, 0, "Consumidor final", "999999999", "AO");
    }

    public OrderLine AddProduct(
        int productId,
        decimal quantity = 1m,
        IReadOnlyCollection<int>? selectedModifierIds = null,
        bool allowOutOfStock = false)
    {
        var account = BeginSale();
        if (_settings.CustomerRequired && account.CustomerId <= 0)
            throw new InvalidOperationException("Seleccione o cliente antes de adicionar o primeiro artigo.");
        var product = _pos.Products.First(value => value.Id == productId);
        // Mandatory modifiers are always included; optional ones only when listed in
        // selectedModifierIds. Sorting the ids makes the signature independent of order: optional
        // picks {7,3} plus mandatory 5 give "3,5,7".
        var modifierIds = product.Modifiers
            .Where(modifier => !modifier.IsOptional || selectedModifierIds?.Contains(modifier.Id) == true)
            .Select(modifier => modifier.Id)
            .OrderBy(value => value)
            .ToArray();
        var signature = string.Join(",", modifierIds);
        // The candidate for aggregation is the last line that is active, unsent, not a reversal,
        // the same product, undiscounted, without notes and with the same modifier signature.
        var repeatable = account.Lines.LastOrDefault(line =>
            !line.IsRemoved && !line.IsSent && !line.IsReversal && line.ProductId == productId &&
            line.DiscountPercent == 0m && string.IsNullOrWhiteSpace(line.Notes) &&
            line.ModifierSignature == signature);
        var forceSeparateLine = _settings.RepeatedProductMode == RepeatedProductMode.SeparateLine;
        // SeparateLine mode discards the candidate and asks PosService for a new line.
        if (forceSeparateLine) repeatable = null;
        _pos.AddProductQuantity(account.Id, productId, quantity, selectedModifierIds, forceSeparateLine, allowOutOfStock);
        // Returns the candidate found before the add when one existed; otherwise, the last active
        // line for this product after the add.
        var target = repeatable ?? account.Lines.Last(line => !line.IsRemoved && line.ProductId == productId);
        // Only in AggregateAndMoveToEnd mode is the reused line moved to the end of the account.
        if (repeatable is not null && _settings.RepeatedProductMode == RepeatedProductMode.AggregateAndMoveToEnd)
            _pos.MoveLineToEnd(account.Id, repeatable.Id);
        return target;
    }

    public void ChangeQuantity(
        Guid lineId,
        decimal delta,
        bool operationAuthorized = false)
    {
        // Like the line edits below, this goes through RequireAccount, so it throws when no sale
        // is active. operationAuthorized is passed through unchanged.
        _pos.ChangeQuantity(RequireAccount().Id, lineId, delta, operationAuthorized);
    }

    public void SetQuantity(Guid lineId, decimal quantity, bool operationAuthorized = false)
    {
        _pos.SetLineQuantity(RequireAccount().Id, lineId, quantity, operationAuthorized);
    }

    public void RemoveLine(Guid lineId, bool operationAuthorized = false)
    {
        _pos.RemoveLine(RequireAccount().Id, lineId, operationAuthorized);
    }

    public void SetDiscount(
        Guid lineId,
        decimal percent,
        bool operationAuthorized = false)
    {
        _pos.SetLineDiscount(RequireAccount().Id, lineId, percent, operationAuthorized);
    }

    public void SetUnitPrice(
        Guid lineId,
        decimal grossPrice,
        bool operationAuthorized = false)
    {
        _pos.SetLineUnitPrice(RequireAccount().Id, lineId, grossPrice, operationAuthorized);
    }

    public void SetPriceUnit(
        Guid lineId,
        decimal grossPrice,
        string unit,
        decimal unitFactor,
        int priceLevel,
        bool operationAuthorized = false)
    {
        _pos.SetLinePriceUnit(RequireAccount().Id, lineId, grossPrice, unit, unitFactor, priceLevel, operationAuthorized);
    }

    public void SetVatRate(
        Guid lineId,
        decimal rate,
        bool operationAuthorized = false)
    {
        _pos.SetLineVatRate(RequireAccount().Id, lineId, rate, operationAuthorized);
    }

    public void SetParticipation(ParticipationAllocation participation)
    {
        _pos.SetParticipation(RequireAccount().Id, participation);
    }

    public void SetOperationalContext(
        int shiftId,
        int registerTypeId,
        string registerTypeName,
        int operatorId,
        string operatorName,
        int operatorLevel)
    {
        // Uses BeginSale rather than RequireAccount, so setting the context can open a new sale.
        _pos.SetAccountAccessMetadata(BeginSale().Id, shiftId, registerTypeId, registerTypeName, operatorId, operatorName, operatorLevel);
    }

    public void FinishLocal(CloseAccountRequest request)
    {
        // Customer check first. The id is cleared only after CloseAccount returns, so a failed
        // close keeps the sale current.
        var account = RequireAccount();
        EnsureRequiredCustomer(account);
        _pos.CloseAccount(account.Id, request);
        _accountId = null;
    }

    public void ValidateClose(CloseAccountRequest request)
    {
        // Runs the same checks as FinishLocal without closing the account or clearing the current
        // sale.
        var account = RequireAccount();
        EnsureRequiredCustomer(account);
        _pos.ValidateCloseAccount(account.Id, request);
    }

    public void AbandonEmptySale()
    {
        var account = CurrentAccount;
        // Does nothing when there is no sale or any line is still active; only an empty draft is
        // removed.
        if (account is null || account.Lines.Any(line => !line.IsRemoved)) return;
        _pos.RemoveEmptyAccount(account.Id);
        _accountId = null;
    }

    public void ResetCurrentSale()
    {
        var account = CurrentAccount;
        if (account is null) return;
        // Unlike AbandonEmptySale, this discards the draft whatever lines it holds.
        _pos.DiscardOpenDraft(account.Id);
        _accountId = null;
    }

    public Account SuspendCurrent()
    {
        var account = RequireAccount();
        // Needs an active line with positive quantity. The account stays open in PosService and
        // stops being current, so it then appears in SuspendedSales.
        if (!account.Lines.Any(line => !line.IsRemoved && line.Quantity > 0m))
            throw new InvalidOperationException("Adicione pelo menos um artigo antes de suspender a venda.");
        _accountId = null;
        return account;
    }

    public Account Resume(Guid accountId)
    {
        // Only one sale can be current. The target must still be among this table's open accounts.
        if (CurrentAccount is not null)
            throw new InvalidOperationException("Suspenda ou feche a venda actual antes de recuperar outra venda.");
        var account = _pos.GetOpenAccounts(_tableId).FirstOrDefault(value => value.Id == accountId)
            ?? throw new InvalidOperationException("A venda suspensa já não está disponível.");
        _accountId = account.Id;
        return account;
    }

    public Account ImportEmployeeDraft(
        OnlineOrder order,
        int shiftId,
        int registerTypeId,
        string registerTypeName)
    {
        if (order.Channel != OnlineOrderChannel.Employee)
            throw new InvalidOperationException("Apenas vendas do link de empregado podem ser importadas automaticamente.");
        // Reuses an open draft that already holds a line from this order, with the order id
        // compared case-insensitively, so a repeated import lands in the same account.
        var account = _pos.GetOpenAccounts(_tableId)
            .FirstOrDefault(candidate => candidate.Lines.Any(line =>
                line.OnlineOrderId.Equals(order.Id, StringComparison.OrdinalIgnoreCase)));
        var createdNewDraft = account is null;
        account ??= _pos.CreateAccount(_tableId);
        try
        {
            // The customer is always reset to the default identity. A blank operator name falls
            // back to "Empregado".
            _pos.SetAccountCustomer(account.Id, 0, "Consumidor final", "999999999", "AO");
            _pos.SetAccountAccessMetadata(
                account.Id,
                shiftId,
                registerTypeId,
                registerTypeName,
                order.OperatorId,
                string.IsNullOrWhiteSpace(order.OperatorName) ? "Empregado" : order.OperatorName,
                order.OperatorLevel);
            // Only lines still Pending are sent for import.
            var importLines = order.Lines
                .Where(line => line.Status == OnlineOrderStatus.Pending)
                .Select(line => new OnlineOrderImportLine(
                    order.Id,
                    line.Id,
                    line.ProductCode,
                    line.Quantity,
                    line.Notes,
                    line.ModifierIds))
                .ToList();
            _pos.ImportOnlineOrder(account.Id, importLines);
            return account;
        }
        catch
        {
            // Removes the draft only if it was created here and is still empty. A reused draft is
            // kept, and the exception is rethrown either way.
            if (createdNewDraft && account.Lines.Count == 0)
                _pos.RemoveEmptyAccount(account.Id);
            throw;
        }
    }

    private Account RequireAccount() =>
        CurrentAccount ?? throw new InvalidOperationException("Não existe venda activa.");

    private void EnsureRequiredCustomer(Account account)
    {
        if (_settings.CustomerRequired && account.CustomerId <= 0)
            throw new InvalidOperationException("Seleccione o cliente antes de fechar a venda.");
    }
}
