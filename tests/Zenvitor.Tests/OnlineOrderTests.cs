using Xunit;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Core.Services;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosMini.Core;

namespace Zenvitor.Tests;

/// <summary>Online orders against the ordering API stand-in (stubs/online-orders) and the stand-in ERP.</summary>
[Collection(ErpTestDatabase.Collection)]
public class OnlineOrderTests
{
    private const string Key = "farmacia-central-online";

    private static OnlineOrderManager Manager(ZenvitorErpConfiguration configuration, string url, string key) =>
        new(configuration, new ErpOnlineOrderingSettings(true, url, key, 30));

    [Fact]
    public async Task EmployeeOrderOfTheShiftBecomesASuspendedSale()
    {
        var configuration = ErpTestDatabase.Create();
        string decisions = Path.Combine(Path.GetDirectoryName(configuration.DatabasePath)!, "decisions.jsonl");
        using var api = StandIns.Start("online-orders", "OnlineOrders", StandIns.FreePort(), Path.Combine(StandIns.Root, "stubs", "online-orders", "orders.json"), decisions);
        using var manager = Manager(configuration, api.Url, Key);
        var user = new AccessErpUserAuthenticator(configuration).Authenticate("marta", "gerente1");
        var shift = new AccessErpOperationsManager(configuration).OpenShift(user, 3, 0m);
        var repository = new ErpCatalogOverlayRepository(new JsonPosRepository(Path.Combine(Path.GetDirectoryName(configuration.DatabasePath)!, "vendas.json"), false),
            new AccessErpCatalogReader(configuration, user, false), [new Room { Id = -20001, Name = "POS Farmácia" }],
            [new DiningTable { Id = -20001, RoomId = -20001, RoomName = "POS Farmácia", Name = "Balcão" }]);
        var sale = new MiniSaleService(new PosService(repository), new MiniSettings(), -20001);

        // As MainForm's poll does: each pending employee order of the open shift is imported and accepted.
        var order = Assert.Single(await manager.RefreshAsync(shift.Id), value => value.Channel == OnlineOrderChannel.Employee);
        Assert.Equal(shift.Id, order.ShiftId);
        var account = sale.ImportEmployeeDraft(order, shift.Id, shift.RegisterTypeId, shift.RegisterName);
        await manager.RecordDecisionAsync(new(order.Id, order.Version, order.Lines.Select(line => line.Id).ToList(), [], 0,
            account.Id, order.OperatorId, order.OperatorName, DateTime.UtcNow));

        Assert.Null(sale.CurrentAccount);
        Assert.Equal([("MED-001", 2m), ("HIG-001", 1m)], sale.Resume(account.Id).Lines.Select(line => (line.Code, line.Quantity)));
        Assert.Equal((shift.Id, "Ana Domingos"), (account.ShiftId, account.OpenedByOperatorName));
        Assert.DoesNotContain(await manager.RefreshAsync(shift.Id), value => value.Id == order.Id);
        Assert.Contains(account.Id.ToString(), File.ReadAllText(decisions));
        // A decision on an order already decided is refused by the API.
        await Assert.ThrowsAsync<InvalidOperationException>(() => manager.RecordDecisionAsync(new(order.Id, order.Version, [], [], 0,
            account.Id, order.OperatorId, order.OperatorName, DateTime.UtcNow)));
    }

    [Fact]
    public async Task ApiHealthFollowsTheKeyAndTheServer()
    {
        var configuration = ErpTestDatabase.Create();
        using var api = StandIns.Start("online-orders", "OnlineOrders", StandIns.FreePort());
        async Task<OnlineApiHealthState> State(string url, string key)
        {
            using var manager = Manager(configuration, url, key);
            return (await manager.CheckApiHealthAsync()).State;
        }
        Assert.Equal(OnlineApiHealthState.Healthy, await State(api.Url, Key));
        Assert.Equal(OnlineApiHealthState.NoKey, await State(api.Url, " "));
        Assert.Equal(OnlineApiHealthState.Unauthorized, await State(api.Url, "chave-errada"));
        Assert.Equal(OnlineApiHealthState.Unavailable, await State($"http://127.0.0.1:{StandIns.FreePort()}/", Key));
        Assert.Equal(OnlineApiHealthState.Invalid, await State("127.0.0.1/encomendas", Key));
    }
}
