/*
 * Writes the till's sales and credit notes into the ERP's Access database over ODBC and checks
 * beforehand that the licence and setup allow it. Each public issue method reads the document type
 * (and, for credit notes, the source document), builds a request and line list, and hands them to
 * Write. Write looks for an already issued document by the caller's key, then in one transaction
 * reserves the next number, inserts header, lines, stock moves and payments, settles the source's
 * pending amount and seals the totals with a hash chained through the numerator row. ReadTypes,
 * FindNumerator, ReadProduct, ReadSource and FindIssued map single queries onto the private
 * records.
 */
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Core.Services;
using System.Data.Common;
using System.Data.Odbc;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>
/// Issues the till's sales as fiscal documents in the company's ERP: number, header, lines,
/// payments, stock and the hash chained to the previous document of the same numerator, all in one
/// transaction. Credit notes (SAF-T type NC) move a co-payment off a sale's document.
/// </summary>
public sealed partial class AccessErpFiscalDocumentWriter(ZenvitorErpConfiguration configuration)
{
    /// <summary>
    /// Snapshot of the document a credit note starts from; Outstanding is its VALOR_PENDENTE, which
    /// Write lowers by what the note settles, and FinancialType comes from the type's
    /// MOVIMENTO_FINANCEIRO.
    /// </summary>
    private sealed record CreditNoteSource(int Id, string Number, int TypeId, int CustomerId, string Customer,
        string CustomerTaxId, string CustomerPhone, decimal Total, decimal Paid, decimal Outstanding,
        bool Cancelled, bool Locked, int FinancialType, bool IsSettlementDocument, bool IsCurrentAccount);
    /// <summary>
    /// A document already in FACTURAS for the issue key, with the type and rounded total that Write
    /// compares before handing it back.
    /// </summary>
    private sealed record ExistingFiscalIssue(ErpFiscalIssueResult Result, int DocumentTypeId, decimal Total);

    /// <summary>
    /// Product row as ReadProduct maps it, kept in Write's per-call cache; VatRate comes through a
    /// LEFT JOIN on IVA.
    /// </summary>
    private sealed record ProductInfo(int Id, string LegacyCode, string Name, int VatId, decimal VatRate,
        bool MovesStock, int BaseUnitId, int SalesUnitId, decimal SalesFactor, string Unit);

    /// <summary>
    /// One FACTURAS_TIPO row as ReadTypes maps it; its flags decide VAT, stock, payments, negative
    /// amounts and the user level needed.
    /// </summary>
    private sealed record DocumentTypeInfo(int Id, string Code, string Description, string SaftInvoiceType,
        string SaftSourceDocument, int FinancialMovement, int StockMovement, bool Financial,
        bool RequiresSettlement, bool ProcessesVat, bool UpdateAverageCost, bool UpdateLastCost, bool Stock,
        bool CurrentAccount, bool AllowsNegativeQuantity, bool AllowsNegativeTotal, int AuthorizationLevel,
        bool IsSettlementDocument)
    {
        /// <summary>
        /// Payment is demanded of the settlement only when the type is financial and also settles;
        /// Issue passes this to Settlement.Validate.
        /// </summary>
        public bool PaymentRequired => Financial && RequiresSettlement;
    }

    /// <summary>
    /// One FACTURAS_NUMERADOR row; Number is the last number used, and LastDocumentId and LastHash
    /// hold the previous document of the series for the hash chain.
    /// </summary>
    private sealed record NumeratorRow(
        int Id,
        int TypeId,
        int WarehouseId,
        int Year,
        string Prefix,
        string Suffix,
        int Number,
        DateTime InitialDate,
        DateTime FinalDate,
        DateTime LastDate,
        int LastDocumentId,
        string LastHash,
        bool PerWarehouse);

    /// <summary>
    /// What Reserve hands Write: the number just taken and the previous hash to chain from.
    /// </summary>
    private sealed record ReservedNumerator(int Id, int NewNumber, string Prefix, string Suffix, bool PerWarehouse, int PreviousDocumentId, string PreviousHash);
    /// <summary>
    /// Quantity is in the unit stock moves in (quantity × unit factor); Net, Vat and Gross are the
    /// line's amounts as stored.
    /// </summary>
    private sealed record LineCalculation(decimal Quantity, decimal Net, decimal Vat, decimal Gross, decimal Discount, bool MovesStock);

    /// <summary>
    /// Column values for FACTURAS_LINHAS, without FACTURA_ID, which is only known after the header
    /// insert, plus the amounts that feed the totals.
    /// </summary>
    private sealed record PreparedLine(
        IReadOnlyDictionary<string, object?> Values,
        LineCalculation Calculation);

    /// <summary>
    /// Sums the inserted lines into the header totals; removed lines are counted apart and add
    /// nothing to any amount.
    /// </summary>
    private sealed class InsertedLines
    {
        public int ActiveCount { get; private set; }
        public int RemovedCount { get; private set; }
        public decimal NetTotal { get; private set; }
        public decimal VatTotal { get; private set; }
        public decimal GrossTotal { get; private set; }
        public decimal DiscountTotal { get; private set; }

        /// <summary>
        /// Called once per inserted line, in insert order; for example lines of gross 114 and 50
        /// plus one removed line give ActiveCount 2, RemovedCount 1, GrossTotal 164.
        /// </summary>
        public void Add(LineCalculation line, bool removed)
        {
            if (removed) { RemovedCount++; return; }
            ActiveCount++;
            NetTotal += line.Net;
            VatTotal += line.Vat;
            GrossTotal += line.Gross;
            DiscountTotal += line.Discount;
        }
    }

    /// <summary>
    /// SAF-T invoice type that marks a credit note type in FACTURAS_TIPO.
    /// </summary>
    private const string CreditNoteType = "NC";

    /// <summary>
    /// Ends in WHERE so ReadTypes can append its filter right after it.
    /// </summary>
    private const string TypeQuery = """
        SELECT T.ID,T.TIPO,T.DESCRICAO,T.TIPO_SAFT,T.DOCUMENTO_SAFT,T.MOVIMENTO_FINANCEIRO,T.MOVIMENTO_STOCK,T.FINANCEIRO,
         T.LIQUIDACAO,T.PROCESSA_IVA,T.ACTUALIZA_CUSTO_MEDIO,T.ACTUALIZA_ULTIMO_CUSTO,T.STOCK,T.CONTA_CORRENTE,
         T.PERMITE_QTD_NEGATIVA,T.PERMITE_TOTAL_NEGATIVO,T.NIVEL_AUTORIZACAO,T.DOCUMENTO_LIQUIDACAO FROM FACTURAS_TIPO AS T WHERE
        """;

    /// <summary>Refuses unless a licence of the company's NIF is in force and allows closing documents.</summary>
    public void ValidateLicenseForDocumentClosing()
    {
        using OdbcConnection connection = AccessOdbcConnectionFactory.Open(configuration, true);
        using OdbcCommand command = ErpSql.Command(connection, null, """
            SELECT L.VALIDADE FROM LICENCA AS L INNER JOIN EMPRESA AS E ON L.NIF=E.NIF
             WHERE L.FECHO_DOCUMENTOS<>0 AND Len(Trim(L.CHAVE & ''))>0
            """);
        using OdbcDataReader reader = command.ExecuteReader();
        // Any one matching licence dated today or later is enough; with no row at all the loop
        // ends and the refusal below is thrown.
        while (reader.Read())
            if (reader.Date("VALIDADE") >= DateTime.Today) return;
        // Reached when no licence row exists or every one has expired.
        throw new InvalidOperationException("A licença do Zenvitor ERP não permite fechar documentos neste posto. Contacte o suporte Zenvitor.");
    }

    /// <summary>Checks that the ERP holds what issuing needs: company data, sale and credit-note types and their numerators for this year.</summary>
    public void ValidateReadiness()
    {
        using OdbcConnection connection = AccessOdbcConnectionFactory.Open(configuration, true);
        // Gathers every gap so one message lists all of them instead of stopping at the first.
        List<string> missing = [];
        // Only the first company row by ID counts; a missing row or a blank name or NIF both count
        // as missing company data.
        using (OdbcCommand company = ErpSql.Command(connection, null, "SELECT TOP 1 NOME,NIF FROM EMPRESA ORDER BY ID"))
        using (OdbcDataReader reader = company.ExecuteReader())
            if (!reader.Read() || reader.Text("NOME").Length == 0 || reader.Text("NIF").Length == 0)
                missing.Add("os dados da empresa (nome e NIF)");
        // Sale types and the credit-note type are read together; each list entry is then checked
        // for its numerator below.
        List<DocumentTypeInfo> types = ReadTypes(connection, "T.VENDA<>0 OR T.TIPO_SAFT=?", CreditNoteType);
        // Any type whose SAF-T type isn't NC counts as a sale type here.
        if (!types.Any(type => type.SaftInvoiceType != CreditNoteType)) missing.Add("os tipos de documento de venda");
        if (!types.Any(type => type.SaftInvoiceType == CreditNoteType)) missing.Add("o tipo de documento nota de crédito");
        // The year is today's, so a numerator set up only for another year leaves its type listed
        // as missing.
        int year = DateTime.Today.Year;
        // FindNumerator runs outside any transaction and the sub-unit's own series wins over a
        // company-wide one, as in Reserve.
        missing.AddRange(types.Where(type => FindNumerator(connection, null, type.Id, year) is null)
            .Select(type => $"o numerador de {year} de {type.Code} ({type.Description})"));
        // Nothing is written by this method; it only throws with the joined list.
        if (missing.Count > 0)
            throw new InvalidOperationException("O Zenvitor ERP não está pronto para emitir documentos. Falta: " + string.Join("; ", missing) + ".");
    }

    /// <summary>
    /// Issues the sale under the request's customer and payments. A sale already issued (a close
    /// repeated after a later step failed) gives back its document instead of a second one.
    /// </summary>
    public ErpFiscalIssueResult Issue(Account account, CloseAccountRequest closeRequest, SalesDocumentType documentType,
        DiningTable table, ErpUserSession user)
    {
        using OdbcConnection connection = AccessOdbcConnectionFactory.Open(configuration, false);
        // Types are ordered by ID, so FirstOrDefault takes the single row of that ID or none.
        DocumentTypeInfo type = ReadTypes(connection, "T.ID=?", documentType.Id).FirstOrDefault()
            ?? throw new InvalidOperationException($"O documento {documentType.DisplayName} não existe no Zenvitor ERP.");
        // Credit notes and receipts start from an issued document, never from a sale.
        if (type.FinancialMovement < 0 || type.IsSettlementDocument)
            throw new InvalidOperationException($"O documento {type.Description} não é emitido a partir de uma venda.");
        // Settlement is checked before any write, so a missing payment stops the sale before a
        // number is taken.
        closeRequest.Settlement.Validate(type.PaymentRequired);
        // The key also demands DOCUMENTO_ORIGEM_ID=0, so a participation credit note written with
        // the same account ID is never taken for the sale itself.
        return Write(connection, type, account, closeRequest, account.Lines, null, table, user,
            "POS_CONTA_ID=? AND DOCUMENTO_ORIGEM_ID=0", account.Id.ToString());
    }

    /// <summary>
    /// Issues to the sale document's customer the credit note of the entity's part: one line of the
    /// allocated amount under the ledger code ("SCX" when blank), settling what was left owing on it.
    /// </summary>
    public ErpFiscalIssueResult IssueParticipationCreditNote(int documentId, Account account, ParticipationAllocation allocation,
        string ledgerCode, DiningTable table, ErpUserSession user)
    {
        using OdbcConnection connection = AccessOdbcConnectionFactory.Open(configuration, false);
        // ReadSource throws when the document doesn't exist, so source is never null past this
        // line.
        CreditNoteSource source = ReadSource(connection, documentId);
        // Only a live, unlocked document whose type moves money in (financial movement above zero)
        // and isn't a receipt can receive a credit note.
        if (source.Cancelled || source.Locked || source.IsSettlementDocument || source.FinancialType <= 0)
            throw new InvalidOperationException($"O documento {source.Number} não admite nota de crédito.");
        // The co-payment must be positive and no more than the document's total; for example 3000
        // on a 10000 document passes, 12000 fails.
        if (allocation.Amount <= 0m || allocation.Amount > source.Total)
            throw new InvalidOperationException($"A comparticipação de {allocation.Amount:N2} Kz não cabe no documento {source.Number}.");
        // With several NC types, the lowest ID is used.
        DocumentTypeInfo type = ReadTypes(connection, "T.TIPO_SAFT=?", CreditNoteType).FirstOrDefault()
            ?? throw new InvalidOperationException("O Zenvitor ERP não tem o tipo de documento nota de crédito.");
        // The note goes to the source's customer, not the till's current one; no payments are set
        // on this request.
        CloseAccountRequest request = new()
        {
            CustomerId = source.CustomerId, CustomerName = source.Customer, CustomerTaxId = source.CustomerTaxId,
            CustomerPhone = source.CustomerPhone, SalesDocumentTypeId = type.Id
        };
        // A single line of quantity 1 at the allocated amount; SuppressStockMovement keeps it out
        // of stock even if the code matches a product, and ProductId is left unset.
        OrderLine line = new()
        {
            Code = string.IsNullOrWhiteSpace(ledgerCode) ? "SCX" : ledgerCode.Trim(), Quantity = 1m, UnitGrossPrice = allocation.Amount,
            Description = $"Comparticipação {allocation.EntityName} - {source.Number}", SuppressStockMovement = true
        };
        // Keyed by source and note type, so a repeated call with the same amount returns the note
        // already written and a different amount is refused.
        return Write(connection, type, account, request, [line], source, table, user,
            "DOCUMENTO_ORIGEM_ID=? AND FACTURA_TIPO_ID=?", source.Id, type.Id);
    }

    /// <summary>
    /// Issues to the document's customer, on the shift, the credit note returning the lines
    /// (AccessErpCreditNoteManager.ReadCreditableLines gives what is left to return); it first
    /// settles what the document had pending.
    /// </summary>
    public ErpFiscalIssueResult IssueCreditNote(int documentId, IReadOnlyList<OrderLine> lines, ErpShiftSummary? shift, ErpUserSession user)
    {
        using OdbcConnection connection = AccessOdbcConnectionFactory.Open(configuration, false);
        // Same checks as the participation note, and an empty line list is refused as well.
        CreditNoteSource source = ReadSource(connection, documentId);
        if (source.Cancelled || source.Locked || source.IsSettlementDocument || source.FinancialType <= 0 || lines.Count == 0)
            throw new InvalidOperationException($"O documento {source.Number} não admite nota de crédito.");
        DocumentTypeInfo type = ReadTypes(connection, "T.TIPO_SAFT=?", CreditNoteType).FirstOrDefault()
            ?? throw new InvalidOperationException("O Zenvitor ERP não tem o tipo de documento nota de crédito.");
        // A new account with a fresh Guid is made per call; since that Guid is the issue key, a
        // repeated call is not taken for an earlier note. Without a shift the shift and register
        // type are 0.
        Account account = new() { Id = Guid.NewGuid(), ShiftId = shift?.Id ?? 0, CashRegisterTypeId = shift?.RegisterTypeId ?? 0 };
        // Customer copied from the source document so the note matches it.
        CloseAccountRequest request = new()
        {
            CustomerId = source.CustomerId, CustomerName = source.Customer, CustomerTaxId = source.CustomerTaxId,
            CustomerPhone = source.CustomerPhone, SalesDocumentTypeId = type.Id
        };
        // A blank DiningTable is passed, since a credit note belongs to no table.
        return Write(connection, type, account, request, lines, source, new DiningTable(),
            user, "POS_CONTA_ID=?", account.Id.ToString());
    }

    /// <summary>Records the credit note and the entity's document of a sale's co-payment; a repeated link is kept once.</summary>
    public void LinkParticipation(int mainId, int creditId, int companionId, ParticipationAllocation allocation)
    {
        using OdbcConnection connection = AccessOdbcConnectionFactory.Open(configuration, false);
        using OdbcCommand linked = ErpSql.Command(connection, null, "SELECT TOP 1 ID FROM FACTURAS_COMPARTICIPACAO WHERE FACTURA_ID=?", mainId);
        // Only the main document ID is checked, so a second call for the same sale is dropped even
        // with other IDs; this runs outside any transaction.
        if (linked.ExecuteScalar() is not (null or DBNull)) return;
        // No transaction is passed, so the row is written on its own.
        Insert(connection, null, "FACTURAS_COMPARTICIPACAO", new Dictionary<string, object?>
        {
            ["FACTURA_ID"] = mainId, ["NOTA_CREDITO_ID"] = creditId, ["DOCUMENTO_ENTIDADE_ID"] = companionId,
            ["ENTIDADE_ID"] = allocation.EntityId, ["VALOR"] = allocation.Amount, ["PERCENTAGEM"] = allocation.Percentage,
            ["CODIGO_AUTORIZACAO"] = allocation.AuthorizationCode, ["REFERENCIA_BENEFICIARIO"] = allocation.BeneficiaryReference
        });
    }

    /// <summary>
    /// Writes one document; issuedWhere finds it when already issued. What a financial document
    /// leaves unpaid stays pending; a credit note first settles what its source had pending.
    /// </summary>
    private ErpFiscalIssueResult Write(OdbcConnection connection, DocumentTypeInfo type, Account account, CloseAccountRequest request,
        IReadOnlyList<OrderLine> lines, CreditNoteSource? source, DiningTable table, ErpUserSession user, string issuedWhere, params object[] issuedKey)
    {
        // Checked first so an unauthorised user causes no reads of products or numerators.
        if (user.Level < type.AuthorizationLevel)
            throw new UnauthorizedAccessException($"O utilizador {user.DisplayName} não tem nível para emitir {type.Description}.");
        // Cache shared by every line of this call, so a product repeated over lines is read once;
        // Prepare fills it and the stock loop reads it back.
        Dictionary<int, ProductInfo> products = [];
        // Line numbers start at 1 in the order given; a bad line throws here, before anything is
        // written.
        List<PreparedLine> prepared = lines.Select((line, index) => Prepare(connection, type, line, index + 1, products)).ToList();
        // Total of the lines that will count, removed ones left out, to match against an issued
        // document's stored total.
        decimal total = prepared.Where(line => !Removed(line)).Sum(line => line.Calculation.Gross);
        // An issued document of the same type and total is returned untouched, with no new number;
        // any difference is refused rather than issuing a second one.
        if (FindIssued(connection, issuedWhere, issuedKey) is { } issued)
            return issued.DocumentTypeId == type.Id && issued.Total == total ? issued.Result
                : throw new InvalidOperationException($"Esta venda já foi emitida no documento {issued.Result.DocumentNumber}, com outro tipo ou total.");
        // Truncates to whole seconds, for example 10:15:30.742 becomes 10:15:30.000, so the hash
        // made now matches the stored DATA_SISTEMA.
        DateTime now = DateTime.Now;
        now = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond)); // hashed as stored, to the second
        using OdbcTransaction transaction = connection.BeginTransaction();
        // Takes the next number; Reserve can throw on dates or on a till that took the number
        // first.
        ReservedNumerator numerator = Reserve(connection, transaction, type, now);
        // For example type code FT, prefix A, number 42 and empty suffix give "FT A42".
        string number = $"{type.Code} {numerator.Prefix}{numerator.NewNumber}{numerator.Suffix}";
        // The header goes in with an empty hash and no totals, since both depend on the lines
        // inserted next; the returned ID links the lines, payments and stock moves.
        int id = Insert(connection, transaction, "FACTURAS", new Dictionary<string, object?>
        {
            ["FACTURA_TIPO_ID"] = type.Id, ["NUMERADOR_ID"] = numerator.Id, ["NUMERO"] = numerator.NewNumber, ["DOCUMENTO"] = number,
            ["DATA"] = now.Date, ["DATA_SISTEMA"] = now, ["SUB_UNIDADE_ID"] = configuration.WarehouseId,
            ["CLIENTE_ID"] = request.CustomerId, ["CLIENTE_NOME"] = request.CustomerName, ["CLIENTE_NIF"] = request.CustomerTaxId,
            ["CLIENTE_PAIS"] = request.CustomerTaxCountryCode, ["CLIENTE_TELEFONE"] = request.CustomerPhone, ["UTILIZADOR_ID"] = user.Id,
            ["TURNO_ID"] = account.ShiftId, ["CAIXA_TIPO_ID"] = account.CashRegisterTypeId, ["MESA_ID"] = table.Id,
            ["MESA"] = $"{table.RoomName} / {table.Name}", ["DOCUMENTO_ORIGEM_ID"] = source?.Id ?? 0,
            ["POS_CONTA_ID"] = account.Id.ToString(), ["HASH"] = ""
        });
        // Totals are summed from what is actually inserted, and the header update below writes
        // them.
        InsertedLines inserted = new();
        foreach (PreparedLine line in prepared)
        {
            // FACTURA_ID is put first and the prepared values follow in their dictionary order.
            Insert(connection, transaction, "FACTURAS_LINHAS", line.Values.Prepend(new("FACTURA_ID", id)));
            // Removed lines are still stored, flagged in REMOVIDA, and counted in
            // LINHAS_REMOVIDAS.
            inserted.Add(line.Calculation, Removed(line));
            // MovesStock is already false for removed, suppressed, stockless-type and non-stock
            // product lines.
            if (!line.Calculation.MovesStock) continue;
            // A moving line always has a product, so it is in the cache.
            ProductInfo product = products[(int)line.Values["PRODUTO_ID"]!];
            // The type's stock movement sets the sign; for example movement -1 on 3 boxes of
            // factor 6 gives -18, taken off the stock.
            decimal quantity = type.StockMovement * line.Calculation.Quantity;
            // A product with no stock record in the sub-unit can't move there, and the document stops.
            if (connection.Execute(transaction, "UPDATE PRODUTOS_SUBUNIDADE SET STOCK=STOCK+? WHERE PRODUTO_ID=? AND SUB_UNIDADE_ID=?",
                    quantity, product.Id, configuration.WarehouseId) != 1)
                throw new InvalidOperationException($"O artigo {product.Name} não tem stock registado na subunidade {configuration.WarehouseId}.");
            // One stock movement per moving line, in the product's base unit, stamped with the
            // document time.
            Insert(connection, transaction, "STOCK_MOVIMENTOS", new Dictionary<string, object?>
            {
                ["FACTURA_ID"] = id, ["PRODUTO_ID"] = product.Id, ["SUB_UNIDADE_ID"] = configuration.WarehouseId,
                ["UNIDADE_ID"] = product.BaseUnitId, ["DATA"] = now, ["QUANTIDADE"] = quantity
            });
        }
        // Checked on the inserted totals, inside the transaction, so a refused document leaves
        // nothing.
        if (inserted.GrossTotal < 0m && !type.AllowsNegativeTotal)
            throw new InvalidOperationException($"O documento {type.Description} não admite total negativo.");
        // For credit notes the request carries its default settlement, since the issuing methods
        // set none.
        PaymentSettlement settlement = request.Settlement;
        decimal paid = 0m, change = 0m, outstanding = 0m;
        // Only financial types record payments; otherwise paid, change and outstanding stay 0.
        if (type.Financial)
        {
            // Each payment is stored as given, even those covering the change.
            foreach (SettlementPayment payment in settlement.Payments)
                Insert(connection, transaction, "FACTURAS_PAGAMENTOS", new Dictionary<string, object?>
                    { ["FACTURA_ID"] = id, ["FORMA_PAGAMENTO_ID"] = payment.Method.Id, ["VALOR"] = payment.Amount });
            change = settlement.Change;
            // Paid is capped at the total; for example total 4000, received 5000, change 500 give
            // paid 4000 and nothing outstanding, while received 3000 and no change give paid 3000
            // and 1000 outstanding.
            paid = Math.Min(settlement.Received - change, inserted.GrossTotal);
            // What isn't paid stays pending on this document.
            outstanding = inserted.GrossTotal - paid;
        }
        // A credit note applies what it leaves outstanding to what its source still owes, up to
        // the smaller of the two; for example 1500 on the note against 1000 owing applies 1000.
        // Zero or less on either side applies nothing.
        if (source is not null && Math.Min(outstanding, source.Outstanding) is > 0m and var applied)
        {
            // The source's pending amount falls by the applied amount within the same transaction.
            connection.Execute(transaction, "UPDATE FACTURAS SET VALOR_PENDENTE=VALOR_PENDENTE-? WHERE ID=?", applied, source.Id);
            // What was applied to the source no longer stays pending on the note; in the example
            // 500 remains.
            outstanding -= applied;
        }
        // Chained to the numerator's previous hash as read by Reserve.
        string hash = Hash(now, number, inserted.GrossTotal, numerator.PreviousHash);
        // Totals, counts and hash are written in one update once every line and payment is in.
        connection.Execute(transaction, """
            UPDATE FACTURAS SET TOTAL_ILIQUIDO=?,TOTAL_IVA=?,TOTAL_DESCONTO=?,TOTAL=?,TOTAL_PAGO=?,TROCO=?,VALOR_PENDENTE=?,
             LINHAS=?,LINHAS_REMOVIDAS=?,HASH=? WHERE ID=?
            """, inserted.NetTotal, inserted.VatTotal, inserted.DiscountTotal, inserted.GrossTotal, paid, change, outstanding,
            inserted.ActiveCount, inserted.RemovedCount, hash, id);
        // The numerator now points at this document and hash, which the next Reserve reads as the
        // previous one in the chain.
        connection.Execute(transaction, "UPDATE FACTURAS_NUMERADOR SET ULTIMO_DOCUMENTO_ID=?,ULTIMO_HASH=? WHERE ID=?", id, hash, numerator.Id);
        // Only after Commit are the number, document and stock changes kept.
        transaction.Commit();
        // A fresh issue returns the same fields as FindIssued, so callers treat both the same way.
        return new(id, number, hash);
    }

    /// <summary>
    /// Reads the flag Prepare stored from the order line's IsRemoved.
    /// </summary>
    private static bool Removed(PreparedLine line) => (bool)line.Values["REMOVIDA"]!;

    /// <summary>Amounts of one line; VAT is taken out of the gross total unless the type does not process VAT.</summary>
    private static PreparedLine Prepare(OdbcConnection connection, DocumentTypeInfo type, OrderLine line, int index, Dictionary<int, ProductInfo> products)
    {
        // Negative quantities are refused before any product is read unless the type allows them.
        if (line.Quantity < 0m && !type.AllowsNegativeQuantity)
            throw new InvalidOperationException($"O documento {type.Description} não admite quantidades negativas ({line.Description}).");
        // Lines with no product ID (0 or less) keep a null product and never move stock.
        ProductInfo? product = null;
        // Reads each product once per Write call; an ID missing from the ERP stops the whole
        // document before it is written.
        if (line.ProductId > 0 && !products.TryGetValue(line.ProductId, out product))
            products[line.ProductId] = product = ReadProduct(connection, line.ProductId)
                ?? throw new InvalidOperationException($"O artigo {line.Code} ({line.Description}) não existe no Zenvitor ERP.");
        // The line total is taken as gross with VAT inside; at rate 14 a gross of 114 gives net
        // 100 and VAT 14, and a type that doesn't process VAT keeps net equal to gross.
        decimal rate = type.ProcessesVat ? line.VatRate : 0m, gross = line.Total, net = Money.Round(gross / (1m + rate / 100m));
        // Stock moves only when the line is kept, not suppressed, the type handles stock with a
        // non-zero movement and the product moves stock.
        bool movesStock = !line.IsRemoved && !line.SuppressStockMovement && type.Stock && type.StockMovement != 0 && product?.MovesStock == true;
        // The discount is a percentage of quantity × unit price; for example 2 × 50 at 10% gives
        // 10, and it is stored apart, not taken from the total.
        LineCalculation calculation = new(line.Quantity * line.UnitFactor, net, gross - net, gross,
            Money.Round(line.Quantity * line.UnitGrossPrice * line.DiscountPercent / 100m), movesStock);
        // Column names match FACTURAS_LINHAS; FACTURA_ID is added at insert time by Write.
        return new(new Dictionary<string, object?>
        {
            ["LINHA"] = index, ["PRODUTO_ID"] = line.ProductId, ["ARTIGO"] = product is { LegacyCode.Length: > 0 } ? product.LegacyCode : line.Code,
            ["DESIGNACAO"] = line.Description.Length > 0 ? line.Description : product?.Name, ["UNIDADE"] = line.Unit.Length > 0 ? line.Unit : product?.Unit,
            ["QUANTIDADE"] = line.Quantity, ["PRECO_UNITARIO"] = line.UnitGrossPrice, ["DESCONTO_PERCENTAGEM"] = line.DiscountPercent,
            ["IVA_ID"] = product is not null && product.VatRate == rate ? product.VatId : null, ["TAXA_IVA"] = rate,
            ["ILIQUIDO"] = net, ["VALOR_IVA"] = gross - net, ["DESCONTO"] = calculation.Discount, ["TOTAL"] = gross,
            ["MOVIMENTA_STOCK"] = movesStock, ["REMOVIDA"] = line.IsRemoved
        }, calculation);
    }

    /// <summary>
    /// Checks the series is usable now and takes its next number inside the caller's transaction.
    /// </summary>
    private ReservedNumerator Reserve(OdbcConnection connection, OdbcTransaction transaction, DocumentTypeInfo type, DateTime now)
    {
        // The numerator is looked up by the document year, so the series in use follows the clock.
        NumeratorRow row = FindNumerator(connection, transaction, type.Id, now.Year)
            ?? throw new InvalidOperationException($"Não existe numerador de {now.Year} para {type.Code} ({type.Description}) no Zenvitor ERP.");
        // Only dates are compared here, so the whole first and last days count as valid.
        if (now.Date < row.InitialDate.Date || now.Date > row.FinalDate.Date)
            throw new InvalidOperationException($"O numerador {row.Prefix} de {type.Code} só vale de {row.InitialDate:dd/MM/yyyy} a {row.FinalDate:dd/MM/yyyy}.");
        // A series never goes back in time, or its documents would leave their order.
        if (now < row.LastDate)
            throw new InvalidOperationException($"A data do computador é anterior à do último documento {type.Code} ({row.LastDate:dd/MM/yyyy HH:mm}). Corrija a data e hora.");
        // The number must still be the last one read: a till that took it first makes this fail.
        if (connection.Execute(transaction, "UPDATE FACTURAS_NUMERADOR SET NUMERO=?,DATA_ULTIMO=? WHERE ID=? AND NUMERO=?",
                row.Number + 1, now, row.Id, row.Number) != 1)
            throw new InvalidOperationException("O numerador foi usado por outro posto ao mesmo tempo; volte a emitir.");
        // NewNumber is the value just written, and the previous document and hash are the ones
        // read before this update.
        return new(row.Id, row.Number + 1, row.Prefix, row.Suffix, row.PerWarehouse, row.LastDocumentId, row.LastHash);
    }

    /// <summary>The type's series for the year: the sub-unit's own before a company-wide one.</summary>
    private NumeratorRow? FindNumerator(OdbcConnection connection, OdbcTransaction? transaction, int typeId, int year)
    {
        using OdbcCommand command = ErpSql.Command(connection, transaction, """
            SELECT TOP 1 ID,FACTURA_TIPO_ID,SUB_UNIDADE_ID,ANO,PREFIXO,SUFIXO,NUMERO,DATA_INICIAL,DATA_FINAL,DATA_ULTIMO,
             ULTIMO_DOCUMENTO_ID,ULTIMO_HASH,POR_SUBUNIDADE FROM FACTURAS_NUMERADOR
             WHERE FACTURA_TIPO_ID=? AND ANO=? AND (POR_SUBUNIDADE=0 OR SUB_UNIDADE_ID=?) ORDER BY Abs(POR_SUBUNIDADE) DESC
            """, typeId, year, configuration.WarehouseId);
        using OdbcDataReader reader = command.ExecuteReader();
        // Under ORDER BY Abs(POR_SUBUNIDADE) DESC, Access's -1 for a set flag becomes 1, so a
        // series for this sub-unit is read before a company-wide one.
        return reader.Read()
            ? new(reader.Integer("ID"), reader.Integer("FACTURA_TIPO_ID"), reader.Integer("SUB_UNIDADE_ID"), reader.Integer("ANO"),
                reader.Text("PREFIXO"), reader.Text("SUFIXO"), reader.Integer("NUMERO"), reader.Date("DATA_INICIAL"),
                reader.Date("DATA_FINAL"), reader.Date("DATA_ULTIMO"), reader.Integer("ULTIMO_DOCUMENTO_ID"),
                reader.Text("ULTIMO_HASH"), reader.Flag("POR_SUBUNIDADE"))
            : null;
    }

    /// <summary>
    /// The filter is appended as SQL after the WHERE with its values as positional parameters; rows
    /// come ordered by ID.
    /// </summary>
    private static List<DocumentTypeInfo> ReadTypes(OdbcConnection connection, string filter, params object[] values)
    {
        using OdbcCommand command = ErpSql.Command(connection, null, TypeQuery + " " + filter + " ORDER BY T.ID", values);
        using OdbcDataReader reader = command.ExecuteReader();
        // Empty when no type matches; callers decide whether that is an error.
        List<DocumentTypeInfo> types = [];
        while (reader.Read())
            types.Add(new(reader.Integer("ID"), reader.Text("TIPO"), reader.Text("DESCRICAO"), reader.Text("TIPO_SAFT"),
                reader.Text("DOCUMENTO_SAFT"), reader.Integer("MOVIMENTO_FINANCEIRO"), reader.Integer("MOVIMENTO_STOCK"),
                reader.Flag("FINANCEIRO"), reader.Flag("LIQUIDACAO"), reader.Flag("PROCESSA_IVA"), reader.Flag("ACTUALIZA_CUSTO_MEDIO"),
                reader.Flag("ACTUALIZA_ULTIMO_CUSTO"), reader.Flag("STOCK"), reader.Flag("CONTA_CORRENTE"),
                reader.Flag("PERMITE_QTD_NEGATIVA"), reader.Flag("PERMITE_TOTAL_NEGATIVO"), reader.Integer("NIVEL_AUTORIZACAO"),
                reader.Flag("DOCUMENTO_LIQUIDACAO")));
        return types;
    }

    /// <summary>
    /// Null when no product has the ID; Prepare turns that into an error naming the line.
    /// </summary>
    private static ProductInfo? ReadProduct(OdbcConnection connection, int productId)
    {
        using OdbcCommand command = ErpSql.Command(connection, null, """
            SELECT P.ID,P.Artigo,P.NOME,P.IVA_ID,I.TAXA,P.MOVIMENTA_STOCK,P.UNIDADE_BASE_ID,P.UNIDADE_VENDA_ID,P.FACTOR_VENDA,P.UNIDADE
             FROM PRODUTOS AS P LEFT JOIN IVA AS I ON I.ID=P.IVA_ID WHERE P.ID=?
            """, productId);
        using OdbcDataReader reader = command.ExecuteReader();
        // Fields map onto ProductInfo in constructor order; TAXA comes from the joined VAT row.
        return reader.Read()
            ? new(reader.Integer("ID"), reader.Text("Artigo"), reader.Text("NOME"), reader.Integer("IVA_ID"), reader.Amount("TAXA"),
                reader.Flag("MOVIMENTA_STOCK"), reader.Integer("UNIDADE_BASE_ID"), reader.Integer("UNIDADE_VENDA_ID"),
                reader.Amount("FACTOR_VENDA"), reader.Text("UNIDADE"))
            : null;
    }

    /// <summary>
    /// Reads the document with its type's financial movement, receipt flag and current-account
    /// flag, and throws when the ID doesn't exist.
    /// </summary>
    private static CreditNoteSource ReadSource(OdbcConnection connection, int documentId)
    {
        using OdbcCommand command = ErpSql.Command(connection, null, """
            SELECT F.ID,F.DOCUMENTO,F.FACTURA_TIPO_ID,F.CLIENTE_ID,F.CLIENTE_NOME,F.CLIENTE_NIF,F.CLIENTE_TELEFONE,F.TOTAL,
             F.TOTAL_PAGO,F.VALOR_PENDENTE,F.ANULADO,F.BLOQUEADO,T.MOVIMENTO_FINANCEIRO,T.DOCUMENTO_LIQUIDACAO,T.CONTA_CORRENTE
             FROM FACTURAS AS F INNER JOIN FACTURAS_TIPO AS T ON T.ID=F.FACTURA_TIPO_ID WHERE F.ID=?
            """, documentId);
        using OdbcDataReader reader = command.ExecuteReader();
        // MOVIMENTO_FINANCEIRO fills FinancialType, which the issuing methods check for a value
        // above zero.
        return reader.Read()
            ? new(reader.Integer("ID"), reader.Text("DOCUMENTO"), reader.Integer("FACTURA_TIPO_ID"), reader.Integer("CLIENTE_ID"),
                reader.Text("CLIENTE_NOME"), reader.Text("CLIENTE_NIF"), reader.Text("CLIENTE_TELEFONE"), reader.Amount("TOTAL"),
                reader.Amount("TOTAL_PAGO"), reader.Amount("VALOR_PENDENTE"), reader.Flag("ANULADO"), reader.Flag("BLOQUEADO"),
                reader.Integer("MOVIMENTO_FINANCEIRO"), reader.Flag("DOCUMENTO_LIQUIDACAO"), reader.Flag("CONTA_CORRENTE"))
            : throw new InvalidOperationException($"O documento {documentId} não existe no Zenvitor ERP.");
    }

    /// <summary>
    /// Cancelled documents are skipped, so after cancelling, the same key issues a new document.
    /// </summary>
    private static ExistingFiscalIssue? FindIssued(OdbcConnection connection, string where, object[] key)
    {
        using OdbcCommand command = ErpSql.Command(connection, null, "SELECT TOP 1 ID,DOCUMENTO,HASH,FACTURA_TIPO_ID,TOTAL FROM FACTURAS WHERE ANULADO=0 AND " + where, key);
        using OdbcDataReader reader = command.ExecuteReader();
        // The stored total is rounded so Write compares it against the lines' total at money
        // precision.
        return reader.Read()
            ? new(new(reader.Integer("ID"), reader.Text("DOCUMENTO"), reader.Text("HASH")), reader.Integer("FACTURA_TIPO_ID"), Money.Round(reader.Amount("TOTAL")))
            : null;
    }

    /// <summary>
    /// SHA-256 (Base64) of the document's date, entry time, number and total, joined by ";" with the
    /// previous hash of its numerator, so each document seals the series before it.
    /// </summary>
    private static string Hash(DateTime entry, string number, decimal total, string previousHash) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join(";",
            entry.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), entry.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
            number, total.ToString("0.00", CultureInfo.InvariantCulture), previousHash))));

    /// <summary>
    /// Builds the column list and one "?" per column in the same order, so each value lands on its
    /// column; the table and column names always come from this class. The returned value is used
    /// as the new row's ID.
    /// </summary>
    private static int Insert(OdbcConnection connection, OdbcTransaction? transaction, string table, IEnumerable<KeyValuePair<string, object?>> values)
    {
        // Copied to a list once so the names and values are read in the same order.
        List<KeyValuePair<string, object?>> columns = [.. values];
        return connection.Insert(transaction, $"INSERT INTO {table} ({string.Join(",", columns.Select(pair => pair.Key))}) VALUES ({string.Join(",", columns.Select(_ => "?"))})",
            [.. columns.Select(pair => pair.Value)]);
    }
}
