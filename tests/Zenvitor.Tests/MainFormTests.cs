using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using Zenvitor.PosGourmet.Core.Services;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosGourmet.WinForms;
using Zenvitor.PosMini.Core;
using Zenvitor.PosMini.Infrastructure;
using Zenvitor.PosMini.WinForms;

namespace Zenvitor.Tests;

/// <summary>
/// The till's main window built as Program builds it once the workstation licence check passes,
/// driven through its search box, keys and dialogs as a cashier (paulo, Chefe de caixa) uses it.
/// </summary>
[Collection(ErpTestDatabase.Collection)]
public class MainFormTests
{
    private readonly List<string> _messages = [];
    private readonly Queue<Action<Form>> _answers = new();
    private readonly HashSet<Form> _noticed = [], _answered = [];

    /// <summary>
    /// Answers each modal dialog once, a tick after it shows: message and confirmation boxes with
    /// their accept button (their text is kept), the job's own dialogs with the next queued answer.
    /// </summary>
    private void Answer(object? sender, EventArgs e)
    {
        foreach (var form in Application.OpenForms.Cast<Form>().Where(form => form.Modal && form.Visible).ToList())
        {
            if (_noticed.Add(form) || !_answered.Add(form)) continue;
            form.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (form.GetType() != typeof(Form)) _answers.Dequeue()(form);
                    else
                    {
                        _messages.Add(SharedUiTests.All(form).OfType<Label>().First().Text);
                        ((Button)form.AcceptButton).PerformClick();
                    }
                }
                catch (Exception exception) { _messages.Add($"{form.Text}: {exception.Message}"); form.Close(); }
            }));
        }
    }

    private static void Press(Control control, Keys keys) =>
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(control, [new KeyEventArgs(keys)]);

    private static void Click(Form form, string text) =>
        SharedUiTests.All(form).OfType<Button>().First(button => button.Text.StartsWith(text)).PerformClick();

    private static void Supervisor(Form form, string name, string password)
    {
        Click(form, name);
        SharedUiTests.All(form).OfType<TextBox>().Single(box => box.UseSystemPasswordChar).Text = password;
        Click(form, "AUTORIZAR");
    }

    [Fact]
    public void TheTillSellsThroughItsSearchKeysAndDialogs()
    {
        string? data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // PharmacyPaths keeps the till's sales, audit and withdrawals under the user's data folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zenvitor-" + Guid.NewGuid().ToString("N"))).FullName);
        var culture = Thread.CurrentThread.CurrentCulture;
        // As Program.Main sets it.
        Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.GetCultureInfo("pt-PT");
        try { Sell(); }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", data); Thread.CurrentThread.CurrentCulture = culture; }
    }

    private void Sell()
    {
        var configuration = ErpTestDatabase.Create();
        var session = new AccessErpUserAuthenticator(configuration).Authenticate("paulo", "chefe22");
        var settingsStore = new PharmacySettingsStore();
        var settings = settingsStore.Load();
        var sale = new MiniSaleService(new PosService(PharmacyComposition.CreateRepository(configuration, session)), settings, -20001);
        var permissionReader = new AccessErpPosPermissionReader(configuration);
        var settingsManager = new AccessErpPosSettingsManager(configuration);
        var fiscalWriter = new AccessErpFiscalDocumentWriter(configuration);
        fiscalWriter.ValidateReadiness();
        var lines = new AccessErpMiniLinePermissionReader(configuration, settings.LinePermissionDocumentId);
        var withdrawals = new CashWithdrawalService(new JsonCashWithdrawalStore(1, PharmacyPaths.CompanyFile(1, "sangrias.json")));
        var participationStore = new EncryptedParticipationConfigurationStore(1, PharmacyPaths.Root);
        using var main = new MainForm(configuration, session, sale, settings, settingsStore, new AccessErpOperationsManager(configuration),
            new AccessErpCustomerManager(configuration), fiscalWriter,
            new SupervisorAuthorizationService(new ErpSupervisorCredentialValidator(configuration),
                new JsonAuthorizationAuditStore(PharmacyPaths.CompanyFile(1, "authorization-audit.json")), lines),
            lines, withdrawals, new AccessErpReportReader(configuration), new AccessErpExtraReportReader(configuration),
            new AccessErpProductManager(configuration), new AccessErpCatalogReader(configuration, session, false), settingsManager,
            new AccessErpPriceListManager(configuration), new ZenvitorWhatsAppService(configuration), new AccessErpCreditNoteManager(configuration),
            new AccessErpDocumentOperationsManager(configuration), new AccessErpHotelReader(configuration), new CustomerDisplaySettingsManager(1),
            permissionReader, permissionReader.Read(session), new OnlineOrderManager(configuration, settingsManager.Read().OnlineOrdering),
            new AccessErpOnlineOrderStockReader(configuration), participationStore,
            new ParticipationService(participationStore, [new ManualParticipationProvider(), new GenericRestParticipationProvider()]));
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += Answer;
        timer.Start();
        main.Show();
        // Xvfb has no window manager to maximize the window: it gets the screen as one would.
        main.WindowState = FormWindowState.Normal;
        main.Bounds = Screen.PrimaryScreen.Bounds;
        Application.DoEvents();
        var search = SharedUiTests.Find<TextBox>(main, "Pesquisa de medicamentos e artigos");
        void Search(string text) { search.Text = text; Press(search, Keys.Enter); }

        // A scanned barcode: the first sale of the day opens the shift, with a float for the withdrawal.
        _answers.Enqueue(form => { SharedUiTests.All(form).OfType<NumericUpDown>().Single().Value = 5000m; Click(form, "ABRIR"); });
        Search("5601234000011");
        // A name: the single partial match is confirmed, then its quantity typed on the keypad (F6).
        Search("ibuprofeno");
        _answers.Enqueue(form => { Click(form, "3"); Click(form, "OK"); });
        Press(main, Keys.F6);
        // A 10% discount, which a Chefe de caixa may not give: Marta (Gerência) approves it.
        _answers.Enqueue(form => { SharedUiTests.All(form).OfType<NumericUpDown>().Single().Value = 10m; Click(form, "CONFIRMAR"); });
        _answers.Enqueue(form => Supervisor(form, "Marta Lopes", "gerente1"));
        Press(main, Keys.Control | Keys.F10);
        // The customer (F2), looked up by name.
        _answers.Enqueue(form =>
        {
            SharedUiTests.All(form).OfType<TextBox>().Single().Text = "Maria";
            Click(form, "PESQUISAR");
            SharedUiTests.All(form).OfType<ListBox>().Single().SelectedIndex = 0;
            Click(form, "SELECCIONAR");
        });
        Press(main, Keys.F2);

        var account = sale.CurrentAccount!;
        Assert.Equal(["Paracetamol 500 mg comprimidos 1 0", "Ibuprofeno 400 mg comprimidos 3 10"],
            account.Lines.Select(line => $"{line.Description} {line.Quantity:0.###} {line.DiscountPercent:0.##}"));
        Assert.Equal((4225m, "Maria da Conceição Neto"), (account.Total, account.CustomerName));

        // Suspended (F8) and resumed (F9) whole.
        Press(main, Keys.F8);
        Assert.Null(sale.CurrentAccount);
        _answers.Enqueue(form => { SharedUiTests.All(form).OfType<ListBox>().Single().SelectedIndex = 0; Click(form, "RECUPERAR"); });
        Press(main, Keys.F9);
        Assert.Equal((account.Id, 4225m), (sale.CurrentAccount!.Id, sale.CurrentAccount.Total));
        Application.DoEvents();
        if (Environment.GetEnvironmentVariable("ZENVITOR_SCREENSHOTS") is { Length: > 0 } shots)
        {
            using var shot = new Bitmap(main.Width, main.Height);
            using (var graphics = Graphics.FromImage(shot)) graphics.CopyFromScreen(main.Location, Point.Empty, main.Size);
            shot.Save(Path.Combine(Directory.CreateDirectory(shots).FullName, "main.png"));
        }

        // A cash withdrawal (Ctrl+W), confirmed and approved by a supervisor.
        _answers.Enqueue(form =>
        {
            SharedUiTests.All(form).OfType<NumericUpDown>().Single().Value = 1000m;
            SharedUiTests.All(form).OfType<TextBox>().Single(box => box.Multiline).Text = "Depósito no banco";
            Click(form, "✓  REGISTAR SANGRIA");
        });
        _answers.Enqueue(form => Supervisor(form, "Marta Lopes", "gerente1"));
        Press(main, Keys.Control | Keys.W);
        var withdrawal = Assert.Single(withdrawals.ReadAll());
        Assert.Equal((1000m, "Depósito no banco", "marta"), (withdrawal.Amount, withdrawal.Reason, withdrawal.Supervisor?.LoginName));

        // Closing (F12): paid in cash, then the licence check refuses on the stand-in ERP.
        PaymentDialog? payment = null;
        _answers.Enqueue(form =>
        {
            payment = (PaymentDialog)form;
            SharedUiTests.Find<NumericUpDown>(form, sale.PaymentMethods[0].DisplayName).Value = 5000m;
            Click(form, "CONFIRMAR");
        });
        Press(main, Keys.F12);
        Assert.NotNull(sale.CurrentAccount);

        // Behind that check, the sale's document as CloseSale issues it from the payment's request.
        var request = payment!.Request!;
        var issued = fiscalWriter.Issue(account, request, sale.SalesDocumentTypes.Single(type => type.Id == request.SalesDocumentTypeId), FiscalDocumentTests.Counter, session);
        sale.FinishLocal(request);
        var document = new AccessErpReportReader(configuration).ReadDocument(issued.DocumentId);
        Assert.Equal((issued.DocumentNumber, "Maria da Conceição Neto", 4225m, 5000m, 775m), (document.Number, document.CustomerName, document.Total, document.Paid + document.Change, document.Change));
        Assert.Equal([1m, 3m], document.Lines.Select(line => line.Quantity));

        Application.DoEvents();
        Assert.Empty(_answers);
        Assert.Equal([
            "Adicionar «Ibuprofeno 400 mg comprimidos»?",
            $"Confirmar a sangria de {1000m:N2} Kz?\n\nMotivo: Depósito no banco",
            "Sangria",
            "A licença do Zenvitor ERP não permite fechar documentos neste posto. Contacte o suporte Zenvitor."],
            _messages.Select(text => text.StartsWith("Sangria ") ? "Sangria" : text));
        main.Close();
    }
}
