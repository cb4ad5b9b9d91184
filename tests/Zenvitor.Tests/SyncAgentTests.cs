using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.Tests;

/// <summary>The sync agent check against the agent stand-in (stubs/sync-agent) and its status file.</summary>
public class SyncAgentTests
{
    /// <summary>
    /// A fresh GUID directory per test instance keeps the status files of parallel tests apart;
    /// nothing creates the directory here.
    /// </summary>
    private readonly string _status = Path.Combine(Path.GetTempPath(), "zenvitor-sync-" + Guid.NewGuid().ToString("N"), "estado.json");

    public SyncAgentTests()
    {
        Environment.SetEnvironmentVariable("ZENVITOR_SYNC_STATUS", _status);
        Environment.SetEnvironmentVariable("ZENVITOR_SYNC_AGENT", Path.Combine(StandIns.Root, "stubs", "sync-agent", "sync-agent"));
    }

    private static SyncAgentCompanyCheck WaitFor(SyncAgentCompanyState state)
    {
        var check = SyncAgentCompanyGuard.Check(1);
        // Makes up to 50 further checks 100 ms apart, about five seconds. It returns the last
        // check even if the state never arrived, so the assertion shows what was seen.
        for (int attempt = 0; attempt < 50 && check.State != state; attempt++, Thread.Sleep(100)) check = SyncAgentCompanyGuard.Check(1);
        return check;
    }

    [Fact]
    public void StartedAgentServesTheCompanyUntilStopped()
    {
        Assert.Equal(SyncAgentCompanyState.AgentStopped, SyncAgentCompanyGuard.Check(1).State);
        SyncAgentCompanyGuard.StartCompanyInstance(1, "POS Farmácia");
        var running = WaitFor(SyncAgentCompanyState.Matching);
        Assert.True(running.IsMatching, running.Message);
        Assert.Equal((1, true), (running.RunningCompanyId, running.AgentState is "Running" or "Idle"));
        // The agent runs company 1, so checking company 2 must report a mismatch.
        Assert.Equal(SyncAgentCompanyState.CompanyMismatch, SyncAgentCompanyGuard.Check(2).State);

        // Takes the agent's process id from the status file; sending it SIGTERM through kill needs
        // a Unix-like host.
        int agent = int.Parse(Regex.Match(File.ReadAllText(_status), @"""processId"":(\d+)").Groups[1].Value);
        Process.Start("kill", $"-TERM {agent}")!.WaitForExit();
        var stopped = WaitFor(SyncAgentCompanyState.AgentStopped);
        Assert.Equal((SyncAgentCompanyState.AgentStopped, "Stopped"), (stopped.State, stopped.AgentState));
    }

    /// <summary>
    /// The rows are a well-formed status with a long-past timestamp, one with no companyId, and
    /// truncated JSON.
    /// </summary>
    [Theory]
    [InlineData("{\"companyId\":1,\"state\":\"Idle\",\"updatedAtUtc\":\"2020-01-01T10:00:00Z\"}", SyncAgentCompanyState.Stale)]
    [InlineData("{\"state\":\"Running\",\"updatedAtUtc\":\"2020-01-01T10:00:00Z\"}", SyncAgentCompanyState.Invalid)]
    [InlineData("{\"companyId\":1,", SyncAgentCompanyState.Invalid)]
    public void StatusThatCannotBeTrustedIsReported(string status, SyncAgentCompanyState expected)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_status)!);
        File.WriteAllText(_status, status);
        var check = SyncAgentCompanyGuard.Check(1);
        Assert.Equal((expected, false), (check.State, check.IsMatching));
    }
}
