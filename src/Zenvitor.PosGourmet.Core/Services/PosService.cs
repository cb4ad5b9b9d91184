/*
 * Runs the sale at the till on an in-memory PosState, which the constructor reads once from
 * IPosRepository. Each change edits the live Account and OrderLine objects and then writes the
 * whole state back. Accounts are reached only through GetAccount, which ignores closed ones, so an
 * edit to a closed or unknown account fails first. Line edits go through RequireEditableLine,
 * which refuses removed lines and needs authorisation for sent ones, and they end in Save, which
 * stamps UpdatedAt. Closing runs the ValidateCloseAccount checks, copies the request's customer
 * and document onto the account and flags it closed.
 */
using Zenvitor.PosGourmet.Core.Contracts;
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosGourmet.Core.Services;

/// <summary>
/// The sale engine. It keeps the loaded state in memory and hands out the live objects, so a
/// caller's Account sees every later change; each change is saved through the repository.
/// </summary>
public sealed class PosService
{
    private readonly IPosRepository _repository;
    /// <summary>
    /// This is the only copy of the state. The public lists and the returned accounts are
    /// references into it, and each save writes it whole.
    /// </summary>
    private readonly PosState _state;

    public PosService(IPosRepository repository)
    {
        _repository = repository;
        // State is read only here and nothing in this class reloads it, so every later save writes
        // this copy back.
        _state = repository.Load();
    }

    /// <summary>
    /// Returns the live list. After ReplaceProducts, a reference taken earlier still points at the
    /// old list.
    /// </summary>
    public IReadOnlyList<Product> Products => _state.Products;
    public IReadOnlyList<PaymentMethod> PaymentMethods => _state.PaymentMethods;
    public IReadOnlyList<SalesDocumentType> SalesDocumentTypes => _state.SalesDocumentTypes;

    public void ReplaceProducts(IEnumerable<Product> products)
    {
        // The new catalogue replaces the old list. Existing account lines keep the code, price and
        // VAT that NewLine copied when they were added.
        _state.Products = products.ToList();
        _repository.Save(_state);
    }

    public Account CreateAccount(int tableId)
    {
        var now = DateTime.Now;
        // Numbers continue from the highest in the state, closed accounts included. Numbers 1, 2
        // and 5 give 6, and an empty state gives 1 through DefaultIfEmpty. Removing the highest
        // account frees its number for reuse.
        var account = new Account
        {
            Id = Guid.NewGuid(),
            Number = _state.Accounts.Select(value => value.Number).DefaultIfEmpty().Max() + 1,
            TableId = tableId,
            CreatedAt = now,
            UpdatedAt = now
        };
        _state.Accounts.Add(account);
        _repository.Save(_state);
        return account;
    }

    /// <summary>Null once the account is closed or removed.</summary>
    public Account? GetAccount(Guid accountId) =>
        _state.Accounts.FirstOrDefault(account => account.Id == accountId && !account.IsClosed);

    public IReadOnlyList<Account> GetOpenAccounts(int tableId) =>
        _state.Accounts.Where(account => !account.IsClosed && account.TableId == tableId)
            .OrderBy(account => account.Number).ToList();

    /// <summary>
    /// Adds to the last untouched line of the product with the same modifiers, or to a new line
    /// when there is none or forceSeparateLine is set. Mandatory modifiers are always applied.
    /// </summary>
    public void AddProductQuantity(Guid accountId, int productId, decimal quantity,
        IReadOnlyCollection<int>? selectedModifierIds = null, bool forceSeparateLine = false, bool allowOutOfStock = false)
    {
        var account = RequireOpen(accountId);
        RequirePositive(quantity);
        var product = _state.Products.FirstOrDefault(value => value.Id == productId)
            ?? throw new InvalidOperationException("O artigo não existe no catálogo.");
        if (!product.IsAvailable) throw new InvalidOperationException($"O artigo {product.Name} não está disponível para venda.");
        // Only this account's live lines count against stock, with negative quantities counted as
        // zero. With stock 5 and 3 already on the account, adding 3 is refused because 5 < 6.
        // Other open accounts are not counted.
        if (product.ControlsStock && !allowOutOfStock)
        {
            var onSale = account.Lines.Where(line => !line.IsRemoved && line.ProductId == productId)
                .Sum(line => Math.Max(0m, line.Quantity));
            if (product.Stock < onSale + quantity)
                throw new InvalidOperationException($"Stock insuficiente de {product.Name}: disponível {product.Stock:0.###}.");
        }
        // Modifiers come sorted by id, so the signature does not depend on selection order:
        // mandatory 5 with selected 7 and 3 gives "3,5,7".
        var modifiers = Modifiers(product, selectedModifierIds);
        var signature = string.Join(",", modifiers.Select(modifier => modifier.Id));
        // Merging takes the last line of the same product and signature that is not removed, sent
        // or a reversal and has no discount or notes. So a sent line is never increased, and a
        // line given a discount or notes sends the next addition to a new line.
        var line = forceSeparateLine ? null : account.Lines.LastOrDefault(value =>
            !value.IsRemoved && !value.IsSent && !value.IsReversal && value.ProductId == productId &&
            value.DiscountPercent == 0m && string.IsNullOrWhiteSpace(value.Notes) &&
            value.ModifierSignature == signature);
        // A new line takes the account's price override for the product when one exists, otherwise
        // the catalogue price.
        if (line is null) account.Lines.Add(NewLine(account, product, quantity, modifiers));
        else line.Quantity += quantity;
        Save(account);
    }

    public void ChangeQuantity(Guid accountId, Guid lineId, decimal delta, bool operationAuthorized = false)
    {
        var line = RequireEditableLine(accountId, lineId, operationAuthorized);
        // The result must stay above zero, so a line of 2 with delta -2 is refused; RemoveLine is
        // the way to drop a line.
        SetQuantity(accountId, line, line.Quantity + delta);
    }

    public void SetLineQuantity(Guid accountId, Guid lineId, decimal quantity, bool operationAuthorized = false) =>
        SetQuantity(accountId, RequireEditableLine(accountId, lineId, operationAuthorized), quantity);

    public void RemoveLine(Guid accountId, Guid lineId, bool operationAuthorized = false)
    {
        // Removal only flags the line. The line stays in Lines, is ignored by the merge, stock and
        // empty-account checks, and can no longer be edited.
        RequireEditableLine(accountId, lineId, operationAuthorized).IsRemoved = true;
        // RequireOpen fetches the same account again only to pass it to Save.
        Save(RequireOpen(accountId));
    }

    public void SetLineDiscount(Guid accountId, Guid lineId, decimal percent, bool operationAuthorized = false)
    {
        // Both bounds are allowed.
        if (percent is < 0m or > 100m) throw new InvalidOperationException("O desconto deve estar entre 0 e 100%.");
        RequireEditableLine(accountId, lineId, operationAuthorized).DiscountPercent = percent;
        Save(RequireOpen(accountId));
    }

    public void SetLineUnitPrice(Guid accountId, Guid lineId, decimal grossPrice, bool operationAuthorized = false)
    {
        if (grossPrice < 0m) throw new InvalidOperationException("O preço não pode ser negativo.");
        // The price is stored rounded to cents, so 1.005 becomes 1.01.
        RequireEditableLine(accountId, lineId, operationAuthorized).UnitGrossPrice = Money.Round(grossPrice);
        Save(RequireOpen(accountId));
    }

    /// <summary>Switches the line to another price level (PVP1..3) with its unit and factor.</summary>
    public void SetLinePriceUnit(Guid accountId, Guid lineId, decimal grossPrice, string unit, decimal unitFactor,
        int priceLevel, bool operationAuthorized = false)
    {
        // The arguments are checked before the line is looked up; priceLevel itself is not
        // checked.
        if (grossPrice < 0m || unitFactor <= 0m || string.IsNullOrWhiteSpace(unit))
            throw new InvalidOperationException("O preço, a unidade e o factor da unidade não são válidos.");
        var line = RequireEditableLine(accountId, lineId, operationAuthorized);
        line.UnitGrossPrice = Money.Round(grossPrice);
        line.Unit = unit.Trim();
        line.UnitFactor = unitFactor;
        line.PriceLevel = priceLevel;
        Save(RequireOpen(accountId));
    }

    public void SetLineVatRate(Guid accountId, Guid lineId, decimal rate, bool operationAuthorized = false)
    {
        if (rate is < 0m or > 100m) throw new InvalidOperationException("A taxa de IVA deve estar entre 0 e 100%.");
        RequireEditableLine(accountId, lineId, operationAuthorized).VatRate = rate;
        Save(RequireOpen(accountId));
    }

    /// <summary>
    /// Moving skips the editable-line checks, so removed and sent lines can move too. Order matters
    /// because AddProductQuantity merges into the last matching line.
    /// </summary>
    public void MoveLineToEnd(Guid accountId, Guid lineId)
    {
        var account = RequireOpen(accountId);
        var line = RequireLine(account, lineId);
        account.Lines.Remove(line);
        account.Lines.Add(line);
        Save(account);
    }

    /// <summary>Null removes the co-payment.</summary>
    public void SetParticipation(Guid accountId, ParticipationAllocation? participation)
    {
        var account = RequireOpen(accountId);
        if (participation is not null)
        {
            // The amount is checked against the total at this moment. Later line edits can push it
            // over, and ValidateCloseAccount catches that on close.
            if (participation.Amount < 0m || participation.Amount > account.Total)
                throw new InvalidOperationException("A comparticipação não pode exceder o total da venda.");
            // A companion id is assigned once and kept when the same allocation is set again.
            if (participation.CompanionAccountId == Guid.Empty) participation.CompanionAccountId = Guid.NewGuid();
        }
        // The caller's object is stored as is, so later changes to it show on the account without
        // another call.
        account.Participation = participation;
        Save(account);
    }

    public void SetAccountCustomer(Guid accountId, int customerId, string name, string taxId, string countryCode,
        string phone = "", string reference = "")
    {
        var account = RequireOpen(accountId);
        account.CustomerId = customerId;
        account.CustomerName = name?.Trim() ?? "";
        account.CustomerTaxId = taxId?.Trim() ?? "";
        // A blank country code falls back to AO. The other fields are only trimmed, with null
        // stored as empty.
        account.CustomerTaxCountryCode = string.IsNullOrWhiteSpace(countryCode) ? "AO" : countryCode.Trim();
        account.CustomerPhone = phone?.Trim() ?? "";
        account.CustomerReference = reference?.Trim() ?? "";
        Save(account);
    }

    /// <summary>Records the shift, register and operator the sale belongs to.</summary>
    public void SetAccountAccessMetadata(Guid accountId, int shiftId, int registerTypeId, string registerTypeName,
        int operatorId, string operatorName, int operatorLevel)
    {
        var account = RequireOpen(accountId);
        account.ShiftId = shiftId;
        account.CashRegisterTypeId = registerTypeId;
        account.CashRegisterTypeName = registerTypeName ?? "";
        account.OpenedByOperatorId = operatorId;
        account.OpenedByOperatorName = operatorName ?? "";
        account.OpenedByOperatorLevel = operatorLevel;
        Save(account);
    }

    public void SetAccountDocumentType(Guid accountId, int documentTypeId)
    {
        var account = RequireOpen(accountId);
        // An unknown document type throws before anything changes.
        RequireDocumentType(documentTypeId);
        account.SalesDocumentTypeId = documentTypeId;
        Save(account);
    }

    /// <summary>The checks CloseAccount makes, without closing.</summary>
    public void ValidateCloseAccount(Guid accountId, CloseAccountRequest request)
    {
        var account = RequireOpen(accountId);
        // At least one line must not be removed.
        if (!account.Lines.Any(line => !line.IsRemoved)) throw new InvalidOperationException("A venda não possui artigos.");
        var document = RequireDocumentType(request.SalesDocumentTypeId);
        // Re-checks the co-payment, because line changes after SetParticipation may have lowered
        // the total.
        if (account.Participation is not null && account.Participation.Amount > account.Total)
            throw new InvalidOperationException("A comparticipação excede o total da venda; volte a validá-la.");
        var settlement = request.Settlement ?? throw new InvalidOperationException("Indique o pagamento.");
        // Payments must cover the total only for document types that require payment; other types
        // accept any non-negative total.
        settlement.Validate(document.PaymentRequired);
    }

    /// <summary>Closes the sale under the request's customer and document; it stays in the state as closed.</summary>
    public void CloseAccount(Guid accountId, CloseAccountRequest request)
    {
        // All checks run before any field changes, so a refused close leaves the account as it
        // was.
        ValidateCloseAccount(accountId, request);
        var account = RequireOpen(accountId);
        // The request's customer overwrites whatever SetAccountCustomer stored; CustomerReference
        // is left untouched.
        account.CustomerId = request.CustomerId;
        account.CustomerName = request.CustomerName?.Trim() ?? "";
        account.CustomerTaxId = request.CustomerTaxId?.Trim() ?? "";
        account.CustomerTaxCountryCode = string.IsNullOrWhiteSpace(request.CustomerTaxCountryCode) ? "AO" : request.CustomerTaxCountryCode;
        account.CustomerPhone = request.CustomerPhone?.Trim() ?? "";
        account.SalesDocumentTypeId = request.SalesDocumentTypeId;
        // Closing hides the account from GetAccount and from every edit. It stays in Accounts, so
        // it still counts for numbering.
        account.IsClosed = true;
        account.ClosedAt = DateTime.Now;
        Save(account);
    }

    /// <summary>Drops an open account that has no live lines; an unknown id is ignored.</summary>
    public void RemoveEmptyAccount(Guid accountId)
    {
        // GetAccount returns null for closed accounts as well as unknown ones, so neither is
        // removed.
        var account = GetAccount(accountId);
        if (account is null) return;
        if (account.Lines.Any(line => !line.IsRemoved)) throw new InvalidOperationException("A venda possui artigos e não pode ser removida.");
        _state.Accounts.Remove(account);
        _repository.Save(_state);
    }

    /// <summary>Drops an open account with all its lines; nothing was issued for it.</summary>
    public void DiscardOpenDraft(Guid accountId)
    {
        // Unlike RemoveEmptyAccount, any lines go with the account, and an unknown or closed id
        // throws.
        _state.Accounts.Remove(RequireOpen(accountId));
        _repository.Save(_state);
    }

    /// <summary>
    /// Adds the order lines by product code, each on its own line with its notes and modifiers.
    /// Lines already imported into the account are skipped; every line is checked before any is added.
    /// </summary>
    public void ImportOnlineOrder(Guid accountId, IReadOnlyCollection<OnlineOrderImportLine> lines)
    {
        var account = RequireOpen(accountId);
        // A line is skipped when a live line of the account has the same order id and line id,
        // compared without case. A removed imported line is therefore imported again, and
        // duplicates within one call are not filtered against each other.
        var pending = lines.Where(line => !account.Lines.Any(value => !value.IsRemoved &&
                string.Equals(value.OnlineOrderId, line.OnlineOrderId, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(value.OnlineOrderLineId, line.OnlineOrderLineId, StringComparison.OrdinalIgnoreCase)))
            .Select(line =>
            {
                // Quantity and product are checked inside the projection. ToList runs it for every
                // pending line before the loop adds any, so one bad line leaves the account
                // unchanged.
                RequirePositive(line.Quantity);
                // Codes match after both sides are trimmed, ignoring case, and the first match
                // wins. Availability and stock are not checked here.
                var product = _state.Products.FirstOrDefault(value =>
                        string.Equals(value.Code.Trim(), line.ProductCode?.Trim(), StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException($"O artigo {line.ProductCode} do pedido online não existe no catálogo.");
                return (line, product);
            }).ToList();
        foreach (var (line, product) in pending)
        {
            // Each imported line becomes its own new line, never merged, with its own modifiers.
            var added = NewLine(account, product, line.Quantity, Modifiers(product, line.ModifierIds));
            added.Notes = line.Notes?.Trim() ?? "";
            added.OnlineOrderId = line.OnlineOrderId;
            added.OnlineOrderLineId = line.OnlineOrderLineId;
            account.Lines.Add(added);
        }
        Save(account);
    }

    /// <summary>
    /// Mandatory modifiers are always kept, and optional ones only when their id is selected;
    /// selected ids the product lacks are ignored. Each kept record is copied by a with expression,
    /// so a line never shares a modifier instance with the catalogue.
    /// </summary>
    private static List<ProductModifier> Modifiers(Product product, IReadOnlyCollection<int>? selectedIds) =>
        product.Modifiers.Where(modifier => !modifier.IsOptional || selectedIds?.Contains(modifier.Id) == true)
            .OrderBy(modifier => modifier.Id).Select(modifier => modifier with { }).ToList();

    /// <summary>
    /// Builds the line without adding it to the account, copying code, name, unit and VAT from the
    /// product.
    /// </summary>
    private static OrderLine NewLine(Account account, Product product, decimal quantity, List<ProductModifier> modifiers) => new()
    {
        Id = Guid.NewGuid(),
        ProductId = product.Id,
        Code = product.Code,
        Description = product.Name,
        Unit = product.Unit,
        Quantity = quantity,
        UnitGrossPrice = account.ProductPriceOverrides.TryGetValue(product.Id, out var price) ? price : product.GrossPrice,
        VatRate = product.VatRate,
        Modifiers = modifiers
    };

    /// <summary>
    /// The quantity must be positive. RequireOpen is called again only to hand the account to Save.
    /// </summary>
    private void SetQuantity(Guid accountId, OrderLine line, decimal quantity)
    {
        RequirePositive(quantity);
        line.Quantity = quantity;
        Save(RequireOpen(accountId));
    }

    private static void RequirePositive(decimal quantity)
    {
        if (quantity <= 0m) throw new InvalidOperationException("A quantidade deve ser superior a zero.");
    }

    private Account RequireOpen(Guid accountId) =>
        GetAccount(accountId) ?? throw new InvalidOperationException("A venda não existe ou já foi fechada.");

    /// <summary>
    /// Finds removed lines too; RequireEditableLine refuses them afterwards.
    /// </summary>
    private static OrderLine RequireLine(Account account, Guid lineId) =>
        account.Lines.FirstOrDefault(line => line.Id == lineId)
            ?? throw new InvalidOperationException("A linha não existe na venda.");

    /// <summary>Removed lines can't change; lines already sent need the operation authorised.</summary>
    private OrderLine RequireEditableLine(Guid accountId, Guid lineId, bool operationAuthorized)
    {
        var line = RequireLine(RequireOpen(accountId), lineId);
        if (line.IsRemoved) throw new InvalidOperationException("A linha já foi removida.");
        // A sent line throws UnauthorizedAccessException, a different type from the other refusals
        // here.
        if (line.IsSent && !operationAuthorized)
            throw new UnauthorizedAccessException("A linha já foi enviada; a alteração exige autorização.");
        return line;
    }

    /// <summary>
    /// Only document types in the loaded state are accepted.
    /// </summary>
    private SalesDocumentType RequireDocumentType(int documentTypeId) =>
        _state.SalesDocumentTypes.FirstOrDefault(value => value.Id == documentTypeId)
            ?? throw new InvalidOperationException("O documento de venda não está disponível neste POS.");

    /// <summary>
    /// Each account change stamps UpdatedAt and writes the whole state, not just this account.
    /// </summary>
    private void Save(Account account)
    {
        account.UpdatedAt = DateTime.Now;
        _repository.Save(_state);
    }
}
