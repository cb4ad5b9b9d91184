/*
 * Starts the pharmacy till: it sets the pt-AO culture and theme, or runs only the ODBC check when
 * launched with the check arguments. It then builds the company list and loops through login and
 * the sales screen, so a logout returns to login instead of exiting. After each login it checks
 * the company's sync agent and loads settings, catalogue and permissions behind a wait overlay. It
 * then validates fiscal issuing behind a second overlay, builds the ERP-backed services and runs
 * the main form. Main returns 0 on cancel or a normal close and 1 on a startup error.
 */
using System.ComponentModel;
using System.Globalization;
using Zenvitor.PosGourmet.Core.Services;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosGourmet.WinForms;
using Zenvitor.PosMini.Core;
using Zenvitor.PosMini.Infrastructure;

namespace Zenvitor.PosMini.WinForms;

internal static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // Setting the defaults for new threads as well as the UI culture makes later pool threads
        // format numbers and dates with pt-AO too.
        var portugueseCulture = CultureInfo.GetCultureInfo("pt-PT");
        CultureInfo.DefaultThreadCurrentCulture = portugueseCulture;
        CultureInfo.DefaultThreadCurrentUICulture = portugueseCulture;
        ApplicationConfiguration.Initialize();
        // Product profiles are set before the saved theme preference is loaded and applied on the
        // next lines.
        Theme.UseProductProfile("POS Farmácia");
        AppDiagnostics.UseProductProfile("POS Farmácia");
        TextTicketLayout.UseOperationalUnitLabel("Venda");
        Theme.LoadPreference();
        Theme.PrepareApplication();
        // The ODBC check runs before any ERP configuration is read or any form is shown, and its
        // exit code ends the process.
        if (RunOdbcDiagnostic(args) is { } diagnosticExitCode)
            return diagnosticExitCode;
        try
        {
            // The icon may be null and is only assigned when present. The using declaration
            // disposes it once Main returns, after every form has closed.
            using var applicationIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            // A till-specific company configuration, when present, overrides the globally active
            // one.
            var posConfiguration = ZenvitorErpConfiguration.ReadPosCompanyConfiguration();
            var activeConfiguration = posConfiguration == null
                ? ZenvitorErpConfiguration.LoadActive()
                : ZenvitorErpConfiguration.LoadConfigured(posConfiguration);
            // Negative ids are dropped. The active company is appended if it is not listed, so the
            // login list always contains it.
            var configuredCompanies = ZenvitorErpConfiguration.ReadConfiguredCompanies()
                .Where(company => company.Id >= 0)
                .ToList();
            if (configuredCompanies.All(company => company.Id != activeConfiguration.CompanyId))
                configuredCompanies.Add(new ZenvitorErpCompany(
                    activeConfiguration.CompanyId,
                    activeConfiguration.DisplayName));
            // The active company comes first, then the others by name (case-insensitive, current
            // culture), then by id. Example: active 3 with {1 "Beta", 2 "alfa"} gives 3, 2 "alfa",
            // 1 "Beta".
            configuredCompanies = configuredCompanies
                .OrderBy(company => company.Id == activeConfiguration.CompanyId ? 0 : 1)
                .ThenBy(company => company.Name, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(company => company.Id)
                .ToList();
            if (configuredCompanies.Count == 0)
            {
                PosMessageBox.Show(
                    "Não existe uma empresa ERP válida configurada para este posto.\n\nConfigure a empresa no Zenvitor ERP ou reinstale o POS Farmácia com um número de empresa superior a zero.",
                    "Configuração da empresa",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return 1;
            }
            // The company preselected at login starts as the active one. After each login it
            // becomes the last chosen company, so a logout reopens login on it.
            var preselectedCompanyId = activeConfiguration.CompanyId;
            while (true)
            {
                // Settings are reloaded on every pass, so a theme change made at an earlier login
                // is honoured. The callback saves each toggle at once.
                var loginThemeStore = new PharmacySettingsStore();
                var loginSettings = loginThemeStore.Load();
                Theme.SetRuntimeMode(loginSettings.ThemeMode == Zenvitor.PosMini.Core.PosThemeMode.Dark);
                using var login = new LoginForm(
                    configuredCompanies,
                    preselectedCompanyId,
                    "POS FARMÁCIA",
                    dark =>
                    {
                        loginSettings.ThemeMode = dark
                            ? Zenvitor.PosMini.Core.PosThemeMode.Dark
                            : Zenvitor.PosMini.Core.PosThemeMode.Light;
                        loginThemeStore.Save(loginSettings);
                    });
                if (applicationIcon != null)
                    login.Icon = applicationIcon;
                // Cancelling, or a login without both configuration and session, ends the app with
                // 0.
                if (login.ShowDialog() != DialogResult.OK || login.Configuration == null || login.Session == null)
                    return 0;
                var configuration = login.Configuration;
                var session = login.Session;
                preselectedCompanyId = configuration.CompanyId;
                // The wait overlays are placed on the monitor that showed the login window.
                var startupScreenBounds = Screen.FromRectangle(login.Bounds).Bounds;
                // This runs before the catalogue loads. Startup continues whatever the user
                // answers or whatever failure is reported.
                EnsureCompanySync(configuration.CompanyId);
                (PharmacySettingsStore settingsStore, Zenvitor.PosMini.Core.MiniSettings settings, Zenvitor.PosMini.Core.MiniSaleService service, Zenvitor.PosGourmet.Infrastructure.AccessErpCatalogReader catalog, Zenvitor.PosGourmet.Infrastructure.AccessErpPosPermissionReader permissionReader, Zenvitor.PosGourmet.Infrastructure.ErpPosPermissionMap initialPermissions) = PosWaitOverlay.RunStartup(
                    startupScreenBounds,
                    "A carregar artigos e dados da empresa…",
                    () =>
                    {
                        // A fresh store instance is read here, so it picks up any theme choice
                        // saved during login.
                        var localStore = new PharmacySettingsStore();
                        var localSettings = localStore.Load();
                        var repository = PharmacyComposition.CreateRepository(configuration, session);
                        var localCatalog = new AccessErpCatalogReader(configuration, session, false);
                        var localPermissions = new AccessErpPosPermissionReader(configuration);
                        // Permissions are read once for this session and handed to the main form
                        // as its starting map.
                        return (
                            localStore,
                            localSettings,
                            new MiniSaleService(new PosService(repository), localSettings, MiniErpComposition.VirtualTableId),
                            localCatalog,
                            localPermissions,
                            localPermissions.Read(session));
                    });
                var operations = new AccessErpOperationsManager(configuration);
                var reportReader = new AccessErpReportReader(configuration);
                var extraReportReader = new AccessErpExtraReportReader(configuration);
                var productManager = new AccessErpProductManager(configuration);
                var settingsManager = new AccessErpPosSettingsManager(configuration);
                // Reading the POS settings here queries the ERP on the UI thread, outside the
                // overlay.
                var onlineOrders = new OnlineOrderManager(
                    configuration,
                    settingsManager.Read().OnlineOrdering);
                var onlineOrderStock = new AccessErpOnlineOrderStockReader(configuration);
                var customers = new AccessErpCustomerManager(configuration);
                var whatsApp = new ZenvitorWhatsAppService(configuration);
                var creditNotes = new AccessErpCreditNoteManager(configuration);
                var documentOperations = new AccessErpDocumentOperationsManager(configuration);
                var hotelReader = new AccessErpHotelReader(configuration);
                var fiscalWriter = new AccessErpFiscalDocumentWriter(configuration);
                // The true result only satisfies the overlay's value-returning signature. An
                // exception escaping here lands in the outer catch, which logs it and exits with
                // 1.
                PosWaitOverlay.RunStartup(
                    startupScreenBounds,
                    "A validar a emissão fiscal do ERP…",
                    () =>
                    {
                        var licenses = new AccessErpLicenseValidator(configuration);
                        // The workstation is registered before fiscal readiness is checked.
                        licenses.EnsureCurrentWorkstationRegistered();
                        fiscalWriter.ValidateReadiness();
                        return true;
                    });
                var customerDisplaySettingsManager = new CustomerDisplaySettingsManager(
                    configuration.CompanyId);
                // The document id comes from the settings loaded at startup.
                var lineAuthorizationEligibility = new AccessErpMiniLinePermissionReader(
                    configuration,
                    settings.LinePermissionDocumentId);
                // Supervisor approval combines ERP credential checks, a per-company JSON audit
                // file and line eligibility. The same eligibility reader is also passed to the
                // main form.
                var supervisorAuthorization = new SupervisorAuthorizationService(
                    new ErpSupervisorCredentialValidator(configuration),
                    new JsonAuthorizationAuditStore(
                        PharmacyPaths.CompanyFile(
                            configuration.CompanyId,
                            "authorization-audit.json")),
                    lineAuthorizationEligibility);
                // Cash withdrawals are kept in a JSON file under the company's own folder.
                var cashWithdrawals = new CashWithdrawalService(
                    new JsonCashWithdrawalStore(
                        configuration.CompanyId,
                        PharmacyPaths.CompanyFile(configuration.CompanyId, "sangrias.json")));
                var priceLists = new AccessErpPriceListManager(configuration);
                // The same participation store is used by the service and handed directly to the
                // main form.
                var participationStore = new EncryptedParticipationConfigurationStore(
                    configuration.CompanyId,
                    PharmacyPaths.Root);
                var participations = new ParticipationService(
                    participationStore,
                    new IParticipationProvider[]
                    {
                        new ManualParticipationProvider(),
                        new GenericRestParticipationProvider()
                    });
                // The using declaration disposes the form at the end of each pass, before the next
                // login starts.
                using var screen = new MainForm(
                    configuration,
                    session,
                    service,
                    settings,
                    settingsStore,
                    operations,
                    customers,
                    fiscalWriter,
                    supervisorAuthorization,
                    lineAuthorizationEligibility,
                    cashWithdrawals,
                    reportReader,
                    extraReportReader,
                    productManager,
                    catalog,
                    settingsManager,
                    priceLists,
                    whatsApp,
                    creditNotes,
                    documentOperations,
                    hotelReader,
                    customerDisplaySettingsManager,
                    permissionReader,
                    initialPermissions,
                    onlineOrders,
                    onlineOrderStock,
                    participationStore,
                    participations);
                if (applicationIcon != null)
                    screen.Icon = applicationIcon;
                // This blocks until the main form closes.
                Application.Run(screen);
                // Only an explicit logout repeats the loop. Any other close ends the app with 0.
                if (!screen.LogoutRequested)
                    return 0;
            }
        }
        catch (Exception ex)
        {
            // Any startup failure is logged and shown, then the app exits with 1. Login and the
            // sales screen are not retried.
            AppDiagnostics.Log(ex, "Arranque do POS Farmácia");
            PosMessageBox.Show(
                ex.Message,
                "Zenvitor POS Farmácia",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>
    /// Returns null unless the arguments are exactly the check flag (any case) and a company id.
    /// Otherwise it returns 0 when the connection succeeds, 4 for a driver problem, 5 for a bad id
    /// or any other failure, and 6 for a timeout.
    /// </summary>
    private static int? RunOdbcDiagnostic(IReadOnlyList<string> args)
    {
        // Any other argument count or flag falls through to normal startup.
        if (args.Count != 2
            || !args[0].Equals("--check-odbc-company", StringComparison.OrdinalIgnoreCase))
            return null;
        // The id is parsed culture-invariantly so the pt-AO default culture cannot change it.
        // Example: "-1" or "abc" returns 5.
        if (!int.TryParse(
                args[1],
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var companyId)
            || companyId < 0)
            return 5;
        try
        {
            // Loading the configuration and verifying the connection run on a pool thread, so the
            // wait below can time out.
            var diagnostic = Task.Run(() =>
                AccessOdbcDiagnostics.VerifyConnection(
                    ZenvitorErpConfiguration.Load(companyId)));
            // After 15 seconds the check reports 6 even if the task is still running. Returning
            // from Main ends the process with it.
            if (!diagnostic.Wait(TimeSpan.FromSeconds(15)))
                return 6;
            // Rethrows a failure from the task as its original exception rather than an
            // AggregateException, so the catch can classify it.
            diagnostic.GetAwaiter().GetResult();
            return 0;
        }
        catch (Exception ex)
        {
            return AccessOdbcDiagnostics.IsDriverProblem(ex) ? 4 : 5;
        }
    }

    /// <summary>
    /// Returns at once when the sync agent already serves this company. Otherwise it offers to
    /// start an instance for it, and a failed start only warns, so login continues and the till can
    /// work locally.
    /// </summary>
    private static void EnsureCompanySync(int companyId)
    {
        var companyCheck = SyncAgentCompanyGuard.Check(companyId);
        if (companyCheck.IsMatching)
            return;

        var question = companyCheck.Message
            + $"\n\nDeseja abrir uma instância do sincronizador configurada para a empresa {companyId}?";
        var result = PosMessageBox.Show(
            question,
            "Sincronizador da empresa",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);
        // Declining leaves the mismatch in place and lets startup go on.
        if (result != DialogResult.Yes)
            return;

        try
        {
            SyncAgentCompanyGuard.StartCompanyInstance(companyId, "POS Farmácia");
        }
        catch (UnauthorizedAccessException ex)
        {
            // A permission refusal is a warning, because the till remains usable.
            AppDiagnostics.Log(ex, "Arranque do Sync da empresa no POS Farmácia");
            PosMessageBox.Show(
                "O sincronizador não foi iniciado porque a conta Windows não tem permissão para o executar.\n\nO POS Farmácia continua disponível para trabalhar localmente; inicie o serviço Sync como serviço do Windows ou peça ao administrador para o instalar correctamente.",
                "Sincronizador da empresa",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 5)
        {
            // Win32 error 5 is access denied, so it gets the same warning treatment as the
            // permission case above.
            AppDiagnostics.Log(ex, "Arranque do Sync da empresa no POS Farmácia");
            PosMessageBox.Show(
                "O sincronizador não foi iniciado porque o Windows recusou o acesso.\n\nO POS Farmácia continua disponível para trabalhar localmente; confirme a instalação do serviço Sync com o administrador.",
                "Sincronizador da empresa",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            // Any other failure is shown as an error with its message, but it is still swallowed
            // so startup continues.
            AppDiagnostics.Log(ex, "Arranque do Sync da empresa no POS Farmácia");
            PosMessageBox.Show(
                "Não foi possível iniciar o sincronizador.\n\n" + ex.Message,
                "Sincronizador da empresa",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }
}
