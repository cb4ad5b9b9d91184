using System.Diagnostics;
using System.Text.Json;

namespace Zenvitor.PosGourmet.Infrastructure;

public enum SyncAgentCompanyState { Matching, CompanyMismatch, AgentStopped, Stale, Invalid, Error }

/// <summary>What the sync agent's status says: the company it serves, its own state and when it last wrote.</summary>
public sealed record SyncAgentCompanyCheck(SyncAgentCompanyState State, string Message, string AgentState = "",
    int? RunningCompanyId = null, DateTime? UpdatedAtUtc = null)
{
    public bool IsMatching => State == SyncAgentCompanyState.Matching;
}

/// <summary>
/// Checks that the Zenvitor sync agent serves the till's company, from the status file the agent
/// rewrites while it runs ({"companyId", "state", "updatedAtUtc"}; state "Stopped" when it ends),
/// and starts an agent instance for a company. The status file is Zenvitor/Sync/estado.json under
/// the common application data folder and the agent Zenvitor/Sync/ZenvitorSync.exe under the
/// program files, unless ZENVITOR_SYNC_STATUS and ZENVITOR_SYNC_AGENT name others.
/// </summary>
public static class SyncAgentCompanyGuard
{
    /// <summary>The agent writes at least every minute; twice that without news means it hangs.</summary>
    private static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(2);

    private static string StatusPath => Environment.GetEnvironmentVariable("ZENVITOR_SYNC_STATUS") is { Length: > 0 } path ? path
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zenvitor", "Sync", "estado.json");

    private static string AgentPath => Environment.GetEnvironmentVariable("ZENVITOR_SYNC_AGENT") is { Length: > 0 } path ? path
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Zenvitor", "Sync", "ZenvitorSync.exe");

    public static SyncAgentCompanyCheck Check(int companyId)
    {
        try
        {
            if (!File.Exists(StatusPath)) return new(SyncAgentCompanyState.AgentStopped, "O sincronizador não está em execução.");
            using JsonDocument status = JsonDocument.Parse(File.ReadAllText(StatusPath));
            JsonElement root = status.RootElement;
            string state = root.TryGetProperty("state", out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
            if (!root.TryGetProperty("companyId", out value) || !value.TryGetInt32(out int running)
                || !root.TryGetProperty("updatedAtUtc", out value) || !value.TryGetDateTime(out DateTime updated))
                return new(SyncAgentCompanyState.Invalid, "O estado do sincronizador está incompleto.", state);
            updated = updated.ToUniversalTime();
            if (state.Equals("Stopped", StringComparison.OrdinalIgnoreCase))
                return new(SyncAgentCompanyState.AgentStopped, "O sincronizador está parado.", state, running, updated);
            if (DateTime.UtcNow - updated > StaleAfter)
                return new(SyncAgentCompanyState.Stale, $"O sincronizador não dá sinal desde {updated.ToLocalTime():dd/MM/yyyy HH:mm}.", state, running, updated);
            return running == companyId
                ? new(SyncAgentCompanyState.Matching, $"O sincronizador está activo para a empresa {companyId}.", state, running, updated)
                : new(SyncAgentCompanyState.CompanyMismatch, $"O sincronizador está a trabalhar para a empresa {running} e não para a empresa {companyId}.", state, running, updated);
        }
        catch (JsonException)
        {
            return new(SyncAgentCompanyState.Invalid, "O estado do sincronizador não é válido.");
        }
        catch (Exception exception)
        {
            return new(SyncAgentCompanyState.Error, "Não foi possível ler o estado do sincronizador: " + exception.Message);
        }
    }

    /// <summary>Starts the agent for the company; its status file then names that company.</summary>
    public static void StartCompanyInstance(int companyId, string product) =>
        Process.Start(new ProcessStartInfo(AgentPath, $"--company {companyId} --product \"{product}\"") { UseShellExecute = false })?.Dispose();
}
