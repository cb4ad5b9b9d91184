using System.Text.Json;
using Zenvitor.PosMini.Core;

namespace Zenvitor.PosMini.Infrastructure;

/// <summary>Every supervisor authorisation attempt of a company, in a local JSON file.</summary>
public sealed class JsonAuthorizationAuditStore(string path) : IAuthorizationAuditStore
{
    public void Append(AuthorizationAudit audit) => LocalJsonFile.Update<List<AuthorizationAudit>>(path, entries => [.. entries ?? [], audit]);

    public IReadOnlyList<AuthorizationAudit> ReadAll() => LocalJsonFile.Read<List<AuthorizationAudit>>(path) ?? [];
}

/// <summary>A company's cash withdrawals, in a local JSON file stamped with the company id.</summary>
public sealed class JsonCashWithdrawalStore(int companyId, string path) : ICashWithdrawalStore
{
    public CashWithdrawalReceipt Record(CashWithdrawalRequest request)
    {
        CashWithdrawalReceipt receipt = new(Guid.NewGuid(), DateTime.Now, request.Amount, request.Reason, request.ShiftId,
            request.Requester, request.Supervisor, request.DocumentTypeId);
        LocalJsonFile.Update<Withdrawals>(path, file => new(companyId, [.. file?.Receipts ?? [], receipt]));
        return receipt;
    }

    public IReadOnlyList<CashWithdrawalReceipt> ReadAll() => LocalJsonFile.Read<Withdrawals>(path)?.Receipts ?? [];

    private sealed record Withdrawals(int CompanyId, List<CashWithdrawalReceipt> Receipts);
}

/// <summary>
/// Reads and rewrites a small local JSON file while holding it open exclusively, so two windows
/// of the till don't lose each other's entries.
/// </summary>
internal static class LocalJsonFile
{
    public static T? Read<T>(string path) where T : class
    {
        if (!File.Exists(path)) return null;
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return stream.Length == 0 ? null : JsonSerializer.Deserialize<T>(stream);
    }

    public static void Update<T>(string path, Func<T?, T> change) where T : class
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using FileStream stream = new(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        T updated = change(stream.Length == 0 ? null : JsonSerializer.Deserialize<T>(stream));
        stream.SetLength(0);
        JsonSerializer.Serialize(stream, updated);
    }
}
