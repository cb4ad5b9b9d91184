/*
 * Integration tests for online orders reaching the till. They run against the ERP test database
 * and a local orders API started for each test from a JSON orders file, which also records
 * decisions in a file beside the database. Till prepares the common setup: a manager login, an
 * open shift and a sale service over the ERP catalogue and one counter table. One test drives
 * OnlineOrderManager directly, another drives OnlineOrdersForm through a custom synchronisation
 * context, and the last checks the API health states.
 */
using System.Collections.Concurrent;
using System.Windows.Forms;
using Xunit;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Core.Services;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosGourmet.WinForms;
using Zenvitor.PosMini.Core;

namespace Zenvitor.Tests;

/// <summary>Online orders against the ordering API stand-in (stubs/online-orders) and the stand-in ERP.</summary>
[Collection(ErpTestDatabase.Collection)]
public class OnlineOrderTests
{
    /// <summary>
    /// The key the local API accepts; a different non-blank key is reported Unauthorized.
    /// </summary>
    private const string Key = "farmacia-central-online";

    /// <summary>
    /// Builds a manager with online ordering enabled for the given URL and key; each caller
    /// disposes it.
    /// </summary>
    private static OnlineOrderManager Manager(ZenvitorErpConfiguration configuration, string url, string key) =>
        new(configuration, new ErpOnlineOrderingSettings(true, url, key, 30));

    /// <summary>The stand-in ERP with a shift open, the ordering API stand-in and the till's sale over them.</summary>
    private static (ZenvitorErpConfiguration Configuration, StandIns.Server Api, ErpUserSession User, ErpShiftSummary Shift, MiniSaleService Sale) Till()
    {
        var configuration = ErpTestDatabase.Create();
        string folder = Path.GetDirectoryName(configuration.DatabasePath)!;
        // Decisions are written to decisions.jsonl in the database folder, which the first test
        // reads back to find the new account id.
        var api = StandIns.Start("online-orders", "OnlineOrders", StandIns.FreePort(), Path.Combine(StandIns.Root, "stubs", "online-orders", "orders.json"), Path.Combine(folder, "decisions.jsonl"));
        var user = new AccessErpUserAuthenticator(configuration).Authenticate("marta", "gerente1");
        var shift = new AccessErpOperationsManager(configuration).OpenShift(user, 3, 0m);
        // The room and table use id -20001, the same id given to MiniSaleService below.
        var repository = new ErpCatalogOverlayRepository(new JsonPosRepository(Path.Combine(folder, "vendas.json"), false),
            new AccessErpCatalogReader(configuration, user, false), [new Room { Id = -20001, Name = "POS Farmácia" }],
            [new DiningTable { Id = -20001, RoomId = -20001, RoomName = "POS Farmácia", Name = "Balcão" }]);
        return (configuration, api, user, shift, new MiniSaleService(new PosService(repository), new MiniSettings(), -20001));
    }

    [Fact]
    public async Task EmployeeOrderOfTheShiftBecomesASuspendedSale()
    {
        var (configuration, api, _, shift, sale) = Till();
        using var _api = api;
        using var manager = Manager(configuration, api.Url, Key);

        // As MainForm's poll does: each pending employee order of the open shift is imported and accepted.
        var order = Assert.Single(await manager.RefreshAsync(shift.Id), value => value.Channel == OnlineOrderChannel.Employee);
        Assert.Equal(shift.Id, order.ShiftId);
        // Importing parks the order as a suspended account: the sale has no current account
        // afterwards, and Resume brings its lines back.
        var account = sale.ImportEmployeeDraft(order, shift.Id, shift.RegisterTypeId, shift.RegisterName);
        // Accepts every order line and rejects none, and names the new account in the decision.
        await manager.RecordDecisionAsync(new(order.Id, order.Version, order.Lines.Select(line => line.Id).ToList(), [], 0,
            account.Id, order.OperatorId, order.OperatorName, DateTime.UtcNow));

        Assert.Null(sale.CurrentAccount);
        Assert.Equal([("MED-001", 2m), ("HIG-001", 1m)], sale.Resume(account.Id).Lines.Select(line => (line.Code, line.Quantity)));
        // The account keeps the shift and the order's operator, not the manager who opened the
        // shift.
        Assert.Equal((shift.Id, "Ana Domingos"), (account.ShiftId, account.OpenedByOperatorName));
        // Once decided, the order no longer appears in refresh results.
        Assert.DoesNotContain(await manager.RefreshAsync(shift.Id), value => value.Id == order.Id);
        Assert.Contains(account.Id.ToString(), File.ReadAllText(Path.Combine(Path.GetDirectoryName(configuration.DatabasePath)!, "decisions.jsonl")));
        // A decision on an order already decided is refused by the API.
        await Assert.ThrowsAsync<InvalidOperationException>(() => manager.RecordDecisionAsync(new(order.Id, order.Version, [], [], 0,
            account.Id, order.OperatorId, order.OperatorName, DateTime.UtcNow)));
    }

    [Fact]
    public void OrderAcceptedInTheListBecomesASuspendedSale()
    {
        var (configuration, api, user, shift, sale) = Till();
        using var _api = api;
        using var manager = Manager(configuration, api.Url, Key);
        using var form = new OnlineOrdersForm(manager, sale.BaseService, new AccessErpOperationsManager(configuration), new AccessErpPosSettingsManager(configuration),
            user, new AccessErpOnlineOrderStockReader(configuration), new ZenvitorWhatsAppService(configuration), true, -20001, OnlineOrderChannel.Employee);
        // The form is expected to hold exactly one grid and one button panel; Single fails the
        // test otherwise.
        var grid = form.Controls.OfType<DataGridView>().Single();
        // The test's own context is kept so that the finally block can restore it whatever
        // happens.
        var xunit = SynchronizationContext.Current;
        var loop = new Loop();
        SynchronizationContext.SetSynchronizationContext(loop);
        try
        {
            form.Show();
            // Waits until the form's asynchronous load has filled the grid.
            loop.Pump(() => grid.Rows.Count > 0);
            Assert.Equal(["EMP-1001"], grid.Rows.Cast<DataGridViewRow>().Select(row => (string)row.Cells[0].Value));
            // Clicking accept starts the import and decision asynchronously; the pump then waits
            // for the form to close with OK.
            form.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(button => button.Text == "ACEITAR").PerformClick();
            loop.Pump(() => form.DialogResult == DialogResult.OK);
        }
        finally { SynchronizationContext.SetSynchronizationContext(xunit); }

        // AcceptedAccountId is set by the accept path; the same lines and operator as in the
        // direct flow are expected.
        var account = sale.Resume(form.AcceptedAccountId!.Value);
        Assert.Equal([("MED-001", 2m), ("HIG-001", 1m)], account.Lines.Select(line => (line.Code, line.Quantity)));
        Assert.Equal((shift.Id, "Ana Domingos"), (account.ShiftId, account.OpenedByOperatorName));
    }

    /// <summary>
    /// Runs the form's awaits on the test's thread: Mono's WinForms context posts them to the UI
    /// thread it first marshalled for, which may be another test's.
    /// </summary>
    private sealed class Loop : SynchronizationContext
    {
        /// <summary>
        /// A concurrent queue is used because continuations can be posted from thread-pool threads
        /// while Pump drains the queue on the test thread.
        /// </summary>
        private readonly ConcurrentQueue<(SendOrPostCallback Callback, object? State)> _posted = new();

        /// <summary>
        /// Posting only queues the callback; nothing runs until Pump drains the queue.
        /// </summary>
        public override void Post(SendOrPostCallback callback, object? state) => _posted.Enqueue((callback, state));

        public void Pump(Func<bool> done)
        {
            // At most 500 rounds with a 20 ms sleep each, about ten seconds, before giving up.
            for (int attempt = 0; attempt < 500 && !done(); attempt++)
            {
                while (_posted.TryDequeue(out var work)) work.Callback(work.State);
                // Lets WinForms process pending window messages between rounds.
                Application.DoEvents();
                Thread.Sleep(20);
            }
            // Fails the test if the condition is still false after the last round.
            Assert.True(done());
        }
    }

    [Fact]
    public async Task ApiHealthFollowsTheKeyAndTheServer()
    {
        var configuration = ErpTestDatabase.Create();
        using var api = StandIns.Start("online-orders", "OnlineOrders", StandIns.FreePort());
        // Each check gets its own manager, which is disposed before the next check.
        async Task<OnlineApiHealthState> State(string url, string key)
        {
            using var manager = Manager(configuration, url, key);
            return (await manager.CheckApiHealthAsync()).State;
        }
        Assert.Equal(OnlineApiHealthState.Healthy, await State(api.Url, Key));
        Assert.Equal(OnlineApiHealthState.NoKey, await State(api.Url, " "));
        Assert.Equal(OnlineApiHealthState.Unauthorized, await State(api.Url, "chave-errada"));
        // A newly found free port with nothing listening is expected to report Unavailable; a URL
        // without a scheme is expected to report Invalid.
        Assert.Equal(OnlineApiHealthState.Unavailable, await State($"http://127.0.0.1:{StandIns.FreePort()}/", Key));
        Assert.Equal(OnlineApiHealthState.Invalid, await State("127.0.0.1/encomendas", Key));
    }
}
