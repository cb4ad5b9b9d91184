/*
 * Drives the till's main window end to end on the test thread, as a cashier would: keys go through
 * OnKeyDown, menu items are clicked, and a 50 ms timer answers every modal dialog. Each test
 * queues one answer per custom dialog, in the order those dialogs will open, before pressing the
 * key that opens the first one. The order matters because a modal dialog blocks the call that
 * showed it until it closes. Message and confirmation boxes are not queued: their text goes into
 * _messages, which the tests compare at the end. Open sets the data folder, culture, ERP database
 * and dispatch control, and Dispose puts the saved state back.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using Zenvitor.PosFarmacia.Adv;
using Zenvitor.PosGourmet.Core.Domain;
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
public class MainFormTests : IDisposable
{
    /// <summary>
    /// Texts of the message and confirmation boxes in the order they were shown, plus "title:
    /// error" for any answer that threw; tests assert on this list directly.
    /// </summary>
    private readonly List<string> _messages = [];
    /// <summary>
    /// One answer per dialog that is a Form subclass, taken first in, first out, so the queue order
    /// must match the order in which dialogs open, nested ones included.
    /// </summary>
    private readonly Queue<Action<Form>> _answers = new();
    /// <summary>
    /// _noticed holds the dialogs seen at least once and _answered those whose answer was posted;
    /// together they delay each answer by one tick and stop it being posted twice.
    /// </summary>
    private readonly HashSet<Form> _noticed = [], _answered = [];
    /// <summary>
    /// Ticks counted for each dialog since its answer was posted.
    /// </summary>
    private readonly Dictionary<Form, int> _lingering = [];

    /// <summary>
    /// Answers each modal dialog once, a tick after it shows: message and confirmation boxes with
    /// their accept button or by closing (their text is kept), the job's own dialogs with the next
    /// queued answer.
    /// </summary>
    private void Answer(object? sender, EventArgs e)
    {
        // ToList copies the open forms first, because closing one inside the loop changes
        // Application.OpenForms.
        foreach (var form in Application.OpenForms.Cast<Form>().Where(form => form.Modal && form.Visible).ToList())
        {
            // A dialog still open long after its answer (a failed step) is closed, so the test ends and reports it.
            if (_answered.Contains(form) && (_lingering[form] = _lingering.GetValueOrDefault(form) + 1) > 200) form.Close();
            // A dialog loading behind its wait overlay, which pumps messages, is answered once that closes.
            if (form.OwnedForms.Any(owned => owned.Visible) || _noticed.Add(form) || !_answered.Add(form)) continue;
            // The answer is posted to the dialog's own message loop rather than run inside the
            // tick, so it runs while the modal loop pumps, and clicks that open further modal
            // dialogs nest inside it.
            form.BeginInvoke(new Action(() =>
            {
                // Any failure, such as an empty answer queue or a missing control, is recorded in
                // _messages and the dialog is closed, so the blocked call returns and the test
                // fails on its assertions instead of hanging.
                try
                {
                    // Mono's own message box (MessageBox.Show) keeps its text in a field.
                    if (form.GetType().Name == "MessageBoxForm")
                    {
                        // The text is read before Close, while the box still exists.
                        _messages.Add((string)form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form));
                        form.Close();
                    }
                    else if (form.GetType() != typeof(Form)) _answers.Dequeue()(form);
                    else
                    {
                        // A plain Form is answered as a confirmation box built in code: its first
                        // label in control order holds the question, and its accept button says
                        // yes.
                        _messages.Add(SharedUiTests.All(form).OfType<Label>().First().Text);
                        ((Button)form.AcceptButton).PerformClick();
                    }
                }
                catch (Exception exception) { _messages.Add($"{form.Text}: {exception.Message}"); form.Close(); }
            }));
        }
    }

    /// <summary>
    /// OnKeyDown is protected, so it is invoked by reflection; this runs the control's own key
    /// handling and KeyDown handlers without a real keyboard event.
    /// </summary>
    private static void Press(Control control, Keys keys) =>
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(control, [new KeyEventArgs(keys)]);

    /// <summary>The control as the screen shows it, also saved in ZENVITOR_SCREENSHOTS when that is set.</summary>
    private static Bitmap Screenshot(Control control, string name)
    {
        // The caller owns the bitmap and disposes it. CopyFromScreen reads whatever is on screen
        // at the control's position, so the control must be shown and uncovered, with pending
        // paints processed first.
        var shot = new Bitmap(control.Width, control.Height);
        using (var graphics = Graphics.FromImage(shot)) graphics.CopyFromScreen(control.PointToScreen(Point.Empty), Point.Empty, control.Size);
        // The image is saved only when the variable is set and non-empty; CreateDirectory creates
        // the folder if needed and returns it, so the path is built in one step.
        if (Environment.GetEnvironmentVariable("ZENVITOR_SCREENSHOTS") is { Length: > 0 } shots) shot.Save(Path.Combine(Directory.CreateDirectory(shots).FullName, name));
        return shot;
    }

    /// <summary>
    /// Picks the first button whose text starts with the given text, so a short prefix can match a
    /// longer caption; First throws when nothing matches, and Answer's catch records that.
    /// </summary>
    private static void Click(Form form, string text) =>
        SharedUiTests.All(form).OfType<Button>().First(button => button.Text.StartsWith(text)).PerformClick();

    /// <summary>
    /// Answers a supervisor authorization dialog: the button starting with the supervisor's name
    /// chooses them, then the single password box is filled; Single throws unless exactly one box
    /// masks its text.
    /// </summary>
    private static void Supervisor(Form form, string name, string password)
    {
        Click(form, name);
        SharedUiTests.All(form).OfType<TextBox>().Single(box => box.UseSystemPasswordChar).Text = password;
        Click(form, "AUTORIZAR");
    }

    /// <summary>
    /// Captured when the test instance is built, before Open replaces it, so Dispose can restore
    /// it; if it is null, restoring removes the variable again.
    /// </summary>
    private readonly string? _data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    /// <summary>
    /// The thread's culture before Open switches it, restored in Dispose.
    /// </summary>
    private readonly System.Globalization.CultureInfo _culture = Thread.CurrentThread.CurrentCulture;
    /// <summary>
    /// Stays null until Open runs; Dispose uses this to tell whether there is a dispatch control to
    /// restore.
    /// </summary>
    private System.Windows.Forms.Timer? _timer;
    /// <summary>
    /// Kept from Open for tests that read or write ERP and store data directly; it is null! because
    /// each test calls Open before using it.
    /// </summary>
    private ZenvitorErpConfiguration _configuration = null!;
    private ErpUserSession _session = null!;
    private MiniSaleService _sale = null!;
    private AccessErpFiscalDocumentWriter _fiscalWriter = null!;
    private CashWithdrawalService _withdrawals = null!;
    private EncryptedParticipationConfigurationStore _participationStore = null!;

    /// <summary>
    /// Mono's WinForms context marshals awaited work through one control made once per process, on
    /// whichever test thread first used it. While a window is open here, it goes through that
    /// window, whose thread pumps, as in the program's single UI thread.
    /// </summary>
    private static readonly FieldInfo InvokeControl = typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.Static | BindingFlags.NonPublic)!;
    /// <summary>
    /// The dispatch control in place before Open, put back on Dispose so later tests find the
    /// process as it was.
    /// </summary>
    private object? _invokeControl;

    /// <summary>
    /// The timer is disposed first, so no answer fires while state is being restored.
    /// </summary>
    public void Dispose()
    {
        _timer?.Dispose();
        // Restored only when Open ran, since _invokeControl is captured there.
        if (_timer is not null) InvokeControl.SetValue(null, _invokeControl);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);
        Thread.CurrentThread.CurrentCulture = _culture;
    }

    /// <summary>The main window as Program builds it behind the workstation licence check, shown full screen, with dialogs answered.</summary>
    private MainForm Open(string login, string password)
    {
        // PharmacyPaths keeps the till's sales, audit and withdrawals under the user's data folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zenvitor-" + Guid.NewGuid().ToString("N"))).FullName);
        // As Program.Main sets it.
        Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.GetCultureInfo("pt-PT");
        // Each Open builds a new ERP database and a new temp data folder, so no sale, withdrawal
        // or audit record carries over between tests.
        var configuration = _configuration = ErpTestDatabase.Create();
        // The authenticated session scopes the repository, catalog and permissions below to the
        // login used.
        var session = _session = new AccessErpUserAuthenticator(configuration).Authenticate(login, password);
        var settingsStore = new PharmacySettingsStore();
        var settings = settingsStore.Load();
        // Kept in _sale so tests can read CurrentAccount directly while the window uses the same
        // service.
        var sale = _sale = new MiniSaleService(new PosService(PharmacyComposition.CreateRepository(configuration, session)), settings, -20001);
        var permissionReader = new AccessErpPosPermissionReader(configuration);
        var settingsManager = new AccessErpPosSettingsManager(configuration);
        var fiscalWriter = _fiscalWriter = new AccessErpFiscalDocumentWriter(configuration);
        fiscalWriter.ValidateReadiness();
        // One line-permission reader is shared by the supervisor authorization service and the
        // window, so both use the document id from settings.
        var lines = new AccessErpMiniLinePermissionReader(configuration, settings.LinePermissionDocumentId);
        // Withdrawals and the authorization audit are JSON files under company 1 in the data
        // folder set above, so each test starts with none.
        var withdrawals = _withdrawals = new CashWithdrawalService(new JsonCashWithdrawalStore(1, PharmacyPaths.CompanyFile(1, "sangrias.json")));
        var participationStore = _participationStore = new EncryptedParticipationConfigurationStore(1, PharmacyPaths.Root);
        // The permissions read once for this session are passed in alongside their reader.
        var main = new MainForm(configuration, session, sale, settings, settingsStore, new AccessErpOperationsManager(configuration),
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
        // A dialog is answered on the tick after it is first seen, about 50 to 100 ms after it
        // shows. One still open 200 ticks after its answer, about 10 s, is closed.
        _timer = new() { Interval = 50 };
        _timer.Tick += Answer;
        _timer.Start();
        // Show, not ShowDialog, so Open returns and the test drives the window from this thread;
        // modal dialogs opened later pump messages for it.
        main.Show();
        // Xvfb has no window manager to maximize the window: it gets the screen as one would.
        main.WindowState = FormWindowState.Normal;
        main.Bounds = Screen.PrimaryScreen.Bounds;
        // Runs the static constructor now, so the field read next already holds its initial
        // control and no later static initialization can overwrite the value set below.
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(WindowsFormsSynchronizationContext).TypeHandle);
        _invokeControl = InvokeControl.GetValue(null);
        // From here, awaited work resumes through the main window, whose messages this thread's
        // modal loops pump.
        InvokeControl.SetValue(null, main);
        // Processes pending layout and paint so the window is ready before the first key.
        Application.DoEvents();
        return main;
    }

    /// <summary>
    /// The main menu is a private ContextMenuStrip reached by reflection. Single with an exact text
    /// match throws if the item is missing or repeated. PerformClick runs the handler
    /// synchronously, so any dialogs it opens are answered before this returns.
    /// </summary>
    private static void Menu(MainForm main, string text) =>
        ((ContextMenuStrip)typeof(MainForm).GetField("_mainMenu", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(main)!)
            .Items.OfType<ToolStripMenuItem>().Single(item => item.Text == text).PerformClick();

    /// <summary>
    /// Types into the box with the given name and presses Enter, as a scanner or a typed name would
    /// finish.
    /// </summary>
    private static void Search(MainForm main, string text)
    {
        var search = SharedUiTests.Find<TextBox>(main, "Pesquisa de medicamentos e artigos");
        search.Text = text;
        Press(search, Keys.Enter);
    }

    /// <summary>The customer (F2), looked up by name.</summary>
    private void PickCustomer(MainForm main)
    {
        // Queued before F2 because the customer dialog is modal and Press does not return until it
        // closes; the first result of the name search is chosen.
        _answers.Enqueue(form =>
        {
            SharedUiTests.All(form).OfType<TextBox>().Single().Text = "Maria";
            Click(form, "PESQUISAR");
            SharedUiTests.All(form).OfType<ListBox>().Single().SelectedIndex = 0;
            Click(form, "SELECCIONAR");
        });
        Press(main, Keys.F2);
    }

    /// <summary>The first sale of the day opens the shift, with a float.</summary>
    private void OpenShift() =>
        _answers.Enqueue(form => { SharedUiTests.All(form).OfType<NumericUpDown>().Single().Value = 5000m; Click(form, "ABRIR"); });

    /// <summary>
    /// Sells two lines with a discount and a customer, suspends and resumes the account, and
    /// records a cash withdrawal. Closing is refused by the licence check, so the document is then
    /// issued directly through the writer and read back from the ERP.
    /// </summary>
    [Fact]
    public void TheTillSellsThroughItsSearchKeysAndDialogs()
    {
        using var main = Open("paulo", "chefe22");
        // Local copies of what Open built, used by the lambdas and assertions below.
        var (sale, withdrawals, fiscalWriter, configuration, session) = (_sale, _withdrawals, _fiscalWriter, _configuration, _session);
        // Shorthand for the static Search on this window.
        void Search(string text) => MainFormTests.Search(main, text);

        // A scanned barcode: the first sale of the day opens the shift, with a float for the withdrawal.
        OpenShift();
        // The shift answer queued just above serves the first dialog this search opens; a barcode
        // adds its product without a confirmation.
        Search("5601234000011");
        // A name: the single partial match is confirmed, then its quantity typed on the keypad (F6).
        Search("ibuprofeno");
        // Keypad answer: 3, then OK, giving the quantity asserted below. The "add?" confirmation
        // shown before it is a plain box answered by the timer, not from the queue.
        _answers.Enqueue(form => { Click(form, "3"); Click(form, "OK"); });
        Press(main, Keys.F6);
        // A 10% discount, which a Chefe de caixa may not give: Marta (Gerência) approves it.
        _answers.Enqueue(form => { SharedUiTests.All(form).OfType<NumericUpDown>().Single().Value = 10m; Click(form, "CONFIRMAR"); });
        // Confirming the discount opens the supervisor dialog, so its answer follows in the queue.
        _answers.Enqueue(form => Supervisor(form, "Marta Lopes", "gerente1"));
        Press(main, Keys.Control | Keys.F10);
        PickCustomer(main);

        // The account object is kept to compare after suspend and resume, and to issue the
        // document from.
        var account = sale.CurrentAccount!;
        // Each line is formatted as description, quantity and discount percent, in sale order.
        Assert.Equal(["Paracetamol 500 mg comprimidos 1 0", "Ibuprofeno 400 mg comprimidos 3 10"],
            account.Lines.Select(line => $"{line.Description} {line.Quantity:0.###} {line.DiscountPercent:0.##}"));
        Assert.Equal((4225m, "Maria da Conceição Neto"), (account.Total, account.CustomerName));

        // Suspended (F8) and resumed (F9) whole.
        Press(main, Keys.F8);
        // Suspending leaves no current account.
        Assert.Null(sale.CurrentAccount);
        _answers.Enqueue(form => { SharedUiTests.All(form).OfType<ListBox>().Single().SelectedIndex = 0; Click(form, "RECUPERAR"); });
        Press(main, Keys.F9);
        // Resumed whole: the same id and the same total.
        Assert.Equal((account.Id, 4225m), (sale.CurrentAccount!.Id, sale.CurrentAccount.Total));
        // Pending paints are processed so the screenshot shows the resumed sale.
        Application.DoEvents();
        Screenshot(main, "main.png").Dispose();

        // A cash withdrawal (Ctrl+W), confirmed and approved by a supervisor.
        _answers.Enqueue(form =>
        {
            // 1000 with its reason in the only multiline box; the confirmation box this raises is
            // answered by the timer.
            SharedUiTests.All(form).OfType<NumericUpDown>().Single().Value = 1000m;
            SharedUiTests.All(form).OfType<TextBox>().Single(box => box.Multiline).Text = "Depósito no banco";
            Click(form, "✓  REGISTAR SANGRIA");
        });
        _answers.Enqueue(form => Supervisor(form, "Marta Lopes", "gerente1"));
        Press(main, Keys.Control | Keys.W);
        // Exactly one withdrawal is stored, so both the confirmation and the supervisor step went
        // through.
        var withdrawal = Assert.Single(withdrawals.ReadAll());
        // The approving supervisor's login name is stored with it.
        Assert.Equal((1000m, "Depósito no banco", "marta"), (withdrawal.Amount, withdrawal.Reason, withdrawal.Supervisor?.LoginName));

        // Closing (F12): paid in cash, then the licence check refuses on the stand-in ERP.
        PaymentDialog? payment = null;
        // The payment dialog is captured so its request can be read after it closes.
        _answers.Enqueue(form =>
        {
            payment = (PaymentDialog)form;
            // 5000 in the first payment method against a 4225 total leaves 775 in change.
            SharedUiTests.Find<NumericUpDown>(form, sale.PaymentMethods[0].DisplayName).Value = 5000m;
            Click(form, "CONFIRMAR");
        });
        Press(main, Keys.F12);
        // The licence refusal leaves the account open.
        Assert.NotNull(sale.CurrentAccount);

        // Behind that check, the sale's document as CloseSale issues it from the payment's request.
        var request = payment!.Request!;
        // The request's document type is looked up in the sale's list; Single throws if it is
        // absent.
        var issued = fiscalWriter.Issue(account, request, sale.SalesDocumentTypes.Single(type => type.Id == request.SalesDocumentTypeId), FiscalDocumentTests.Counter, session);
        // The sale is finished locally once the document exists, as closing would.
        sale.FinishLocal(request);
        var document = new AccessErpReportReader(configuration).ReadDocument(issued.DocumentId);
        // Paid + Change equals the 5000 handed over: 4225 paid and 775 change.
        Assert.Equal((issued.DocumentNumber, "Maria da Conceição Neto", 4225m, 5000m, 775m), (document.Number, document.CustomerName, document.Total, document.Paid + document.Change, document.Change));
        // Quantities 1 and 3, in sale order.
        Assert.Equal([1m, 3m], document.Lines.Select(line => line.Quantity));

        // Once the last messages are processed, every queued answer must be used up: a leftover
        // means a dialog never opened.
        Application.DoEvents();
        Assert.Empty(_answers);
        // Messages starting "Sangria " are reduced to that word, so the assertion does not depend
        // on the rest of their text.
        Assert.Equal([
            "Adicionar «Ibuprofeno 400 mg comprimidos»?",
            $"Confirmar a sangria de {1000m:N2} Kz?\n\nMotivo: Depósito no banco",
            "Sangria",
            "A licença do Zenvitor ERP não permite fechar documentos neste posto. Contacte o suporte Zenvitor."],
            _messages.Select(text => text.StartsWith("Sangria ") ? "Sangria" : text));
    }

    /// <summary>
    /// Opens a query report from its card, filters its grid, fails a CSV export to an unwritable
    /// path, then logs out.
    /// </summary>
    [Fact]
    public void AQueryReportShowsItsRowsFilteredAndTheOperatorLogsOut()
    {
        using var main = Open("marta", "gerente1");
        (int Rows, int Filtered, string Count) shown = default;
        List<ExtraReportCard> searched = [];
        // Three answers for three nested dialogs: the report list, the report opened from its
        // card, and the save dialog opened by the export.
        _answers.Enqueue(form =>
        {
            // Searching rebuilds the cards; those it takes away are let go.
            searched = SharedUiTests.All(form).OfType<ExtraReportCard>().ToList();
            // Typing rebuilds the cards, so the card is looked up again after the search.
            SharedUiTests.All(form).OfType<TextBox>().Single().Text = "Stock";
            // Enter on the card opens its report modally. The next queued answer handles that
            // report, and Close runs once it returns.
            Press(SharedUiTests.All(form).OfType<ExtraReportCard>().Single(card => SharedUiTests.All(card).OfType<Label>().Any(label => label.Text == "Stock da loja")), Keys.Enter);
            form.Close();
        });
        _answers.Enqueue(form =>
        {
            var grid = SharedUiTests.All(form).OfType<DataGridView>().Single();
            // Rows are counted before filtering and again after the code is typed: 8 and then 1 in
            // the assertion below.
            int rows = grid.Rows.Count;
            SharedUiTests.All(form).OfType<TextBox>().Single().Text = "MED-001";
            shown = (rows, grid.Rows.Count, SharedUiTests.All(form).OfType<Label>().Single(label => label.Text.EndsWith("registo(s)")).Text);
            // The export opens a save dialog, which the third queued answer handles.
            Click(form, "EXPORTAR CSV");
            form.Close();
        });
        // A file that can't be written: the export says so.
        _answers.Enqueue(form => { SharedUiTests.All(form).OfType<ComboBox>().ElementAt(1).Text = "/proc/stock.csv"; Click(form, "Save"); });
        Menu(main, "Relatórios extras");
        Assert.Equal((8, 1, "1 registo(s)"), shown);
        // The cards captured before the search are disposed, not only hidden.
        Assert.True(searched.Count > 1 && searched.All(card => card.IsDisposed));
        // The failed export showed its error in a message box.
        Assert.StartsWith("Could not find", Assert.Single(_messages));
        // Cleared so the logout assertion sees only its own message.
        _messages.Clear();

        // Leaving closes the window; nothing runs on it afterwards.
        Menu(main, "Terminar sessão");
        // The confirmation was accepted by the timer, so the flag is set; the using block still
        // disposes the window.
        Assert.True(main.LogoutRequested);
        Assert.Equal(["Terminar a sessão do operador?"], _messages);
    }

    /// <summary>A sale of Paracetamol to an identified customer, its prescription, diagnosis (dated today) and beneficiary recorded in F4.</summary>
    private void StartSale(MainForm main, string member)
    {
        // Queue order: the shift dialog for the first search, the customer dialog for F2, then the
        // F4 dialog.
        OpenShift();
        Search(main, "5601234000011");
        PickCustomer(main);
        _answers.Enqueue(form =>
        {
            // Boxes in control order: prescription, prescriber, diagnosis and beneficiary.
            var boxes = SharedUiTests.All(form).OfType<TextBox>().ToList();
            (boxes[0].Text, boxes[1].Text, boxes[2].Text, boxes[3].Text) = ("R-2026-1", "CED-4411", "J06.9", member);
            // Checking the first date picker gives the diagnosis its date.
            SharedUiTests.All(form).OfType<DateTimePicker>().First().Checked = true;
            Click(form, "Guardar receita");
        });
        Press(main, Keys.F4);
    }

    /// <summary>F5: the entity chosen and "Autorizar" pressed; the employee's key answered where the entity asks for it.</summary>
    private void Authorise(MainForm main, int entityId, string? key = null)
    {
        _answers.Enqueue(form =>
        {
            var entity = SharedUiTests.All(form).OfType<ComboBox>().Single();
            // FindIndex returns -1 when the entity is not listed, which leaves nothing selected.
            entity.SelectedIndex = entity.Items.Cast<ParticipationEntityProfile>().ToList().FindIndex(profile => profile.EntityId == entityId);
            Click(form, "Autorizar");
        });
        // The key dialog opens from the authorization step, so its answer is queued after the
        // entity's.
        if (key is not null) _answers.Enqueue(form => { SharedUiTests.All(form).OfType<TextBox>().Single().Text = key; Click(form, "Confirmar"); });
        Press(main, Keys.F5);
    }

    /// <summary>Closing (F12), paying the customer's part in cash, up to the licence check.</summary>
    private void Close(MainForm main, decimal paid)
    {
        // The amount goes into the first payment method, whose input is found by its display name.
        _answers.Enqueue(form => { SharedUiTests.Find<NumericUpDown>(form, _sale.PaymentMethods[0].DisplayName).Value = paid; Click(form, "CONFIRMAR"); });
        Press(main, Keys.F12);
    }

    /// <summary>Configuração POS → CONFIGURAÇÃO DO POSTO → Comparticipações: the station screen, then the given answers.</summary>
    private void StationScreen(MainForm main, params Action<Form>[] answers)
    {
        // Each step clicks a button that opens the next modal dialog, then closes its own once
        // that returns, so answers are queued from outer to inner.
        _answers.Enqueue(form => { Click(form, "CONFIGURAÇÃO DO POSTO"); form.Close(); });
        _answers.Enqueue(form =>
        {
            var tabs = SharedUiTests.All(form).OfType<TabControl>().Single();
            tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().Single(page => page.Text == "Comparticipações");
            Click(form, "ENTIDADES E CREDENCIAIS DO POSTO");
            form.Close();
        });
        // Answers for the credentials screen and whatever it opens are queued last.
        foreach (var answer in answers) _answers.Enqueue(answer);
        Menu(main, "Configuração POS");
    }

    /// <summary>
    /// The refusal that ends every close in these tests, shown after payment.
    /// </summary>
    private const string Unlicensed = "A licença do Zenvitor ERP não permite fechar documentos neste posto. Contacte o suporte Zenvitor.";

    /// <summary>
    /// Saves a pharmacy profile that requires a prescription. Closing is refused until F4 holds a
    /// prescription, and a lot-tracked product needs its lot typed.
    /// </summary>
    [Fact]
    public void APharmacyProfileMadeInItsFormRequiresThePrescriptionBeforeClosing()
    {
        using var main = Open("marta", "gerente1");
        OpenShift();
        Search(main, "5601234000011");
        _answers.Enqueue(form =>
        {
            (FormDriver.Input<TextBox>(form, "Substância activa").Text, FormDriver.Input<TextBox>(form, "Dosagem").Text, FormDriver.Input<TextBox>(form, "Apresentação").Text,
                FormDriver.Input<TextBox>(form, "Acto médico ADV").Text) = ("Paracetamol", "500 mg", "Comprimidos", "FARM-001");
            FormDriver.Input<CheckBox>(form, "Sujeito a receita médica").Checked = true;
            Click(form, "GUARDAR");
            form.Close();
        });
        Menu(main, "Ficha farmacêutica");
        // The window's lookup and the store for company 1 both see the saved profile.
        Assert.Equal(("Paracetamol", "FARM-001", true), (main.PharmacyProductLookup(1)?.ActiveIngredient, new PharmacyDataStore(1).Product(1)?.MedicalActCode, main.PharmacyProductLookup(1)?.RequiresPrescription));

        // No answer is queued: the refusal comes as a message box before any payment dialog.
        Press(main, Keys.F12);
        _answers.Enqueue(form =>
        {
            var boxes = SharedUiTests.All(form).OfType<TextBox>().ToList();
            (boxes[0].Text, boxes[1].Text) = ("R-2026-1", "CED-4411");
            Click(form, "Guardar receita");
        });
        Press(main, Keys.F4);
        // 850 paid for the single Paracetamol line, which reaches the licence refusal.
        Close(main, 850m);
        Assert.Equal(["Existem medicamentos sujeitos a receita. Registe a receita e o prescritor em F4.", Unlicensed], _messages);

        // Amoxicilina's stock is kept by lot: F4 keeps no blank lot for it, only the one typed.
        Search(main, "5601234000035");
        // The first save, with a blank lot, is refused with a message. The lot is then typed in
        // the last text box and saved again.
        _answers.Enqueue(form =>
        {
            Click(form, "Guardar receita");
            SharedUiTests.All(form).OfType<TextBox>().Last().Text = "AMX-2407";
            Click(form, "Guardar receita");
        });
        Press(main, Keys.F4);
        // The amoxicillin line is found by product id 3.
        var amoxicillin = _sale.CurrentAccount!.Lines.Single(line => line.ProductId == 3).Id;
        Assert.Equal("AMX-2407", new PharmacyDataStore(1).Encounter(_sale.CurrentAccount.Id).DispensingLines.Single(line => line.LineId == amoxicillin).Lot);
        // The third message, after the two asserted earlier.
        Assert.Equal("Indique o lote dispensado de Amoxicilina 500 mg cápsulas.", _messages[2]);
    }

    /// <summary>
    /// Runs F5 against a local HTTPS ADV service whose certificate is imported for Mono, then
    /// checks the covered amount and the reservation kept with the encounter.
    /// </summary>
    [Fact]
    public void F5AuthorisesAnAdvEntityThroughTheAdvApi()
    {
        string certificate = Path.Combine(Path.GetTempPath(), $"zenvitor-adv-{Guid.NewGuid():N}.pem");
        using var adv = StandIns.Start("adv", "AdvStandIn", StandIns.FreePort(), certificate);
        // Mono checks the stand-in's self-signed certificate against the user's store (the test host's own, see the project), as
        // stubs/start trusts it; as there, the stores start empty, since cert-sync drops a certificate named as an earlier one.
        foreach (var store in new[] { "certs", "new-certs" }.Select(name => Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, ".mono", name)).Where(Directory.Exists))
            Directory.Delete(store, true);
        // Imports the certificate into the user's store and waits for that to finish, so Mono
        // accepts the local service's TLS connection before the first request.
        using (var sync = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cert-sync", $"--quiet --user \"{certificate}\"") { UseShellExecute = false })!) sync.WaitForExit();
        using var main = Open("marta", "gerente1");
        var url = $"https://127.0.0.1:{adv.Port}/";
        // ADV settings for company 1 with every endpoint on the local service. They are saved
        // after Open because Open sets the data folder they live in.
        new AdvConfigurationStore(1, PharmacyPaths.Root).Save(new()
        {
            Enabled = true, Environment = AdvEnvironment.Production, ProviderMode = AdvProviderMode.Adv, ProviderId = "5417", LocalCode = "AO5417-2",
            ClientId = "zenvitor-farmacia", ClientSecret = "segredo-adv", TokenEndpoint = url + "oauth/token", EligibilityEndpoint = url + "eligibility", EligibilityCancelEndpoint = url + "eligibility/cancel"
        });
        // The product requires a prescription and carries the medical act code that its coverage
        // is looked up by.
        new PharmacyDataStore(1).SaveProduct(new() { ProductId = 1, MedicalActCode = "FARM-001", RequiresPrescription = true });
        // Entity 4 authorises through the ADV gateway and may be used at the counter.
        _participationStore.SaveEntity(new() { EntityId = 4, EntityName = "Seguradora Kwanza, SA", UsesApi = true, ExternalCode = "500000001", ProviderType = ParticipationProviderType.AdvGateway,
            AttributionMode = ParticipationAttributionMode.AdvCoverageContract, AssociatedDocumentTypeId = -101, IsAllowedAtCounter = true });
        StartSale(main, "BEN-1001");
        Authorise(main, 4);

        var account = _sale.CurrentAccount!;
        var encounter = new PharmacyDataStore(1).Encounter(account.Id);
        // Authorization raised no message box.
        Assert.Empty(_messages);
        // 80 % of 850 Kz for FARM-001 (coverage.txt).
        Assert.Equal((680m, ParticipationProviderType.AdvGateway, -101), (account.Participation!.Amount, account.Participation.ProviderType, account.Participation.DocumentTypeId));
        Assert.Equal((PharmacyAuthorizationState.Authorized, "BEN-1001", account.Participation.AuthorizationCode), (encounter.State, encounter.Request!.MemberCode, encounter.ReservationCode));
        // The customer's part is 850 - 680 = 170.
        Close(main, 170m);
        Assert.Equal([Unlicensed], _messages);
    }

    /// <summary>
    /// Authorises a REST entity with the station's key, then replaces that key through the station
    /// screen, after which the API answers 401. It also checks that saving the entity card again
    /// keeps its provider.
    /// </summary>
    [Fact]
    public void F5AuthorisesARestEntityUntilTheStationScreenChangesItsKey()
    {
        using var rest = StandIns.Start("participation-rest", "ParticipationRest", StandIns.FreePort());
        using var main = Open("marta", "gerente1");
        // ADV participation is enabled with defaults; the entity below uses the REST provider.
        new AdvConfigurationStore(1, PharmacyPaths.Root).Save(new() { Enabled = true });
        _participationStore.SaveEntity(new() { EntityId = 2, EntityName = "Clínica Boa Saúde, Lda", UsesApi = true, ExternalCode = "ENSA01", ProviderType = ParticipationProviderType.GenericRest,
            AttributionMode = ParticipationAttributionMode.AdvCoverageContract, AssociatedDocumentTypeId = -101, IsAllowedAtCounter = true, Type = ParticipationType.Hospital });
        var station = _participationStore.ReadStation();
        // Station credentials are keyed by entity id, here 2.
        station.CredentialsByEntity[2] = new() { Endpoint = rest.Url, ApiKey = "chave-ensa" };
        _participationStore.SaveStation(station);
        StartSale(main, "B-7");
        // "1234" answers the employee key dialog.
        Authorise(main, 2, "1234");
        // 80 % of the document, within the entity's limit (entities.txt).
        Assert.Equal((680m, ParticipationProviderType.GenericRest, ParticipationType.Hospital), (_sale.CurrentAccount!.Participation!.Amount, _sale.CurrentAccount.Participation.ProviderType, _sale.CurrentAccount.Participation.Type));

        // This station's credentials of the entity.
        StationScreen(main, form =>
        {
            // Selecting the first entity shows its credentials.
            SharedUiTests.All(form).OfType<CheckedListBox>().Single().SelectedIndex = 0;
            // Masked boxes in control order: index 0 gets the URL and index 2 the old key.
            var secrets = SharedUiTests.All(form).OfType<TextBox>().Where(box => box.UseSystemPasswordChar).ToList();
            (secrets[0].Text, secrets[2].Text) = (rest.Url, "chave-antiga");
            Click(form, "GUARDAR POSTO");
            form.Close();
        });
        // The same authorization, now sent with the replaced key.
        Authorise(main, 2, "1234");
        Assert.Equal("Configuração encriptada do posto guardada.", _messages[0]);
        // The only other message is the API's rejection.
        Assert.StartsWith("A API de comparticipação respondeu 401", Assert.Single(_messages.Skip(1)));

        // The entity's card, opened and saved again, keeps its provider.
        StationScreen(main, form => { Click(form, "ADICIONAR / EDITAR"); form.Close(); }, form => Click(form, "GUARDAR"));
        // A single entity remains, with its provider and document type unchanged.
        Assert.Equal((ParticipationProviderType.GenericRest, -101), _participationStore.ReadEntities().Select(entity => (entity.ProviderType, entity.AssociatedDocumentTypeId)).Single());
    }

    [Fact]
    public void RetirarManualTakesAManualCoPaymentOffTheSale()
    {
        using var main = Open("marta", "gerente1");
        // An entity saved with no API or provider set is used here as a manual one.
        _participationStore.SaveEntity(new() { EntityId = 3, EntityName = "José Eduardo Mbala", AssociatedDocumentTypeId = -101, IsAllowedAtCounter = true });
        StartSale(main, "M-1");
        bool typable = false;
        _answers.Enqueue(form =>
        {
            // Whether the beneficiary box can be typed in is read before it is overwritten with
            // M-2.
            var member = SharedUiTests.All(form).OfType<TextBox>().First();
            (typable, member.Text) = (member.Enabled && !member.ReadOnly, "M-2");
            // The manual co-payment amount, 300.
            SharedUiTests.All(form).OfType<NumericUpDown>().Single().Value = 300m;
            Click(form, "Autorizar");
        });
        Press(main, Keys.F5);
        // The beneficiary number of a manual entity is typed in F5.
        Assert.True(typable);
        Assert.Equal((300m, "M-2"), (_sale.CurrentAccount!.Participation!.Amount, _sale.CurrentAccount.Participation.BeneficiaryReference));
        // A second F5, on a sale that already has a participation, offers its removal.
        _answers.Enqueue(form => Click(form, "Retirar manual"));
        Press(main, Keys.F5);
        Assert.Null(_sale.CurrentAccount!.Participation);
        Assert.Empty(_messages);
    }

    [Fact]
    public void ComparticipacaoZenvitorKeepsAnEntitySavedThenPickedAgain()
    {
        using var main = Open("marta", "gerente1");
        _participationStore.SaveEntity(new() { EntityId = 4, EntityName = "Seguradora Kwanza, SA", ExternalCode = "500000001", AssociatedDocumentTypeId = -101 });
        _participationStore.SaveEntity(new() { EntityId = 2, EntityName = "Clínica Boa Saúde, Lda", ExternalCode = "500000002", AssociatedDocumentTypeId = -101 });
        _answers.Enqueue(form =>
        {
            var list = SharedUiTests.All(form).OfType<ComboBox>().First();
            // Index of entity 4 in the list.
            int insurer = list.Items.Cast<ParticipationEntityProfile>().ToList().FindIndex(profile => profile.EntityId == 4);
            list.SelectedIndex = insurer;
            SharedUiTests.All(form).OfType<CheckBox>().Single(box => box.Text == "Entidade activa").Checked = false;
            Click(form, "Guardar entidade");
            // Another entity looked at, then this one saved again as it now shows.
            list.SelectedIndex = 1 - insurer;
            list.SelectedIndex = insurer;
            Click(form, "Guardar entidade");
            form.Close();
        });
        Menu(main, "Comparticipação Zenvitor");
        // Only entity 4 ends disabled; ordering by id keeps the assertion independent of storage
        // order.
        Assert.Equal([(2, true), (4, false)], _participationStore.ReadEntities().Select(entity => (entity.EntityId, entity.Enabled)).OrderBy(entity => entity.EntityId));
        Assert.Empty(_messages);
    }

    [Fact]
    public void TipoDeDocumentoMarksItsPrimaryActionAndSetsTheSalesDocument()
    {
        using var main = Open("marta", "gerente1");
        (Color Strip, Color Surface) accept = default;
        _answers.Enqueue(form =>
        {
            // The dialog is painted and its messages processed before the screenshot copies from
            // the screen.
            form.Refresh();
            Application.DoEvents();
            var button = SharedUiTests.All(form).OfType<PosActionButton>().Single(control => control.Caption == "Aplicar documento");
            using var shot = Screenshot(button, "documento.png");
            // Pixel 1 from the left edge lies in the strip and pixel 10 on the surface, both at
            // mid-height.
            accept = (shot.GetPixel(1, button.Height / 2), shot.GetPixel(10, button.Height / 2));
            var documents = SharedUiTests.All(form).OfType<ComboBox>().Single();
            documents.SelectedIndex = documents.Items.Cast<SalesDocumentType>().ToList().FindIndex(type => type.Id == -101);
            // The protected OnClick is invoked by reflection to run the button's click handling.
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(button, [EventArgs.Empty]);
        });
        Menu(main, "Tipo de documento");
        // The primary action's light strip on its left edge.
        Assert.NotEqual(accept.Surface, accept.Strip);
        // Applying sets the account's sales document type.
        Assert.Equal(-101, _sale.CurrentAccount!.SalesDocumentTypeId);
    }
}
