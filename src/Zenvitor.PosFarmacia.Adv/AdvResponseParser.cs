/*
 * Turns a JSON reply from the ADV service into an AdvAuthorizationResponse, or throws
 * AdvProtocolException at the first value it does not accept. Parse first checks the whole tree
 * for repeated property names. Unwrap then picks either the bare claim or the single claim inside
 * a success envelope. After that, header fields, lines, amounts and messages are read through a
 * small set of validating readers that stop through Fail. JsonException, InvalidOperationException
 * and FormatException raised by the JSON library are turned into protocol errors in Parse's catch
 * blocks.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace Zenvitor.PosFarmacia.Adv;

/// <summary>
/// Parses the reply strictly: unknown statuses, duplicate fields, bad currencies or malformed
/// values make it throw instead of returning a partial result.
/// </summary>
public static class AdvResponseParser
{
    /// <summary>
    /// Matched with an ordinal, case-sensitive comparison, so "approved" in lower case counts as
    /// unknown.
    /// </summary>
    private static readonly string[] KnownStatuses = new[]
    {
        "APPROVED", "PARTIALLY_APPROVED", "REJECTED", "CANCELLED", "IN_PROGRESS", "PENDING_INPUTS"
    };

    public static AdvAuthorizationResponse Parse(string json)
    {
        // The result holds only strings, decimals and records built from them, so nothing in it
        // refers to the JsonDocument after the using block disposes it.
        try
        {
            using JsonDocument document = JsonDocument.Parse(json,
                new JsonDocumentOptions { MaxDepth = 48 });
            // Runs before reading any value because JsonDocument would otherwise silently use one
            // of two same-named properties.
            RejectDuplicateProperties(document.RootElement);
            // From here on, root is the claim object itself, whether the reply was bare or
            // wrapped.
            JsonElement root = Unwrap(document.RootElement);
            string status = RequiredString(root, "status");
            if (!KnownStatuses.Contains(status, StringComparer.Ordinal))
            {
                Fail("Estado ADV desconhecido; a comparticipação não pode ser aplicada.");
            }

            List<AdvLineAuthorization> lines = new();
            // A missing line list gives an empty list; Map then rejects an approval whose line
            // count differs from the request.
            if (root.TryGetProperty("claimLineList", out JsonElement lineList))
            {
                // Each item must be an object; for any other item, TryGetProperty in the readers
                // below throws InvalidOperationException, which the catch reports as an invalid
                // structure.
                if (lineList.ValueKind != JsonValueKind.Array)
                {
                    Fail("claimLineList não é uma lista.");
                }

                // Sequences are compared after Identifier has normalised them, so a line with 1
                // and another with "1" count as a repeat.
                HashSet<string> sequences = new(StringComparer.Ordinal);
                foreach (JsonElement item in lineList.EnumerateArray())
                {
                    string sequence = Identifier(item, "sequence");
                    if (!sequences.Add(sequence))
                    {
                        Fail("A ADV devolveu linhas com sequência repetida.");
                    }

                    // A missing line status becomes empty here; Map later rejects it for any line.
                    string lineStatus = OptionalString(item, "status") ?? string.Empty;
                    if (lineStatus.Length > 0 && lineStatus != "APPROVED" && lineStatus != "DENIED")
                    {
                        Fail("Estado de linha ADV desconhecido.");
                    }

                    // The three amounts may be absent or null and then become null, while
                    // requestedUnits must be a plain JSON number. Line messages from both list
                    // names are merged in that order.
                    lines.Add(new AdvLineAuthorization(
                        sequence, RequiredString(item, "medicalActCode"), lineStatus,
                        RequiredNumber(item, "requestedUnits"), Amount(item, "requestedAmount"),
                        Amount(item, "approvedAmount"), Amount(item, "memberShareAmount"),
                        Messages(item, "claimLineMessageList", "claimLineMessage")));
                }
            }

            // An empty or whitespace-only link skips the checks below and is returned unchanged.
            // OptionalString has already capped it at 4000 characters, so this 2048 limit is the
            // tighter one.
            string? portalLink = OptionalString(root, "advPortalLink");
            if (!string.IsNullOrWhiteSpace(portalLink))
            {
                if (portalLink.Length > 2048)
                {
                    Fail("Ligação do portal ADV demasiado longa.");
                }

                // Only absolute HTTPS links are kept; embedded credentials or fragments are
                // refused.
                if (!Uri.TryCreate(portalLink, UriKind.Absolute, out Uri? uri)
                    || uri.Scheme != Uri.UriSchemeHttps
                    || !string.IsNullOrEmpty(uri.UserInfo)
                    || !string.IsNullOrEmpty(uri.Fragment))
                {
                    Fail("A ligação do portal ADV não é um endereço HTTPS seguro.");
                }
            }

            // The header identifiers are read only after the lines and the link have passed, and
            // any missing one throws, so a response object is built only when every check holds.
            return new AdvAuthorizationResponse
            {
                Code = Identifier(root, "code"),
                Status = status,
                PayerCode = RequiredString(root, "payerCode"),
                MemberCode = RequiredString(root, "memberCode"),
                LocalCode = RequiredString(root, "localCode"),
                ProviderReference = OptionalString(root, "providerReference"),
                AuthorizationCode = OptionalString(root, "authorizationCode"),
                MemberName = OptionalString(root, "memberName"),
                TotalApprovedAmount = Amount(root, "totalApprovedAmount"),
                TotalMemberShareAmount = Amount(root, "totalMemberShareAmount"),
                AdvPortalLink = portalLink,
                Lines = lines.AsReadOnly(),
                Messages = Messages(root, "claimMessageList", "claimMessage")
            };
        }
        catch (JsonException)
        {
            // An unreadable reply leaves the outcome on the ADV side unknown, which is why the
            // message asks for confirmation before a retry. Exceeding MaxDepth 48 also lands here.
            throw new AdvProtocolException(
                "A resposta ADV não contém JSON válido. O resultado externo deve ser confirmado antes de repetir o pedido.");
        }
        catch (InvalidOperationException)
        {
            throw new AdvProtocolException("A resposta ADV tem uma estrutura inválida. A comparticipação não foi aplicada.");
        }
        catch (FormatException)
        {
            throw new AdvProtocolException("A resposta ADV contém um valor inválido. A comparticipação não foi aplicada.");
        }
    }

    /// <summary>
    /// Accepts either a bare claim object or an envelope with result, payload and eventpayload that
    /// must hold exactly one claim.
    /// </summary>
    private static JsonElement Unwrap(JsonElement root)
    {
        // This must come first, because TryGetProperty on a non-object throws
        // InvalidOperationException instead of returning false.
        if (root.ValueKind != JsonValueKind.Object)
        {
            Fail("A resposta ADV não é um objecto.");
        }

        // The mere presence of a "result" property selects the envelope path, so a bare claim with
        // such a property is treated as an envelope.
        if (root.TryGetProperty("result", out JsonElement result))
        {
            if (result.ValueKind != JsonValueKind.String
                || !string.Equals(result.GetString(), "success", StringComparison.OrdinalIgnoreCase))
            {
                Fail("A ADV devolveu um resultado de erro. Confirme o estado externo antes de repetir.");
            }

            // Unlike the claim's own status, the envelope's result and payload status are compared
            // case-insensitively, so "Success" passes.
            JsonElement payload = RequiredObject(root, "payload");
            if (!string.Equals(RequiredString(payload, "status"), "SUCCESS", StringComparison.OrdinalIgnoreCase))
            {
                Fail("O processamento ADV não terminou com sucesso.");
            }

            JsonElement eventPayload = RequiredObject(payload, "eventpayload");
            // An empty claim array or one with two claims both fail, so a reply can never map to
            // more than one transaction.
            if (!eventPayload.TryGetProperty("claim", out JsonElement claims)
                || claims.ValueKind != JsonValueKind.Array || claims.GetArrayLength() != 1)
            {
                Fail("A resposta ADV deve identificar exactamente uma transacção.");
            }

            // Whether the claim is an object is not checked here. A non-object later makes
            // TryGetProperty throw, and that is reported as an invalid structure.
            JsonElement claim = claims[0];
            // The claim code is compared only when the envelope carries one.
            if (eventPayload.TryGetProperty("claimCode", out _)
                && Identifier(eventPayload, "claimCode") != Identifier(claim, "code"))
            {
                Fail("O código da transacção ADV não coincide com o envelope.");
            }

            return claim;
        }

        return root;
    }

    /// <summary>
    /// Names are compared ordinally within each object, so "status" and "Status" are not
    /// duplicates, while the same name in two different objects is allowed. Recursion depth is
    /// bounded by the document's MaxDepth.
    /// </summary>
    internal static void RejectDuplicateProperties(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            HashSet<string> names = new(StringComparer.Ordinal);
            foreach (JsonProperty property in element.EnumerateObject())
            {
                if (!names.Add(property.Name))
                {
                    Fail("A resposta ADV contém campos duplicados.");
                }

                RejectDuplicateProperties(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in element.EnumerateArray())
            {
                RejectDuplicateProperties(item);
            }
        }
    }

    /// <summary>
    /// Each alias that is present must be an array, and its messages are appended in alias order.
    /// With neither alias present, the result is an empty list.
    /// </summary>
    private static IReadOnlyList<AdvMessage> Messages(JsonElement owner, params string[] aliases)
    {
        List<AdvMessage> messages = new();
        foreach (string alias in aliases)
        {
            if (!owner.TryGetProperty(alias, out JsonElement value))
            {
                continue;
            }

            if (value.ValueKind != JsonValueKind.Array)
            {
                Fail($"{alias} deve ser uma lista de mensagens.");
            }

            foreach (JsonElement item in value.EnumerateArray())
            {
                string severity = RequiredString(item, "severity");
                // Only the single letters "I" and "F" are accepted, compared ordinally.
                if (severity != "I" && severity != "F")
                {
                    Fail("Gravidade de mensagem ADV desconhecida.");
                }

                messages.Add(new AdvMessage(RequiredString(item, "code"),
                    RequiredString(item, "description"), severity));
            }
        }

        return messages.AsReadOnly();
    }

    /// <summary>
    /// An amount is an object with "value" and "currency". Absent or JSON null gives null, which
    /// differs from a zero amount.
    /// </summary>
    private static AdvAmount? Amount(JsonElement owner, string name)
    {
        if (!owner.TryGetProperty(name, out JsonElement value)
            || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        if (value.ValueKind != JsonValueKind.Object)
        {
            Fail($"Montante ADV inválido: {name}.");
        }

        decimal amount = RequiredNumber(value, "value");
        string currency = RequiredString(value, "currency");
        // Rounding to 12 places rejects values carrying more decimals than that.
        if (amount < 0m || amount >= 10000000000m
            || decimal.Round(amount, 12) != amount)
        {
            Fail($"Montante ADV fora dos limites: {name}.");
        }

        // The comparison is ordinal, so "eur" is rejected.
        if (!new[] { "AOA", "EUR", "USD", "NAD", "ZAR" }.Contains(currency, StringComparer.Ordinal))
        {
            Fail("Moeda ADV desconhecida.");
        }

        return new AdvAmount(amount, currency);
    }

    private static JsonElement RequiredObject(JsonElement owner, string name)
    {
        if (!owner.TryGetProperty(name, out JsonElement value)
            || value.ValueKind != JsonValueKind.Object)
        {
            Fail($"Objecto ADV em falta: {name}.");
        }

        return value;
    }

    private static string Identifier(JsonElement owner, string name)
    {
        if (!owner.TryGetProperty(name, out JsonElement value))
        {
            Fail($"Identificador ADV em falta: {name}.");
        }

        // Numeric ids are accepted only as whole 64-bit integers and become invariant strings, so
        // 42 and "42" compare equal.
        string? result = value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out long number)
                ? number.ToString(CultureInfo.InvariantCulture)
                : null;
        // The largest 64-bit integer has 19 digits, so numeric identifiers always fit the
        // 30-character limit. Unlike OptionalString, this rejects every control character,
        // including line breaks.
        if (string.IsNullOrWhiteSpace(result) || result.Length > 30
            || result.Any(char.IsControl))
        {
            Fail($"Identificador ADV inválido: {name}.");
        }

        return result;
    }

    /// <summary>
    /// Missing, null, empty and whitespace-only values all fail with the same "missing" message. A
    /// non-string value fails earlier inside OptionalString with its own message.
    /// </summary>
    private static string RequiredString(JsonElement owner, string name)
    {
        string? value = OptionalString(owner, name);
        if (string.IsNullOrWhiteSpace(value))
        {
            Fail($"Campo ADV obrigatório em falta: {name}.");
        }

        return value;
    }

    /// <summary>
    /// Returns null only for an absent or JSON-null property. An empty string comes back as empty,
    /// so callers that need content must use RequiredString.
    /// </summary>
    private static string? OptionalString(JsonElement owner, string name)
    {
        if (!owner.TryGetProperty(name, out JsonElement value)
            || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        if (value.ValueKind != JsonValueKind.String)
        {
            Fail($"Campo ADV não textual: {name}.");
        }

        string? result = value.GetString();
        // Newline and carriage return are allowed, so multi-line messages pass while other control
        // characters fail.
        if (result?.Length > 4000
            || result?.Any(c => char.IsControl(c) && c != '\n' && c != '\r') == true)
        {
            Fail($"Campo ADV inválido: {name}.");
        }

        return result;
    }

    /// <summary>
    /// A number sent as a string, such as "5", fails here because only the Number kind is accepted.
    /// The exception is thrown directly, but it has the same type that Fail raises.
    /// </summary>
    private static decimal RequiredNumber(JsonElement owner, string name)
    {
        // TryGetDecimal fails on numbers outside the decimal range, which is reported as an
        // invalid field.
        if (!owner.TryGetProperty(name, out JsonElement value)
            || value.ValueKind != JsonValueKind.Number
            || !value.TryGetDecimal(out decimal result))
        {
            throw new AdvProtocolException($"Campo numérico ADV inválido ou ausente: {name}.");
        }

        return result;
    }

    /// <summary>
    /// Always throws; the compiler still needs the value returns that follow each call.
    /// </summary>
    private static void Fail(string message)
    {
        throw new AdvProtocolException(message);
    }
}
