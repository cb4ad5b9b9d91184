/*
 * Defines the request bodies AdvApiClient serializes with AdvJson for eligibility, invoices,
 * cancellations and notes, plus the diagnosis and line parts they share. Defaults give the values
 * sent when a field is not set. Each request has a Validate: reservations and invoices hand the
 * checks to AdvValidation, while cancellations and notes test their fields inline. An invoice can
 * carry note requests in CreditDebitNoteList.
 */
namespace Zenvitor.PosFarmacia.Adv;

/// <summary>An amount with its ISO currency, as the ADV API writes it: {"value", "currency"}.</summary>
public sealed record AdvAmount(decimal Value, string Currency);

/// <summary>One prescription diagnosis; the till sends a single principal ICD-10 diagnosis.</summary>
public sealed class AdvDiagnosis
{
    /// <summary>
    /// The defaults describe a single principal ICD-10 diagnosis; only DiagnosisCode has to be
    /// filled in.
    /// </summary>
    public int Sequence { get; set; } = 1;
    public string DiagnosisType { get; set; } = "P";
    public string DiagnosisCode { get; set; } = "";
    public string Classification { get; set; } = "ICD10";
    public string? DiagnosisDate { get; set; }
    public string? SymptomsDate { get; set; }
}

public sealed record AdvLineNote(string NoteText, string NoteDate, string NoteType);

/// <summary>One pharmacy act (service type 4); creation sends RequestedAmount, an update InvoiceAmount.</summary>
public sealed class AdvRequestLine
{
    /// <summary>
    /// A string, unlike AdvDiagnosis.Sequence, which is an int.
    /// </summary>
    public string Sequence { get; set; } = "";
    public string MedicalActCode { get; set; } = "";
    public int ServiceType { get; set; } = 4;
    public string StartDate { get; set; } = "";
    public string EndDate { get; set; } = "";
    public decimal RequestedUnits { get; set; }
    /// <summary>
    /// Creation fills RequestedAmount and an update fills InvoiceAmount, so one of the two stays
    /// null.
    /// </summary>
    public AdvAmount? RequestedAmount { get; set; }
    public AdvAmount? InvoiceAmount { get; set; }
    public decimal IvaPercentage { get; set; }
    public string? DoctorCode { get; set; }
    public List<AdvLineNote>? LineNotes { get; set; }
}

/// <summary>The eligibility (reservation) request for one open sale.</summary>
public sealed class AdvReservationRequest
{
    public string PayerCode { get; set; } = "";
    public string MemberCode { get; set; } = "";
    public string LocalCode { get; set; } = "";
    public string ProviderReference { get; set; } = "";
    public string? UserName { get; set; }
    /// <summary>
    /// These coded defaults are sent as they stand unless the till sets them.
    /// </summary>
    public string InsuranceType { get; set; } = "S";
    public string LocationType { get; set; } = "FARMA";
    public string ContinuousTreatment { get; set; } = "N";
    public int? TotalUnitsNo { get; set; }
    public string Accident { get; set; } = "N";
    public string? WorkRelatedAccident { get; set; }
    public string? MemberPhoneNo { get; set; }
    public string? MemberEmail { get; set; }
    public List<AdvDiagnosis> ClaimDiagnosisList { get; set; } = [];
    public List<AdvRequestLine> ClaimLineList { get; set; } = [];

    public void Validate() => AdvValidation.Reservation(this);
}

/// <summary>The invoice (claim) of an issued sale, created against an approved eligibility.</summary>
public sealed class AdvClaimRequest
{
    public string PayerCode { get; set; } = "";
    public string MemberCode { get; set; } = "";
    public string LocalCode { get; set; } = "";
    public string AuthorizationCode { get; set; } = "";
    public string ProviderReference { get; set; } = "";
    public string InvoiceDate { get; set; } = "";
    public string LineOfBusiness { get; set; } = "S";
    public string LocationType { get; set; } = "FARMA";
    public string ContinuousTreatment { get; set; } = "N";
    public string? LastContTreatmentInvoice { get; set; }
    public int? TotalUnitsNo { get; set; }
    /// <summary>
    /// Code is nullable because the request also serves creation; AdvApiClient sends the same type
    /// to both the create and update endpoints.
    /// </summary>
    public string? Code { get; set; }
    public string? UpdateReasonCode { get; set; }
    /// <summary>
    /// Starts at zero in AOA, so an invoice sent without setting it carries a zero total.
    /// </summary>
    public AdvAmount InvoiceAmount { get; set; } = new(0m, "AOA");
    public List<AdvDiagnosis> ClaimDiagnosisList { get; set; } = [];
    public List<AdvRequestLine> ClaimLineList { get; set; } = [];
    public List<AdvCreditDebitNoteRequest>? CreditDebitNoteList { get; set; }

    /// <summary>
    /// allowUpdate is passed through to AdvValidation.Claim, which holds the rules for both uses.
    /// </summary>
    public void Validate(bool allowUpdate) => AdvValidation.Claim(this, allowUpdate);
}

/// <summary>Cancels an eligibility or an invoice, named by its ADV code.</summary>
public sealed class AdvCancellationRequest
{
    public string PayerCode { get; set; } = "";
    public string MemberCode { get; set; } = "";
    public string LocalCode { get; set; } = "";
    /// <summary>
    /// AdvApiClient compares this with the Code in the reply, so it must be the code ADV returned
    /// for the eligibility or invoice.
    /// </summary>
    public string ClaimCode { get; set; } = "";
    public string ProviderReference { get; set; } = "";
    public string? UserName { get; set; }
    public string CancellationReasonCode { get; set; } = "";

    public void Validate()
    {
        AdvValidation.Identity(PayerCode, MemberCode, LocalCode);
        AdvValidation.Text(ClaimCode, "Código ADV", 30);
        AdvValidation.Text(ProviderReference, "Referência do atendimento", 250);
        AdvValidation.Optional(UserName, "Utilizador", 250);
        // Only keys of AdvReferenceValues.CancellationReasons pass, so a new reason code must be
        // added to that table first.
        AdvValidation.OneOf(CancellationReasonCode, "Motivo de cancelamento", AdvReferenceValues.CancellationReasons.Keys);
    }
}

/// <summary>A credit or debit note already issued in the ERP, reported against an ADV invoice.</summary>
public sealed class AdvCreditDebitNoteRequest
{
    public string PayerCode { get; set; } = "";
    public string MemberCode { get; set; } = "";
    public string LocalCode { get; set; } = "";
    public string ClaimCode { get; set; } = "";
    public string ProviderReference { get; set; } = "";
    public string TipoNota { get; set; } = "";
    public string NumNota { get; set; } = "";
    public string DataEmissao { get; set; } = "";
    public decimal ValorBaseComIva { get; set; }
    public decimal ValorBaseIsentoIva { get; set; }

    public void Validate()
    {
        AdvValidation.Identity(PayerCode, MemberCode, LocalCode);
        AdvValidation.Text(ClaimCode, "Código da factura ADV", 30);
        AdvValidation.Text(ProviderReference, "Referência da factura", 250);
        // Only these two exact strings are accepted as the note type.
        AdvValidation.OneOf(TipoNota, "Tipo de nota", ["Nota Credito", "Nota Debito"]);
        AdvValidation.Text(NumNota, "Número da nota", 30);
        AdvValidation.Date(DataEmissao, "Data de emissão da nota");
        // Each base is wrapped in AOA only so AdvValidation.Amount can check it; the request
        // itself has no currency field.
        AdvValidation.Amount(new AdvAmount(ValorBaseComIva, "AOA"), "Base com IVA");
        AdvValidation.Amount(new AdvAmount(ValorBaseIsentoIva, "AOA"), "Base isenta de IVA");
        // One base may be zero, but the two together must be positive: 0 and 0 throws.
        if (ValorBaseComIva + ValorBaseIsentoIva <= 0m) throw new InvalidDataException("Indique o valor da nota.");
    }
}
