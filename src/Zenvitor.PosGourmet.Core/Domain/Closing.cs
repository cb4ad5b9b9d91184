/*
 * Carries what closing a sale needs. CloseAccountRequest holds the customer, the sales document
 * type and a PaymentSettlement, which collects till payments and checks them against the document
 * total. ParticipationAllocation describes the share of a sale a co-paying entity covers;
 * PosService.SetParticipation attaches it to an account, and the close re-checks it.
 */
namespace Zenvitor.PosGourmet.Core.Domain;

public sealed class CloseAccountRequest
{
    public int CustomerId { get; set; }
    public string CustomerName { get; set; } = "";
    public string CustomerTaxId { get; set; } = "";
    public string CustomerTaxCountryCode { get; set; } = "AO";
    public string CustomerPhone { get; set; } = "";
    public int SalesDocumentTypeId { get; set; }
    public PaymentSettlement Settlement { get; set; } = new();
    public bool SendByWhatsApp { get; set; }
}

public sealed record SettlementPayment(PaymentMethod Method, decimal Amount);

public sealed class PaymentSettlement
{
    public decimal DocumentTotal { get; set; }
    public List<SettlementPayment> Payments { get; set; } = [];
    /// <summary>
    /// Received is recomputed from Payments on each read, and Change is only the excess, never
    /// negative. A total of 1,250.00 paid with 1,000.00 and 500.00 gives Received 1,500.00 and
    /// Change 250.00; paid with 1,000.00 alone, Change is 0.
    /// </summary>
    public decimal Received => Payments.Sum(payment => payment.Amount);
    public decimal Change => Math.Max(0m, Received - DocumentTotal);

    public void Add(PaymentMethod method, decimal amount)
    {
        // Rounding happens before the check, so an amount such as 0.004 becomes 0.00 and is
        // refused rather than stored.
        amount = Money.Round(amount);
        if (amount <= 0m) throw new InvalidOperationException("Indique um valor recebido superior a zero.");
        Payments.Add(new SettlementPayment(method, amount));
    }

    /// <summary>Only documents paid at the till need payments covering the total.</summary>
    public void Validate(bool paymentRequired)
    {
        // A negative total is refused even when the document needs no payment.
        if (DocumentTotal < 0m) throw new InvalidOperationException("O total do documento não pode ser negativo.");
        // Paying more than the total passes, and the excess shows as Change.
        if (paymentRequired && Received < DocumentTotal)
            throw new InvalidOperationException($"O valor recebido ({Received:N2} Kz) é inferior ao total ({DocumentTotal:N2} Kz).");
    }
}

/// <summary>The part of a sale an entity pays, issued to it on a companion current-account document.</summary>
public sealed class ParticipationAllocation
{
    public ParticipationAllocation() { }

    /// <summary>An allocation made at the till: usesApi and manual pick its provider type.</summary>
    public ParticipationAllocation(Guid companionAccountId, int entityId, string entityName, string beneficiaryReference,
        string authorizationCode, decimal amount, bool usesApi, bool manual)
    {
        CompanionAccountId = companionAccountId; EntityId = entityId; EntityName = entityName; BeneficiaryReference = beneficiaryReference;
        AuthorizationCode = authorizationCode; Amount = amount;
        // GenericRest is chosen only when usesApi is true and manual is false; every other
        // combination, including both true, gives Manual.
        ProviderType = usesApi && !manual ? ParticipationProviderType.GenericRest : ParticipationProviderType.Manual;
    }

    public int EntityId { get; set; }
    public string EntityName { get; set; } = "";
    public string EntityTaxId { get; set; } = "";
    public decimal Amount { get; set; }
    public decimal Percentage { get; set; }
    public ParticipationProviderType ProviderType { get; set; }
    public ParticipationType Type { get; set; }
    public string ExternalCode { get; set; } = "";
    public string BeneficiaryReference { get; set; } = "";
    public string AuthorizationCode { get; set; } = "";
    /// <summary>Document type of the entity's companion document.</summary>
    public int DocumentTypeId { get; set; }
    /// <summary>Id of the one-line account issued to the entity.</summary>
    public Guid CompanionAccountId { get; set; }
    public int ErpDocumentId { get; set; }
    public string ErpDocumentNumber { get; set; } = "";
    public int CreditNoteDocumentId { get; set; }
    public string CreditNoteDocumentNumber { get; set; } = "";
}
