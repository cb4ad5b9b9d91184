/*
 * Tests the pharmacy co-payment flow over one sale of two products, built anew for each test. The
 * paths covered are the manual entity path with line defaults, the claim path that authorises,
 * reserves lots and registers an allocation, a simulated provider, and the local path with no
 * provider. PharmacyDataStore keeps the encounter for the sale's account under a temporary root,
 * and MainForm's static helpers apply the final line pricing from it. Several tests check when a
 * stored encounter stops counting for the sale, and that a failed pricing step can be rolled back
 * to a captured snapshot.
 */
using Xunit;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Core.Services;
using Zenvitor.PosMini.Core;
using Zenvitor.PosMini.Infrastructure;
using Zenvitor.PosMini.WinForms;

namespace Zenvitor.Tests;

/// <summary>
/// The co-payment flows of the pharmacy window (MainForm.ShowPharmacyParticipation), step by step
/// through the encounter, its guard and store, the participation service and the local providers.
/// </summary>
public class PharmacyTests
{
    /// <summary>
    /// Static, so every test instance of this class writes under the same temporary root during a
    /// run.
    /// </summary>
    private static readonly string Root = Path.Combine(Path.GetTempPath(), $"zenvitor-farmacia-{Guid.NewGuid():N}");
    /// <summary>
    /// Encounters are stored for company 1 under the shared root.
    /// </summary>
    private readonly PharmacyDataStore _data = new(1, Root);
    /// <summary>
    /// xUnit builds a new instance for each test, so each test starts with its own in-memory sale
    /// over the shared catalogue.
    /// </summary>
    private readonly MiniSaleService _sale = new(new PosService(new JsonMemoryRepository(SaleEngineTests.Catalog())), new MiniSettings(), -20001);
    private readonly ParticipationService _participation;
    private readonly Account _account;
    // Paracetamol (product 1, 114 Kz) is a medicine with a profile; the syrup (product 3, 50 Kz) is not.
    private static PharmacyProductProfile? Lookup(int id) => id == 1 ? new() { ProductId = 1, MedicalActCode = "FAR01" } : null;

    /// <summary>
    /// Manual entity 50 and API entity 60 both use document type 20 and are allowed at the counter.
    /// </summary>
    private static readonly ParticipationEntityProfile Manual = new() { EntityId = 50, EntityName = "ENSA", AssociatedDocumentTypeId = 20, IsAllowedAtCounter = true };
    private static readonly ParticipationEntityProfile Api = new() { EntityId = 60, EntityName = "Seguradora Kwanza", UsesApi = true, ExternalCode = "123456789",
        AttributionMode = ParticipationAttributionMode.AdvCoverageContract, AssociatedDocumentTypeId = 20, IsAllowedAtCounter = true };

    public PharmacyTests()
    {
        // Each instance gets its own configuration folder below the root, so saved entities do not
        // carry over between tests.
        var store = new EncryptedParticipationConfigurationStore(1, Path.Combine(Root, Guid.NewGuid().ToString("N")));
        store.SaveEntities([Manual, Api]);
        // Only the manual provider is registered with the participation service.
        _participation = new(store, [new ManualParticipationProvider()]);
        // Lines are product 1 then product 3, which the per-line expectations below rely on; the
        // total is 114 + 50 = 164.
        _sale.AddProduct(1);
        _sale.AddProduct(3);
        _account = _sale.CurrentAccount!;
    }

    private PharmacyEncounter Stored() => _data.Encounter(_account.Id);
    /// <summary>
    /// Returns the line's stored co-payment only while the sale still has a current account and the
    /// stored encounter is current for it; otherwise 0, as happens after the basket changes.
    /// </summary>
    private decimal LineParticipation(Guid id) => _sale.CurrentAccount is { } account && Stored() is var encounter && encounter.IsCurrent(account, Lookup) ? encounter.LineAmounts.GetValueOrDefault(id) : 0m;
    /// <summary>
    /// The provider identity passed here is the one later expected back on the stored encounter.
    /// </summary>
    private void ApplyFinalLinePricing() => MainForm.ApplyFinalLinePricing(_sale, _data, Lookup, "Production|P1|L1");

    /// <summary>The claim path with the ADV integration on, as far as the save before line pricing.</summary>
    private PharmacyEncounter AuthorizeByClaim()
    {
        var encounter = _data.Encounter(_account.Id);
        encounter.SetEntity(Api.EntityId, Api.EntityName);
        // The beneficiary is trimmed, so the stored member is later expected to be 777.
        encounter.SetBeneficiary(" 777 ");
        // Each account line goes into the claim with an item code generated from its description.
        var claim = new ParticipationClaimRequest(_account, encounter.EntityId, encounter.EntityName, encounter.MemberCode, "ana", "1234",
            _account.Lines.Select(l => new ParticipationClaimLine(l.Id, l.ProductId, l.Description, l.Quantity, l.Total, MainForm.GeneratedPharmacyItemCode(l.Description)!)).ToList());
        var result = _participation.Validate(claim);
        Assert.True(result.IsAuthorized);
        encounter.RecordAuthorization(PharmacyAuthorizationState.Authorized, result.AuthorizationCode ?? "", result.Reservation, result.Episode, result.Message, "ana", "Ana", null, null);
        // With a reservation code, every line gets a dispensing lot entry before the allocation is
        // registered.
        MainForm.RecordReservationLots(_account, encounter, result.Reservation);
        // The allocation is registered with the encounter's current line amounts and then recorded
        // on the encounter.
        encounter.RecordAllocation(_participation.Register(_account, encounter.EntityId, encounter.EntityName, Api.EntityId, Api.Type, encounter.MemberCode, result.Amount, result.AuthorizationCode ?? "", encounter.LineAmounts));
        // Returns the encounter as written by the strict save.
        return _data.SaveEncounterStrict(encounter);
    }

    [Fact]
    public void ManualCoPaymentIsRegisteredAndSplitOverTheMedicines()
    {
        var encounter = _data.Encounter(_account.Id);
        // The defaults give the profiled medicine its whole 114 and the unprofiled syrup 0.
        PharmacyEncounterGuard.RestoreOrPopulateManualDefaults(encounter, Manual, _account.Lines, Lookup, LineParticipation);
        encounter.SetEntity(Manual.EntityId, Manual.EntityName);
        Assert.Equal(new[] { 114m, 0m }, _account.Lines.Select(l => encounter.LineAmounts[l.Id]));
        encounter.SetBeneficiary("B-1");
        // Checks the manual allocations again now that a beneficiary is set.
        PharmacyEncounterGuard.EnsureManualAllocations(encounter, Manual, _account.Lines, Lookup, LineParticipation);
        // A draft encounter gets a code built from the fiscal series and the account number padded
        // to six digits, so number 7 gives 000007; otherwise the stored reservation code is
        // reused.
        string code = encounter.State == PharmacyAuthorizationState.Draft ? $"FAR-MAN-{_account.FiscalSeries}/{_account.Number:000000}" : encounter.ReservationCode;
        var allocation = _participation.Register(_account, encounter.EntityId, encounter.EntityName, Manual.EntityId, Manual.Type, encounter.MemberCode, 100m, code, encounter.LineAmounts);
        encounter.RecordManual(allocation, code);
        _data.SaveEncounterStrict(encounter);
        ApplyFinalLinePricing();

        var participation = _sale.CurrentAccount!.Participation!;
        Assert.Equal((50, 100m, 20, "B-1", code, ParticipationProviderType.Manual), (participation.EntityId, participation.Amount, participation.DocumentTypeId, participation.BeneficiaryReference, participation.AuthorizationCode, participation.ProviderType));
        var stored = Stored();
        Assert.Equal((PharmacyAuthorizationState.Draft, "NoProvider|Manual", code), (stored.State, stored.ProviderIdentity, stored.ReservationCode));
        // Registering 100 replaces the 114 default on the medicine line; the syrup stays at 0.
        Assert.Equal(new[] { 100m, 0m }, _account.Lines.Select(l => stored.LineAmounts[l.Id]));
        // 165 is above the 164 sale total, so registering it throws.
        Assert.Throws<InvalidOperationException>(() => _participation.Register(_account, 50, "ENSA", 50, Manual.Type, "B-1", 165m, code, encounter.LineAmounts));
    }

    /// <summary>
    /// Specialty coverage without an access code goes through AuthorizeCoverage and receives the
    /// provider's episode. Every other case goes through RegisterCoverage, which echoes the access
    /// code when one was given. A request without a prescription reference is rejected with the
    /// provider's message.
    /// </summary>
    [Theory]
    [InlineData("R-1", false, "", true, "")]
    [InlineData("R-1", true, "", true, "EPI-1")]
    [InlineData("R-1", true, "AC-9", true, "AC-9")]
    [InlineData("", false, "", false, "A seguradora de testes exige a referência da receita (F4).")]
    public void TestProviderDecidesFromTheRequest(string prescription, bool specialty, string accessCode, bool approved, string episodeOrMessage)
    {
        var encounter = _data.Encounter(_account.Id);
        encounter.SetEntity(Api.EntityId, Api.EntityName);
        encounter.PrescriptionReference = prescription; encounter.CoverageMode = specialty ? PharmacyCoverageMode.Specialty : PharmacyCoverageMode.Pharmacy; encounter.AccessCode = accessCode;
        // The request is built from the encounter fields set above, with member 777 passed
        // directly.
        var request = PharmacyAuthorizationRequest.Empty with { Entity = encounter.EntityId, EntityName = encounter.EntityName, Member = "777", Prescription = encounter.PrescriptionReference, Episode = encounter.AccessCode, Reference = encounter.ReservationCode, DocumentName = _account.Number.ToString(), CustomerNif = _account.CustomerTaxId };
        var local = new PharmacyAuthorizationService(new SimulatedPharmacyAuthorizationProvider());
        var match = local.SearchPatient(request);
        Assert.Equal((PharmacyAuthorizationStatus.Matched, true), (match.Status, match.Beneficiary));
        var result = encounter.CoverageMode != PharmacyCoverageMode.Specialty || !string.IsNullOrWhiteSpace(encounter.AccessCode) ? local.RegisterCoverage(request, match) : local.AuthorizeCoverage(request, match);
        Assert.Equal(approved, result.IsApproved);
        if (!approved) { Assert.Equal(episodeOrMessage, result.Message); return; }
        encounter.RecordLocalProvider(result, "Test", "ana", "Ana", match);
        // Uses the account total when the encounter has no allocation.
        _sale.SetParticipation(new ParticipationAllocation(Guid.NewGuid(), result.Entity, result.EntityName, result.AccessCode, result.ReservationCode, encounter.Allocation?.Amount ?? _account.Total, false, true));
        _data.SaveEncounterStrict(encounter);
        var stored = Stored();
        // The provider identity is expected to join the provider label and the username given to
        // RecordLocalProvider.
        Assert.Equal((PharmacyAuthorizationState.Authorized, "Test|ana", "TESTE-60-1", episodeOrMessage, "Activo"), (stored.State, stored.ProviderIdentity, stored.ReservationCode, stored.AccessCode, stored.MemberStatus));
        // A test authorisation never counts for the real sale.
        Assert.False(stored.IsCurrent(_sale.CurrentAccount!, Lookup));
        // The simulated provider does not find a blank member.
        Assert.Equal(PharmacyAuthorizationStatus.NotFound, local.SearchPatient(request with { Member = " " }).Status);
    }

    [Fact]
    public void NoProviderRegistersLocallyAsADraft()
    {
        var encounter = _data.Encounter(_account.Id);
        // A null provider makes the service register locally.
        var local = new PharmacyAuthorizationService(null);
        var request = PharmacyAuthorizationRequest.Empty with { Entity = 50, EntityName = "ENSA", Member = "9", DocumentName = "1" };
        var match = local.SearchPatient(request);
        encounter.RecordLocalProvider(local.AuthorizeCoverage(request, match), "NoProvider", "ana", "Ana", match);
        // A local registration stays Draft and takes a FAR-LOC reservation code.
        Assert.Equal((PharmacyAuthorizationState.Draft, "NoProvider|ana", "FAR-LOC-1", 50), (encounter.State, encounter.ProviderIdentity, encounter.ReservationCode, encounter.EntityId));
        Assert.False(local.SearchPatient(request with { Member = "" }).Beneficiary);
    }

    [Fact]
    public void AuthorisationStopsCountingWhenTheBasketChanges()
    {
        AuthorizeByClaim();
        ApplyFinalLinePricing();
        // Worked: the claim covers the whole sale, 114 + 50 = 164, split by line as 114 and 50.
        Assert.Equal(164m, _sale.CurrentAccount!.Participation!.Amount);
        Assert.Equal(new[] { 114m, 50m }, _account.Lines.Select(l => LineParticipation(l.Id)));
        Assert.Equal("Production|P1|L1", Stored().ProviderIdentity);

        // Adding a second paracetamol changes the basket, so the stored encounter is no longer
        // current and its line amounts stop counting.
        _sale.AddProduct(1);
        Assert.False(Stored().IsCurrent(_sale.CurrentAccount!, Lookup));
        Assert.Equal(0m, LineParticipation(_account.Lines[0].Id));
    }

    [Fact]
    public void RefusedClaimComesBackUnauthorised()
    {
        // A claim with no lines comes back rejected instead of throwing.
        var claim = new ParticipationClaimRequest(_account, 60, "Seguradora Kwanza", "777", "ana", "1234", []);
        var result = _participation.Validate(claim);
        Assert.Equal((false, PharmacyAuthorizationStatus.Rejected), (result.IsAuthorized, result.Status));
        Assert.Contains("maior que zero", result.Reason);
        // An entity id that is not configured in the store throws instead.
        Assert.Throws<InvalidOperationException>(() => _participation.Validate(claim with { EntityId = 99 }));
    }

    [Fact]
    public void FailedLinePricingRollsBackToTheSnapshot()
    {
        var encounter = _data.Encounter(_account.Id);
        encounter.PrescriptionReference = "R-1"; encounter.SetBeneficiary("M-1");
        _data.SaveEncounterStrict(encounter);
        // The snapshot is taken after the first strict save and holds member M-1 and prescription
        // R-1.
        var before = PharmacyEncounterGuard.Capture(encounter);
        encounter.SetBeneficiary("M-2");
        // An allocation above the sale total: the sale refuses it while prices are applied.
        encounter.RecordManual(new ParticipationAllocation(Guid.NewGuid(), 50, "ENSA", "M-2", "FAR-MAN-/000001", 500m, false, true), "FAR-MAN-/000001");
        // Saving before pricing means the rollback has to restore the stored copy as well as the
        // object in memory.
        _data.SaveEncounterStrict(encounter);
        // Pricing must throw; the catch block puts the snapshot back and saves it strictly.
        try { ApplyFinalLinePricing(); Assert.Fail("A comparticipação acima do total foi aceite."); }
        catch (InvalidOperationException) { encounter.ReplaceWith(before); _data.SaveEncounterStrict(encounter); }
        encounter.ReplaceWith(before);

        var stored = Stored();
        // The stored encounter is back to its snapshot, with reservation, allocation and provider
        // identity empty again.
        Assert.Equal(("M-1", "R-1", "", (ParticipationAllocation?)null, ""), (stored.MemberCode, stored.PrescriptionReference, stored.ReservationCode, stored.Allocation, stored.ProviderIdentity));
        Assert.Equal("M-1", encounter.MemberCode);
        // The refused allocation never reached the sale.
        Assert.Null(_sale.CurrentAccount!.Participation);
    }

    [Fact]
    public void ReservationRecordsALotForEachDispensedLine()
    {
        var encounter = _data.Encounter(_account.Id);
        encounter.DispensingLines.Add(new() { LineId = _account.Lines[0].Id, Lot = "L-7", Expiry = new DateTime(2027, 3, 31) });
        // Without a reservation code, no lot entries are added.
        MainForm.RecordReservationLots(_account, encounter, null);
        Assert.Single(encounter.DispensingLines);
        // With a code, the line that already had a lot keeps it and the other line gets the
        // default lot with no expiry, leaving one entry per line.
        MainForm.RecordReservationLots(_account, encounter, "AUT-1");
        Assert.Equal(new (string, DateTime?)[] { ("L-7", new DateTime(2027, 3, 31)), (PharmacyDispensingLine.DefaultLot, null) },
            _account.Lines.Select(l => encounter.DispensingLines.Where(d => d.LineId == l.Id).Select(d => (d.Lot, d.Expiry)).Single()));
    }

    [Fact]
    public void EncounterIsSavedAndReadBack()
    {
        AuthorizeByClaim();
        ApplyFinalLinePricing();
        var stored = _data.Encounter(_account.Id);
        Assert.Equal((PharmacyAuthorizationState.Authorized, 60, "777", "ana", "Ana", 164m), (stored.State, stored.EntityId, stored.MemberCode, stored.Username, stored.Authorizer, stored.Allocation!.Amount));
        Assert.True(stored.IsCurrent(_sale.CurrentAccount!, Lookup));
        // Encounters lists the saved encounter with the same fingerprint.
        Assert.Contains(_data.Encounters(), e => e.AccountId == _account.Id && e.Fingerprint == stored.Fingerprint);

        // An ADV request whose outcome is unknown is not overwritten.
        stored.State = PharmacyAuthorizationState.Unknown;
        // The plain save writes the Unknown state to the store.
        _data.SaveEncounter(stored);
        var again = _data.Encounter(_account.Id);
        again.ClearState();
        // A strict save refuses to overwrite a stored Unknown outcome, even after the in-memory
        // state has been cleared.
        Assert.Throws<InvalidOperationException>(() => _data.SaveEncounterStrict(again));
    }
}
