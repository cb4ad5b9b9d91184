/*
 * Co-payment authorisation while the ADV integration is off. In test mode a simulated insurer
 * answers from the request alone; with no provider the operator's own registration stands as the
 * authorisation. Either way the patient is searched first and then the coverage is registered
 * directly or, for a specialty still without an access code, authorised. The employee prompt and
 * credential fingerprint serve the API Farmácia claim, which needs the employee's own key.
 */
using System.Security.Cryptography;
using System.Text;
using Zenvitor.PosMini.Core;

namespace Zenvitor.PosMini.WinForms;

/// <summary>Ordinary dispensing, or a specialty whose coverage needs an access (episode) code.</summary>
internal enum PharmacyCoverageMode
{
    Pharmacy,
    Specialty
}

/// <summary>What the till tells the insurer about the encounter; Episode is its access code.</summary>
internal sealed record PharmacyAuthorizationRequest
{
    internal static PharmacyAuthorizationRequest Empty { get; } = new();
    public int Entity { get; init; }
    public string EntityName { get; init; } = "";
    public string Member { get; init; } = "";
    public string Prescription { get; init; } = "";
    public string Episode { get; init; } = "";
    public string Reference { get; init; } = "";
    public string DocumentName { get; init; } = "";
    public string HospitalBedEpisode { get; init; } = "";
    public string HospitalBedNumber { get; init; } = "";
    public int HospitalBedId { get; init; }
    public string CustomerNif { get; init; } = "";
    public string CustomerPhone { get; init; } = "";
}

internal sealed record PharmacyPatientMatches(PharmacyAuthorizationStatus Status, bool Beneficiary, string Message, string? MemberStatus = null, string? PatientIdentification = null);

internal sealed record PharmacyAuthorizationResult(bool IsApproved, string Message, int Entity, string EntityName, string AccessCode, string ReservationCode);

internal sealed class PharmacyAuthorizationService(SimulatedPharmacyAuthorizationProvider? provider)
{
    internal PharmacyPatientMatches SearchPatient(PharmacyAuthorizationRequest request) =>
        provider?.SearchPatient(request) ?? (string.IsNullOrWhiteSpace(request.Member)
            ? new(PharmacyAuthorizationStatus.NotFound, false, "Indique o número de beneficiário.")
            : new(PharmacyAuthorizationStatus.Matched, true, "Beneficiário indicado pelo operador.", "Declarado pelo operador", request.CustomerNif));

    internal PharmacyAuthorizationResult RegisterCoverage(PharmacyAuthorizationRequest request, PharmacyPatientMatches match) =>
        provider?.RegisterCoverage(request, match) ?? Local(request);

    internal PharmacyAuthorizationResult AuthorizeCoverage(PharmacyAuthorizationRequest request, PharmacyPatientMatches match) =>
        provider?.AuthorizeCoverage(request, match) ?? Local(request);

    /// <summary>Without a provider the registration is made under the sale's own reference.</summary>
    private static PharmacyAuthorizationResult Local(PharmacyAuthorizationRequest request) =>
        new(true, "Autorização registada no posto, sem fornecedor.", request.Entity, request.EntityName, request.Episode,
            string.IsNullOrWhiteSpace(request.Reference) ? $"FAR-LOC-{request.DocumentName}" : request.Reference);
}

/// <summary>
/// A local stand-in insurer for test mode: it knows any member it is given, covers only what a
/// prescription backs, and opens an episode when a specialty is authorised without one. A
/// repeated request keeps its earlier reference.
/// </summary>
internal sealed class SimulatedPharmacyAuthorizationProvider
{
    internal PharmacyPatientMatches SearchPatient(PharmacyAuthorizationRequest request) =>
        string.IsNullOrWhiteSpace(request.Member)
            ? new(PharmacyAuthorizationStatus.NotFound, false, "Beneficiário não encontrado na seguradora de testes.")
            : new(PharmacyAuthorizationStatus.Matched, true, "Beneficiário activo (testes).", "Activo", request.CustomerNif);

    internal PharmacyAuthorizationResult RegisterCoverage(PharmacyAuthorizationRequest request, PharmacyPatientMatches match) =>
        Decide(request, match, request.Episode);

    internal PharmacyAuthorizationResult AuthorizeCoverage(PharmacyAuthorizationRequest request, PharmacyPatientMatches match) =>
        Decide(request, match, string.IsNullOrWhiteSpace(request.Episode) ? $"EPI-{request.DocumentName}" : request.Episode);

    private static PharmacyAuthorizationResult Decide(PharmacyAuthorizationRequest request, PharmacyPatientMatches match, string episode)
    {
        if (!match.Beneficiary) return new(false, "O utente não é beneficiário da entidade.", request.Entity, request.EntityName, "", "");
        if (string.IsNullOrWhiteSpace(request.Prescription)) return new(false, "A seguradora de testes exige a referência da receita (F4).", request.Entity, request.EntityName, "", "");
        string reference = string.IsNullOrWhiteSpace(request.Reference) ? $"TESTE-{request.Entity}-{request.DocumentName}" : request.Reference;
        return new(true, "Cobertura autorizada pela seguradora de testes.", request.Entity, request.EntityName, episode, reference);
    }
}

internal static class PharmacyEmployeePasswordPrompt
{
    /// <summary>Asks the employee for their own key sequence; giving none ends the authorisation.</summary>
    internal static string RequestUniqueKeySequence(string username)
    {
        using PharmacyEditorForm form = new("Chave do funcionário", $"Utilizador {username}: introduza a sua sequência de chave pessoal da API Farmácia.", 600, 320);
        TextBox key = form.TextField("Sequência de chave", "", true);
        form.ActionButton("Confirmar", () => { if (key.Text.Length == 0) throw new InvalidOperationException("Introduza a sequência de chave."); form.DialogResult = DialogResult.OK; }, true);
        return form.ShowDialog() == DialogResult.OK ? key.Text : throw new InvalidOperationException("Autorização cancelada: sem chave do funcionário.");
    }
}

internal static class PharmacyEmployeePin
{
    /// <summary>SHA-256 of the login and key, so a refusal names who tried without keeping the key.</summary>
    internal static string CredentialFingerprint(string username, string password) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(username.Trim().ToUpperInvariant() + "\n" + password)));
}
