/*
 * Submits a participation reservation for an open account through the ADV client and turns the
 * reply into an allocation plus a per-line breakdown. AuthorizeAsync copies the request, entity
 * and line map, checks them against the account, hashes the account, awaits the submission, and
 * rejects the reply if the hash changed in the meantime. Map then repeats the submission checks
 * and cross-checks every field and line of the reply against the request and the account. Bad
 * local data raises InvalidDataException, while a faulty or mismatched reply raises
 * AdvProtocolException, so no allocation is built from partial data.
 */
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosMini.Core;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Zenvitor.PosFarmacia.Adv;

public sealed class AdvParticipationService
{
    private readonly AdvApiClient _client;

    public AdvParticipationService(AdvApiClient client)
    {
        _client = client;
    }

    public async Task<AdvParticipationResult> AuthorizeAsync(
        Account account,
        ParticipationEntityProfile entity,
        AdvReservationRequest request,
        IReadOnlyDictionary<string, Guid> sequenceToLineId,
        CancellationToken cancellationToken = default)
    {
        // Round-tripping through JSON gives independent copies, so the caller cannot change what
        // is validated and later mapped while the await is pending; the map is copied with ordinal
        // keys for the same reason.
        AdvReservationRequest frozenRequest = JsonSerializer.Deserialize<AdvReservationRequest>(
            AdvJson.Serialize(request), AdvJson.Options)!;
        ParticipationEntityProfile frozenEntity = JsonSerializer.Deserialize<ParticipationEntityProfile>(
            AdvJson.Serialize(entity), AdvJson.Options)!;
        Dictionary<string, Guid> frozenMap = sequenceToLineId.ToDictionary(
            pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        ValidateSubmission(account, frozenEntity, frozenRequest, frozenMap);
        // The hash covers customer data, closure, total and each line's quantity, total and
        // removal flag, and is compared after the network call.
        string fingerprint = Fingerprint(account);
        AdvAuthorizationResponse response = await _client.SubmitReservationAsync(
            frozenRequest, cancellationToken).ConfigureAwait(false);
        // A different hash means the reply was computed for a different basket, so it is not
        // mapped, and the message asks the operator to settle the eligibility on the portal.
        if (Fingerprint(account) != fingerprint)
        {
            throw new AdvProtocolException(
                "O atendimento foi alterado durante o pedido ADV. Confirme/cancele a " +
                "elegibilidade no portal antes de voltar a autorizar.");
        }

        return Map(account, frozenEntity, frozenRequest, frozenMap, response);
    }

    /// <summary>
    /// Needs no network call, so it repeats the submission checks before trusting the response; a
    /// refused response yields a null allocation and no lines.
    /// </summary>
    public static AdvParticipationResult Map(
        Account account,
        ParticipationEntityProfile entity,
        AdvReservationRequest request,
        IReadOnlyDictionary<string, Guid> sequenceToLineId,
        AdvAuthorizationResponse response)
    {
        ValidateSubmission(account, entity, request, sequenceToLineId);
        // Identity fields must match the request exactly, compared ordinally; the provider
        // reference is compared only when the response carries a non-empty one.
        if (!string.Equals(response.PayerCode, request.PayerCode, StringComparison.Ordinal)
            || !string.Equals(response.MemberCode, request.MemberCode, StringComparison.Ordinal)
            || !string.Equals(response.LocalCode, request.LocalCode, StringComparison.Ordinal)
            || (!string.IsNullOrEmpty(response.ProviderReference)
                && !string.Equals(response.ProviderReference, request.ProviderReference, StringComparison.Ordinal)))
        {
            throw new AdvProtocolException(
                "A resposta ADV pertence a outra seguradora, beneficiário, local ou referência. " +
                "Não foi aplicada comparticipação.");
        }

        // A refusal returns early with the raw response, so none of the amount checks below run.
        if (!response.Approved)
        {
            return new AdvParticipationResult(response, null, Array.Empty<AdvParticipationLine>());
        }

        if (string.IsNullOrWhiteSpace(response.Code))
        {
            throw new AdvProtocolException("A autorização ADV não tem código.");
        }

        // The total must be positive both raw and after rounding and may not exceed the account
        // total, so a total of 1200 against an account of 1000 fails.
        decimal total = RequireAoa(response.TotalApprovedAmount, "comparticipação total aprovada");
        if (total <= 0m || Money.Round(total) <= 0m || Money.Round(total) > account.Total)
        {
            throw new AdvProtocolException("A comparticipação total aprovada é inválida para este atendimento.");
        }

        // Together with the per-sequence checks in the loop, this count check makes the reply
        // cover every sent line exactly once.
        if (response.Lines.Count != request.ClaimLineList.Count)
        {
            throw new AdvProtocolException("A resposta ADV não inclui exactamente as linhas enviadas.");
        }

        Dictionary<string, AdvRequestLine> requestLines = request.ClaimLineList.ToDictionary(
            line => line.Sequence, StringComparer.Ordinal);
        // Only lines that are not removed are keyed, which is the same set ValidateSubmission
        // checked the map against.
        Dictionary<Guid, OrderLine> accountLines = account.Lines.Where(line => !line.IsRemoved)
            .ToDictionary(line => line.Id);
        // Rejects a sequence that the reply repeats.
        HashSet<string> seen = new(StringComparer.Ordinal);
        List<AdvParticipationLine> participation = new();
        decimal accumulated = 0m;
        foreach (AdvLineAuthorization line in response.Lines)
        {
            if (!seen.Add(line.Sequence)
                || !requestLines.TryGetValue(line.Sequence, out AdvRequestLine? original)
                || !sequenceToLineId.TryGetValue(line.Sequence, out Guid lineId))
            {
                throw new AdvProtocolException(
                    "A resposta ADV contém uma linha desconhecida ou repetida.");
            }

            OrderLine actual = accountLines[lineId];
            if (line.MedicalActCode != original.MedicalActCode
                || line.RequestedUnits != original.RequestedUnits)
            {
                throw new AdvProtocolException(
                    "O código ou quantidade devolvido pela ADV não coincide com o artigo enviado.");
            }

            // The reply may omit the requested amount, but if it gives one, it must equal the
            // amount sent.
            if (line.RequestedAmount is not null
                && RequireAoa(line.RequestedAmount, "montante pedido") != original.RequestedAmount!.Value)
            {
                throw new AdvProtocolException(
                    "O montante pedido devolvido pela ADV não coincide com o enviado.");
            }

            decimal approved;
            // Statuses are compared case-sensitively, and only DENIED and APPROVED are accepted;
            // any other value, null included, aborts the whole mapping.
            if (line.Status == "DENIED")
            {
                // A denied line may omit its approved amount or report zero, but it may never
                // report a positive amount.
                if (line.ApprovedAmount is not null && RequireAoa(line.ApprovedAmount, "montante de linha rejeitada") != 0m)
                {
                    throw new AdvProtocolException(
                        "A ADV devolveu aprovação monetária numa linha rejeitada.");
                }

                approved = 0m;
            }
            else if (line.Status == "APPROVED")
            {
                if (line.RequestedAmount is null)
                {
                    throw new AdvProtocolException("A linha aprovada não identifica o montante pedido.");
                }

                approved = RequireAoa(line.ApprovedAmount, "montante aprovado da linha");
            }
            else
            {
                throw new AdvProtocolException(
                    "Uma linha ADV não possui aprovação ou recusa definitiva.");
            }

            // After ValidateSubmission, the line total and the sent amount are equal, so the
            // approval is capped at that value.
            if (approved > actual.Total || approved > original.RequestedAmount!.Value)
            {
                throw new AdvProtocolException(
                    "A ADV aprovou um valor superior ao total da linha do atendimento.");
            }

            // The member share is only checked for currency and range, and its value is not used.
            if (line.MemberShareAmount is not null)
            {
                RequireAoa(line.MemberShareAmount, "copagamento da linha");
            }

            // Unrounded values are accumulated so that the total check can compare both the
            // rounded raw sum and the sum of rounded lines.
            accumulated += approved;
            decimal roundedLine = Money.Round(approved);
            // Each line stores the rounded approval, the rest of the line total and the covered
            // percentage. For example, a line total of 1500 with 450 approved gives 1050 and 30,
            // and a zero-total line gets 0 to avoid dividing by zero.
            participation.Add(new AdvParticipationLine(
                lineId, line.Sequence, line.MedicalActCode, actual.Quantity,
                actual.Total, roundedLine, Money.Round(actual.Total - roundedLine),
                actual.Total == 0m ? 0m : Money.Round(roundedLine * 100m / actual.Total)));
        }

        decimal rounded = Money.Round(total);
        // Both sums must round to the rounded provider total, so rounding drift between the lines
        // and the total is rejected.
        if (Money.Round(accumulated) != rounded
            || Money.Round(participation.Sum(line => line.ApprovedAmount)) != rounded)
        {
            throw new AdvProtocolException(
                "A soma dos valores aprovados por linha não coincide com o total ADV " +
                "(incluindo arredondamento). Confirme a elegibilidade.");
        }

        // A reply claiming full approval cannot contain denied lines, while other overall statuses
        // may contain them.
        if (response.Status == "APPROVED" && response.Lines.Any(line => line.Status == "DENIED"))
        {
            throw new AdvProtocolException("A ADV indica aprovação total mas contém linhas rejeitadas.");
        }

        // The total member share is only format-checked and is not stored.
        if (response.TotalMemberShareAmount is not null)
        {
            RequireAoa(response.TotalMemberShareAmount, "copagamento total");
        }

        // The allocation takes its identity from the entity profile and its codes from the
        // request. Its percentage is relative to the whole account, so 450 of an account total of
        // 1500 gives 30.
        ParticipationAllocation allocation = new()
        {
            EntityId = entity.EntityId,
            EntityName = entity.EntityName,
            EntityTaxId = entity.EntityTaxId,
            DocumentTypeId = entity.AssociatedDocumentTypeId,
            ExternalCode = request.PayerCode,
            BeneficiaryReference = request.MemberCode,
            AuthorizationCode = response.Code,
            ProviderType = ParticipationProviderType.AdvGateway,
            Amount = rounded,
            Percentage = Money.Round(rounded * 100m / account.Total)
        };
        return new AdvParticipationResult(response, allocation, participation.AsReadOnly());
    }

    /// <summary>
    /// Checks that the submission still describes the account. The entity must be active and
    /// API-based with a matching payer code, and the account must be open with a positive total.
    /// Each sent line must map one-to-one to a line that is not removed, with the same quantity and
    /// total. Failures raise InvalidDataException because they come from local data.
    /// </summary>
    private static void ValidateSubmission(Account account, ParticipationEntityProfile entity,
        AdvReservationRequest request, IReadOnlyDictionary<string, Guid> sequenceToLineId)
    {
        entity.Validate();
        request.Validate();
        if (!entity.Enabled || !entity.UsesApi)
        {
            throw new InvalidDataException(
                "Seleccione uma entidade activa configurada para comparticipação por API.");
        }

        if (entity.ExternalCode != request.PayerCode)
        {
            throw new InvalidDataException(
                "A entidade Zenvitor não corresponde ao código da seguradora ADV.");
        }

        if (account.IsClosed || account.Total <= 0m)
        {
            throw new InvalidDataException(
                "A comparticipação ADV exige um atendimento aberto com total positivo.");
        }

        // This covers every line that is not removed, mapped or not, so a single reversal anywhere
        // blocks the request.
        if (account.Lines.Any(line => !line.IsRemoved && (line.Quantity <= 0m
            || line.Total < 0m || line.IsReversal)))
        {
            throw new InvalidDataException(
                "A elegibilidade ADV não pode ser aplicada a devoluções ou quantidades negativas.");
        }

        // Equal counts and distinct line ids make the map one-to-one, and the loop below confirms
        // that each request sequence is in it.
        if (sequenceToLineId.Count != request.ClaimLineList.Count
            || sequenceToLineId.Values.Distinct().Count() != sequenceToLineId.Count)
        {
            throw new InvalidDataException("O mapeamento das linhas ADV é inválido ou duplicado.");
        }

        Dictionary<Guid, OrderLine> accountLines = account.Lines.Where(line => !line.IsRemoved)
            .ToDictionary(line => line.Id);
        foreach (AdvRequestLine line in request.ClaimLineList)
        {
            if (!sequenceToLineId.TryGetValue(line.Sequence, out Guid lineId)
                || !accountLines.TryGetValue(lineId, out OrderLine? current))
            {
                throw new InvalidDataException(
                    "O artigo mapeado para ADV não existe no atendimento.");
            }

            // Quantity and amount must match exactly, with no rounding tolerance.
            if (current.Quantity != line.RequestedUnits
                || RequireAoa(line.RequestedAmount, "valor enviado") != current.Total)
            {
                throw new InvalidDataException(
                    "A quantidade e o valor ADV devem coincidir com a linha actual da venda.");
            }
        }
    }

    /// <summary>
    /// Accepts only AOA amounts from 0 up to but excluding 10000000000, and returns the raw value
    /// unrounded so each caller decides when to round.
    /// </summary>
    private static decimal RequireAoa(AdvAmount? value, string name)
    {
        if (value is null || value.Currency != "AOA" || value.Value < 0m
            || value.Value >= 10000000000m)
        {
            throw new AdvProtocolException($"ADV: {name} ausente, inválido ou em moeda diferente de AOA.");
        }

        return value.Value;
    }

    /// <summary>
    /// Serializes the account fields and every line, removed ones included, to JSON and returns the
    /// uppercase hex SHA-256 of its UTF-8 bytes, so any change to these fields gives a different
    /// string.
    /// </summary>
    private static string Fingerprint(Account account)
    {
        string data = AdvJson.Serialize(new
        {
            account.Id,
            account.CustomerId,
            account.CustomerName,
            account.CustomerTaxId,
            account.IsClosed,
            account.Total,
            Lines = account.Lines.Select(line => new
            {
                line.Id,
                line.Quantity,
                line.Total,
                line.IsRemoved
            }).ToArray()
        });
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(data)));
    }
}
