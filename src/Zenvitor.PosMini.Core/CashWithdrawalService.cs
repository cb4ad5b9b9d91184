/*
 * Validates a cash withdrawal request and passes it to an injected store, which returns the
 * receipt; reading goes straight to the store. The receipt carries the request's fields plus an id
 * and a timestamp.
 */
using Zenvitor.PosMini.Core;

namespace Zenvitor.PosMini.Core;

public sealed record CashWithdrawalRequest(
    decimal Amount,
    string Reason,
    int ShiftId,
    MiniOperator Requester,
    MiniOperator Supervisor,
    int DocumentTypeId = -100);

public sealed record CashWithdrawalReceipt(
    Guid Id,
    DateTime OccurredAt,
    decimal Amount,
    string Reason,
    int ShiftId,
    MiniOperator Requester,
    MiniOperator Supervisor,
    int DocumentTypeId = -100);

public sealed class CashWithdrawalService
{
    private readonly ICashWithdrawalStore _store;

    public CashWithdrawalService(ICashWithdrawalStore store)
    {
        _store = store;
    }

    /// <summary>
    /// Checks run in order and the first one that fails throws, so a request with amount 0 and
    /// ShiftId 0 reports only the amount error.
    /// </summary>
    public CashWithdrawalReceipt Record(CashWithdrawalRequest request)
    {
        if (request.Amount <= 0) throw new InvalidOperationException("O valor da sangria deve ser superior a zero.");
        if (request.ShiftId <= 0) throw new InvalidOperationException("A sangria exige um turno aberto.");
        // Only zero is rejected, so the default of -100 and other negative ids pass.
        if (request.DocumentTypeId == 0) throw new InvalidOperationException("Seleccione o documento configurado para a sangria.");
        if (string.IsNullOrWhiteSpace(request.Reason)) throw new InvalidOperationException("Indique o motivo da sangria.");
        // The with expression copies the request with a trimmed reason, so "  Till full " reaches
        // the store as "Till full".
        return _store.Record(request with { Reason = request.Reason.Trim() });
    }

    public IReadOnlyList<CashWithdrawalReceipt> ReadAll()
    {
        return _store.ReadAll();
    }
}
