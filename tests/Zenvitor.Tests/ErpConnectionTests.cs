/*
 * Checks how the ERP company settings file is read, and how ODBC connections and operator sign-in
 * behave. Each test starts from a fresh database and companies file made by
 * ErpTestDatabase.Create. The tests join the ERP collection because Create sets a process-wide
 * environment variable.
 */
using System.Data.Odbc;
using Xunit;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.Tests;

[Collection(ErpTestDatabase.Collection)]
public class ErpConnectionTests
{
    [Fact]
    public void CompaniesComeFromTheSettingsFile()
    {
        // The extra section adds company 2, with its own absolute database path and warehouse 3.
        // Because activa=1 still names company 1, company 1 stays active. With no posto line no
        // till company is configured, and an unknown id such as 9 is refused.
        var active = ErpTestDatabase.Create("[2]\nnome=Farmácia do Bairro\nbase_dados=/dados/bairro.mdb\narmazem=3\n");
        Assert.Equal("Farmácia Central", active.DisplayName);
        Assert.Equal([1, 2], ZenvitorErpConfiguration.ReadConfiguredCompanies().Select(company => company.Id));
        Assert.Null(ZenvitorErpConfiguration.ReadPosCompanyConfiguration());
        var second = ZenvitorErpConfiguration.Load(2);
        Assert.Equal(3, second.WarehouseId);
        Assert.EndsWith("Dbq=/dados/bairro.mdb", second.ErpConnectionString);
        Assert.Throws<InvalidOperationException>(() => ZenvitorErpConfiguration.Load(9));
    }

    [Fact]
    public void TillCompanyOverridesTheActiveOne()
    {
        ErpTestDatabase.Create("[2]\nnome=Farmácia do Bairro\nbase_dados=erp.mdb\n");
        // Prepending posto=2 makes company 2 the till's company. The test still expects warehouse
        // 1 for it, although its section has no armazem line.
        File.WriteAllText(ZenvitorErpConfiguration.SettingsPath,
            "posto=2\n" + File.ReadAllText(ZenvitorErpConfiguration.SettingsPath));
        var till = ZenvitorErpConfiguration.ReadPosCompanyConfiguration()!;
        Assert.Equal(new ZenvitorErpCompany(2, "Farmácia do Bairro"), till);
        Assert.Equal(1, ZenvitorErpConfiguration.LoadConfigured(till).WarehouseId);
    }

    [Fact]
    public void DiagnosticAcceptsTheDatabaseAndTellsDriverFromFileProblems()
    {
        var configuration = ErpTestDatabase.Create();
        AccessOdbcDiagnostics.VerifyConnection(configuration);

        // Appending ".nao" points at a file that does not exist, so the check fails for a file
        // reason rather than a driver one. The next assert shows the check does not create that
        // file.
        var missingFile = Assert.ThrowsAny<Exception>(() =>
            AccessOdbcDiagnostics.VerifyConnection(configuration with { DatabasePath = configuration.DatabasePath + ".nao" }));
        Assert.False(AccessOdbcDiagnostics.IsDriverProblem(missingFile));
        Assert.False(File.Exists(configuration.DatabasePath + ".nao"));

        // What the driver manager reports when the Access driver is not installed.
        using OdbcConnection unregistered = new("Driver={Microsoft Access Driver (*.mdb)};Dbq=" + configuration.DatabasePath);
        Assert.True(AccessOdbcDiagnostics.IsDriverProblem(Assert.ThrowsAny<Exception>(() => unregistered.Open())));
        // An exception with an empty message still counts as a driver problem when its inner
        // exception is a DllNotFoundException.
        Assert.True(AccessOdbcDiagnostics.IsDriverProblem(new InvalidOperationException("", new DllNotFoundException())));
    }

    [Fact]
    public void ReadOnlyConnectionsRefuseWrites()
    {
        using OdbcConnection connection = AccessOdbcConnectionFactory.Open(ErpTestDatabase.Create(), true);
        using OdbcCommand command = new("UPDATE UTILIZADOR SET NOME='x'", connection);
        // The connection was opened with true, so the UPDATE must fail when it runs, with an
        // OdbcException.
        Assert.Throws<OdbcException>(() => command.ExecuteNonQuery());
    }

    [Fact]
    public void OperatorSignsInWithTheStoredPassword()
    {
        // The login "PAULO" matches the stored "paulo", so logins are matched regardless of case,
        // unlike the exact password match in the next test.
        var session = new AccessErpUserAuthenticator(ErpTestDatabase.Create()).Authenticate("PAULO", "chefe22");
        Assert.Equal(new ErpUserSession(4, "paulo", "Paulo Sebastião", 2, 4, "Chefe de caixa", 1, 1, "Farmácia Central")
            { CompanyId = 1 }, session);
        Assert.True(session.CanAccessReports);
        Assert.False(session.CanManageCatalog);
    }

    [Theory]
    [InlineData("paulo", "CHEFE22")] // passwords are compared exactly
    [InlineData("paulo", "")]
    [InlineData("rui", "antigo")] // does not use the POS
    [InlineData("sync", "servico")] // a service login, not a person
    [InlineData("ninguem", "1234")]
    public void SignInRefusesOtherCredentials(string login, string password)
    {
        var authenticator = new AccessErpUserAuthenticator(ErpTestDatabase.Create());
        Assert.Throws<UnauthorizedAccessException>(() => authenticator.Authenticate(login, password));
    }
}
