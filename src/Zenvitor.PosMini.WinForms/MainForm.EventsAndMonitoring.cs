/*
 * Runs the till's main sales window: it wires keyboard, grid and timer events, keeps the theme,
 * clock, printer and sync cards current, and sends product searches into the sale. WireEvents
 * attaches the handlers, and the Shown handler then starts sync health checks, online order
 * polling and the scanner. The sync check and the order poll each use a flag so that a slow async
 * run is never overlapped by the next timer tick. Sync health joins a company check with an API
 * check: company faults are applied first, and API faults can only change a result that is not
 * already Danger. Online polling turns pending employee orders for the open shift into suspended
 * accounts. Product search tries PLU, then the search service, then pharmacy profile fields.
 */
using Zenvitor.PosGourmet.Core;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosGourmet.WinForms;
using Zenvitor.PosMini.Core;
using Zenvitor.PosMini.Infrastructure;
using Theme = Zenvitor.PosGourmet.WinForms.Theme;

namespace Zenvitor.PosMini.WinForms;

internal sealed partial class MainForm : Form
{
    private new int DeviceDpi => ControlDpi.Of(this);
    private new int LogicalToDeviceUnits(int value) => value * DeviceDpi / 96;
    /// <summary>
    /// Every handler here is added with +=, so each extra call would attach a second copy and run
    /// every action twice.
    /// </summary>
    private void WireEvents()
    {
        _search.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Suppressing the key press stops the text box from also handling the Enter key.
                e.SuppressKeyPress = true;
                Execute(ProcessSearch);
            }
        };
        _searchControl.AccessibleName = "Pesquisa e acesso aos artigos preferidos";
        _searchControl.AccessibleDescription = "Mantenha premido para abrir os artigos em destaque e favoritos.";
        // A long press on the search control opens the featured and favourite products instead of
        // running a search.
        _searchControl.LongPressed += (_, _) => Execute(OpenFeaturedAndFavoriteProducts);
        KeyDown += HandleShortcut;
        // Clicking a grid cell sends focus back to the search box, so the next scan or typed code
        // lands there.
        _grid.CellClick += (_, _) => FocusSearch();
        _grid.SelectionChanged += (_, _) => RefreshPharmacySelectedProduct();
        _documentStatus.Click += (_, _) => Execute(ChangeDocumentType);
        _documentStatus.KeyDown += (_, e) =>
        {
            if (e.KeyCode is Keys.Enter or Keys.Space)
            {
                e.SuppressKeyPress = true;
                Execute(ChangeDocumentType);
            }
        };
        _actions.SizeChanged += (_, _) => ResizeActionButtons();
        // The highlight lasts one timer interval: the timer stops itself, clears the highlighted
        // line and repaints the rows.
        _highlightTimer.Tick += (_, _) =>
        {
            _highlightTimer.Stop();
            _highlightedLine = null;
            PaintRows();
        };
        // Layout runs first so the density and screen size are set before the customer display is
        // refreshed. The sync, order and scanner monitors start only once the window is visible.
        Shown += (_, _) =>
        {
            AdjustResponsiveLayout();
            RefreshCustomerDisplay(recreate: false, showError: true);
            FocusSearch();
            StartSyncHealthMonitoring();
            StartOnlineOrderPolling();
            StartScanner();
        };
        // Focus returns to the search box every time the window is activated again.
        Activated += (_, _) => FocusSearch();
        SizeChanged += (_, _) => AdjustResponsiveLayout();
    }

    /// <summary>
    /// Toggle changes the manager's mode first, so the runtime mode, ApplyCurrentTheme and the
    /// repaints below all read the new mode.
    /// </summary>
    private void ToggleTheme()
    {
        _themeManager.Toggle(this);
        Theme.SetRuntimeMode(_themeManager.Mode == PosThemeMode.Dark);
        ApplyCurrentTheme();
        RefreshCustomerDisplay(recreate: true, showError: false);
        PaintRows();
    }

    private void ApplyCurrentTheme()
    {
        _themeManager.Apply(this);
        _themeManager.Apply(_mainMenu);
        _pharmacyScreen.ApplyPalette();
        // The theme button may be absent. When it exists, its icon and accessible name follow the
        // mode that was just applied.
        if (_themeButton is not null)
        {
            _themeButton.IconName = _themeManager.ToggleIconName;
            _themeButton.AccessibleName = _themeManager.ToggleDescription;
            _themeButton.AccessibleDescription = "Alterna o tema sem fechar a venda actual.";
            _themeButton.Invalidate();
        }
    }

    private void UpdateClock()
    {
        // Gives output like "05 mar  ·  14:07:33". The month abbreviation comes from the current
        // culture and is then lowercased.
        _clockCard.Detail = DateTime.Now.ToString("dd MMM  ·  HH:mm:ss").ToLowerInvariant();
        _clockCard.AccessibleName = "Data e hora do posto";
        _clockCard.Invalidate();
        _pharmacyScreen?.SetClock(DateTime.Now);
    }

    private void RefreshDeviceStatus()
    {
        // The printer counts as available when Windows lists at least one installed printer. A
        // specific printer and its queue state are not checked.
        var printerAvailable = System.Drawing.Printing.PrinterSettings.InstalledPrinters.Count > 0;
        _printerStatus.Detail = string.Empty;
        _printerStatus.StatusText = printerAvailable ? "OK" : "INDISPONÍVEL";
        // The role is registered again on every refresh, so the card's colour follows the current
        // availability.
        _themeManager.Register(_printerStatus, printerAvailable ? PosThemeRole.Positive : PosThemeRole.Danger);
        _themeManager.Register(_documentStatus, PosThemeRole.Surface);
    }

    private void UpdateCloseSaleCaption()
    {
        if (_closeSaleButton is null) return;
        _closeSaleButton.Caption = "Finalizar atendimento";
        _closeSaleButton.Shortcut = "F12";
        _closeSaleButton.Invalidate();
    }

    private void AdjustResponsiveLayout()
    {
        // Client pixels are converted to 96-DPI logical units before the density is chosen. For
        // example, 2880×1620 at 192 DPI becomes 1440×810.
        _density = PosDensity.For(new((int)Math.Round(ClientSize.Width * 96d / DeviceDpi), (int)Math.Round(ClientSize.Height * 96d / DeviceDpi)));
        _pharmacyScreen.ApplySize(ClientSize);
        ResizeActionButtons();
    }

    private void ResizeActionButtons()
    {
        // Returning on an empty panel avoids a division by zero below.
        if (_actions.Controls.Count == 0) return;
        // Each button gets an equal share of the panel width, with a floor of 100 logical units.
        // For example, a 1200 px panel with 8 controls gives 150 px each, while 16 controls would
        // give 75 px, so the floor applies. The count includes every child control, not only
        // action buttons.
        var width = Math.Max(LogicalToDeviceUnits(100), _actions.ClientSize.Width / _actions.Controls.Count);
        foreach (var button in _actions.Controls.OfType<PharmacyActionButton>())
        {
            button.Width = width;
            button.Height = Math.Max(LogicalToDeviceUnits(40), _actions.ClientSize.Height);
            // Buttons switch to compact when the window is narrower than 1500 or shorter than 850
            // logical units.
            button.Compact = ClientSize.Width < LogicalToDeviceUnits(1500) || ClientSize.Height < LogicalToDeviceUnits(850);
        }
    }

    private static void SetFontSize(Control control, float size, FontStyle style, string family = "Segoe UI")
    {
        // The font is replaced only when its size differs by at least 0.1 or its style differs.
        // The family is not compared.
        if (Math.Abs(control.Font.Size - size) < 0.1f && control.Font.Style == style) return;
        var previous = control.Font;
        control.Font = new Font(family, size, style);
        // The old font is disposed only after the new one is assigned, so the control never points
        // at a disposed font, and only when it was the control's own: an inherited font is its
        // parent's (or the default), which other controls still use.
        if (!ReferenceEquals(previous, control.Parent?.Font ?? Control.DefaultFont)) previous.Dispose();
    }

    private void OpenOnlineOrders()
    {
        // The dialog is limited to the mobile employee channel and is disposed when this method
        // ends.
        using var orders = new OnlineOrdersForm(
            _onlineOrderManager,
            _sale.BaseService,
            _operations,
            _erpSettings,
            _user,
            _onlineOrderStockReader,
            _whatsApp,
            true,
            MiniErpComposition.VirtualTableId,
            OnlineOrderChannel.Employee);
        ModalMask.ShowDialog(orders, this);
        // An accepted order's account is resumed only when no account is open, so a sale already
        // in progress is never replaced.
        if (orders.AcceptedAccountId is { } accountId && _sale.CurrentAccount is null) _sale.Resume(accountId);
        // The order refresh is started without awaiting it. Errors are logged inside
        // RefreshOnlineOrdersAsync.
        RefreshAll(); _ = RefreshOnlineOrdersAsync();
    }

    private void StartSyncHealthMonitoring()
    {
        // The check on the timer's Enabled state ensures the Tick handler is attached once, even
        // if this method is called again.
        if (_syncStatusCard is null || _syncHealthTimer.Enabled) return;
        _syncHealthTimer.Tick += async (_, _) => await RefreshSyncHealthAsync();
        _syncHealthTimer.Start();
        // The first check runs at once instead of waiting for the first interval.
        _ = RefreshSyncHealthAsync();
    }

    private async Task RefreshSyncHealthAsync(bool showDetails = false)
    {
        // Timer ticks and manual requests that arrive while a check is still running return at
        // once. The flag is read and set on the UI thread.
        if (_refreshingSyncHealth || _syncStatusCard is null || IsDisposed) return;
        _refreshingSyncHealth = true;
        try
        {
            // With showDetails, the card shows a validating state while both checks run.
            if (showDetails)
            {
                _syncStatusCard.Detail = $"E{_configuration.CompanyId}";
                _syncStatusCard.StatusText = "A VALIDAR";
                _themeManager.Register(_syncStatusCard, PosThemeRole.Warning);
            }
            // The company check is synchronous, so Task.Run moves it off the UI thread, and it
            // runs alongside the API check.
            var companyCheckTask = Task.Run(() => SyncAgentCompanyGuard.Check(_configuration.CompanyId));
            var apiCheckTask = _onlineOrderManager.CheckApiHealthAsync();
            await Task.WhenAll(companyCheckTask, apiCheckTask);
            // Both tasks have finished by this point, so these awaits only read their results. Any
            // exception has already surfaced from WhenAll.
            var company = await companyCheckTask;
            var api = await apiCheckTask;
            ApplySyncHealth(company, api);
            if (showDetails)
            {
                var lastCheck = company.UpdatedAtUtc?.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss") ?? "não disponível";
                var runningCompany = company.RunningCompanyId?.ToString() ?? "não identificada";
                var apiKey = api.HasKey ? "configurada" : "em falta";
                // The icon follows the same grouping as ApplySyncHealth: any Danger state in
                // either check gives Error, Stale, Disabled or Unavailable gives Warning, and
                // anything else gives Information.
                var icon = company.State is SyncAgentCompanyState.CompanyMismatch or
                    SyncAgentCompanyState.AgentStopped or
                    SyncAgentCompanyState.Invalid or
                    SyncAgentCompanyState.Error ||
                    api.State is OnlineApiHealthState.NoKey or
                    OnlineApiHealthState.Invalid or
                    OnlineApiHealthState.Unauthorized or
                    OnlineApiHealthState.Error
                        ? MessageBoxIcon.Error
                        : company.State is SyncAgentCompanyState.Stale ||
                          api.State is OnlineApiHealthState.Disabled or OnlineApiHealthState.Unavailable
                            ? MessageBoxIcon.Warning
                            : MessageBoxIcon.Information;
                PosMessageBox.Show(
                    this,
                    $"Empresa esperada: {_configuration.CompanyId}\n" +
                    $"Empresa do Sync: {runningCompany}\n" +
                    $"Sincronizador: {company.Message}\n" +
                    $"Estado interno: {(string.IsNullOrWhiteSpace(company.AgentState) ? "não disponível" : company.AgentState)}\n" +
                    $"Última atividade: {lastCheck}\n\n" +
                    $"API: {api.Message}\n" +
                    $"Chave API: {apiKey}",
                    "Estado do Sync",
                    icon: icon);
            }
        }
        catch (Exception ex)
        {
            // Any failure in either check, or in showing the details, ends here. The card is then
            // marked as an error.
            AppDiagnostics.Log(ex, "Diagnóstico do Sync no cabeçalho do POS Farmácia");
            if (_syncStatusCard is not null)
            {
                _syncStatusCard.Detail = $"E{_configuration.CompanyId}";
                _syncStatusCard.StatusText = "ERRO";
                _syncStatusCard.AccessibleDescription = "Não foi possível concluir o diagnóstico do Sync.";
                _themeManager.Register(_syncStatusCard, PosThemeRole.Danger);
            }
            if (showDetails) PosMessageBox.Show(this, "Não foi possível concluir o diagnóstico do Sync.", "Estado do Sync", icon: MessageBoxIcon.Error);
        }
        finally
        {
            // The flag is cleared even after a failure, so later ticks can run again. The pharmacy
            // screen always receives the card's final status text.
            _refreshingSyncHealth = false;
            _pharmacyScreen.SetConnection(_syncStatusCard.StatusText);
        }
    }

    private void ApplySyncHealth(SyncAgentCompanyCheck company, OnlineApiHealthCheck api)
    {
        if (_syncStatusCard is null) return;
        // The card starts as Positive. An agent state of "Running" gives ACTIVO, "Idle" gives
        // ESPERA, and any other value also gives ACTIVO.
        var role = PosThemeRole.Positive;
        var text = company.AgentState.Equals("Running", StringComparison.OrdinalIgnoreCase)
            ? "ACTIVO"
            : company.AgentState.Equals("Idle", StringComparison.OrdinalIgnoreCase)
                ? "ESPERA"
                : "ACTIVO";
        // Only these five company states change the result. Any other state keeps the Positive
        // role and the text above.
        switch (company.State)
        {
            case SyncAgentCompanyState.CompanyMismatch:
                role = PosThemeRole.Danger;
                text = "EMPRESA ERRADA";
                break;
            case SyncAgentCompanyState.AgentStopped:
                role = PosThemeRole.Danger;
                text = "PARADO";
                break;
            case SyncAgentCompanyState.Invalid:
                role = PosThemeRole.Danger;
                text = "ESTADO INVÁLIDO";
                break;
            case SyncAgentCompanyState.Error:
                role = PosThemeRole.Danger;
                text = "ERRO SYNC";
                break;
            case SyncAgentCompanyState.Stale:
                role = PosThemeRole.Warning;
                text = "SEM ACTIVIDADE";
                break;
        }
        // Company Danger takes priority and skips the API check. An API Warning or Danger replaces
        // a company Stale warning, so Stale plus Unavailable shows "API INDISP.".
        if (role != PosThemeRole.Danger)
        {
            switch (api.State)
            {
                case OnlineApiHealthState.NoKey:
                    role = PosThemeRole.Danger;
                    text = "SEM CHAVE";
                    break;
                case OnlineApiHealthState.Invalid:
                    role = PosThemeRole.Danger;
                    text = "API INVÁLIDA";
                    break;
                case OnlineApiHealthState.Unauthorized:
                    role = PosThemeRole.Danger;
                    text = "CHAVE REJEITADA";
                    break;
                case OnlineApiHealthState.Error:
                    role = PosThemeRole.Danger;
                    // When a status code is present it is shown, for example "API 503".
                    text = api.StatusCode is null ? "ERRO API" : $"API {api.StatusCode}";
                    break;
                case OnlineApiHealthState.Unavailable:
                    role = PosThemeRole.Warning;
                    text = "API INDISP.";
                    break;
                case OnlineApiHealthState.Disabled:
                    role = PosThemeRole.Warning;
                    text = "API DESLIGADA";
                    break;
            }
        }
        // The detail shows the company the sync agent reports as running, or the configured
        // company when none is reported, for example "E12".
        _syncStatusCard.Detail = $"E{company.RunningCompanyId ?? _configuration.CompanyId}";
        _syncStatusCard.StatusText = text;
        _syncStatusCard.AccessibleDescription = $"{company.Message} {api.Message}";
        _themeManager.Register(_syncStatusCard, role);
    }

    private void StartOnlineOrderPolling()
    {
        // Polling starts only when online orders are enabled, and it starts once. With PollSeconds
        // of 30, the interval is 30000 ms.
        if (!_onlineOrderManager.Enabled) return;
        if (_onlineOrderTimer is not null) return;
        _onlineOrderTimer = new System.Windows.Forms.Timer { Interval = _onlineOrderManager.PollSeconds * 1000 };
        _onlineOrderTimer.Tick += async (_, _) => await RefreshOnlineOrdersAsync();
        _onlineOrderTimer.Start();
        _ = RefreshOnlineOrdersAsync();
    }

    private async Task RefreshOnlineOrdersAsync()
    {
        if (_refreshingOnlineOrders || IsDisposed) return;
        _refreshingOnlineOrders = true;
        try
        {
            // The orders are refreshed even without an open shift, but importing needs a shift.
            var shift = _operations.ReadOpenShiftForSales(true);
            var orders = await _onlineOrderManager.RefreshAsync(shift?.Id);
            var imported = 0;
            var failures = 0;
            if (shift is not null)
            {
                // Only mobile employee orders are imported. Each order has its own try, so one
                // failure is counted and logged without stopping the rest.
                foreach (var order in orders.Where(order => order.Channel == OnlineOrderChannel.Employee))
                {
                    try
                    {
                        // An order from a different shift is counted as a failure rather than
                        // imported.
                        if (order.ShiftId != shift.Id) throw new InvalidOperationException("A venda do empregado pertence a outro turno.");
                        var lines = order.Lines.Where(line => line.Status == OnlineOrderStatus.Pending).ToList();
                        // An order with no pending lines is skipped and counted as neither
                        // imported nor failed.
                        if (lines.Count == 0) continue;
                        var account = _sale.ImportEmployeeDraft(order, shift.Id, shift.RegisterTypeId, shift.RegisterName);
                        // The decision accepts every pending line, rejects none and links them to
                        // the new account. The operator name falls back to "Empregado" when it is
                        // blank.
                        await _onlineOrderManager.RecordDecisionAsync(new OnlineOrderDecision(
                            order.Id, order.Version,
                            lines.Select(line => line.Id).ToList(), Array.Empty<string>(),
                            0,
                            account.Id, order.OperatorId,
                            string.IsNullOrWhiteSpace(order.OperatorName) ? "Empregado" : order.OperatorName,
                            DateTime.UtcNow));
                        imported++;
                    }
                    catch (Exception ex)
                    {
                        failures++;
                        AppDiagnostics.Log(ex, $"Importação da venda POS Farmácia online {order.Id}");
                    }
                }
            }
            // For example, 3 imports give "3 NOVAS VENDAS ONLINE SUSPENSAS". When anything was
            // imported, failures get no message of their own.
            if (imported > 0)
            {
                Feedback(true, imported == 1 ? "NOVA VENDA ONLINE SUSPENSA" : $"{imported} NOVAS VENDAS ONLINE SUSPENSAS");
                RefreshAll();
            }
            else if (failures > 0) Feedback(false, failures == 1 ? "ERRO AO IMPORTAR VENDA ONLINE" : $"{failures} ERROS AO IMPORTAR VENDAS ONLINE");
        }
        catch (Exception ex)
        {
            AppDiagnostics.Log(ex, "Actualização dos pedidos online no POS Farmácia");
        }
        finally { _refreshingOnlineOrders = false; }
    }

    /// <summary>
    /// A feature is on only when it is both configured as active and listed as supported.
    /// </summary>
    private bool Feature(MiniFeature feature) => _settings.ActiveFeatures.Contains(feature) && MiniSettings.SupportedFeatures().Contains(feature);

    private void OpenCashDrawer()
    {
        // When the drawer is disabled, an exception is thrown whose message says where to
        // configure it. A denied authorization returns without any message.
        if (!_settings.CashDrawer.Enabled)
        {
            throw new InvalidOperationException("A abertura da gaveta ainda não está configurada. Abra Configuração POS > Opções POS Farmácia > Gaveta.");
        }
        if (!AuthorizeOperation(RestrictedOperation.OpenCashDrawer, "Abertura da gaveta de dinheiro", null, null).Granted) return;
        CashDrawerController.Open(_settings.CashDrawer);
        Feedback(true, "COMANDO DE ABERTURA ENVIADO À GAVETA");
    }

    private void ProcessSearch()
    {
        // Scanner input is normalized first, and a PLU match ends the search before the product
        // search runs.
        var query = ProductSearchService.NormalizeScannerInput(_search.Text);
        if (TryProcessPlu(query)) return;
        var result = _productSearch.Search(_sale.Products, query, _settings.SearchFields);
        // The pharmacy fallback runs only for a non-exact, non-empty query when a profile lookup
        // is set. It matches available products whose active ingredient, dosage or presentation
        // contains the query.
        if (result.Match != ProductSearchMatch.Exact && query.Length > 0 && PharmacyProductLookup is not null)
        {
            var pharmacyMatches = _sale.Products.Where(product => {
                if (!product.IsAvailable) return false;
                var profile = PharmacyProductLookup(product.Id);
                if (profile is null) return false;
                return new[] { profile.ActiveIngredient, profile.Dosage, profile.Presentation }
                    .Any(value => TextSearch.Contains(value, query));
            });
            // The lists are merged, duplicate ids are dropped with the first kept, and the result
            // is sorted by name. It is then marked Partial, or None when empty.
            var combined = result.Products.Concat(pharmacyMatches).DistinctBy(product => product.Id).OrderBy(product => product.Name).ToList();
            result = new ProductSearchResult(
                combined.Count == 0 ? ProductSearchMatch.None : ProductSearchMatch.Partial,
                combined,
                null,
                null,
                0);
        }
        if (result.Match == ProductSearchMatch.None)
        {
            ShowProductNotFound(query);
            return;
        }

        Product? selectedProduct = null;
        if (result.HasDuplicateExactCode)
        {
            // The sorted ids come from ExactSources when present, otherwise from the products
            // found.
            var ids = result.ExactSources?.Keys.OrderBy(id => id).ToArray()
                ?? result.Products.Select(product => product.Id).OrderBy(id => id).ToArray();
            AppDiagnostics.Log(
                new InvalidDataException($"O valor exacto «{query}» está associado aos artigos ERP {string.Join(", ", ids)}."),
                "Código de artigo duplicado no POS Farmácia");
            // With at most one product there is nothing to choose between, so a warning is shown
            // and nothing is added.
            if (result.Products.Count <= 1)
            {
                PosMessageBox.Show(this,
                    "O código introduzido está associado a mais de um artigo. Corrija a duplicação nas fichas dos artigos antes de continuar.",
                    "Código de artigo duplicado",
                    icon: MessageBoxIcon.Warning);
                return;
            }
            using var duplicates = new ProductSelectionDialog(
                result.Products,
                _themeManager,
                "Código duplicado — seleccione o artigo");
            if (duplicates.ShowDialog(this) != DialogResult.OK) return;
            selectedProduct = duplicates.SelectedProduct;
        }
        else if (result.Products.Count == 1)
        {
            selectedProduct = result.Products[0];
            // A single exact match is added directly. A single partial match asks for confirmation
            // unless AutoAddSinglePartialResult is set.
            if (result.Match == ProductSearchMatch.Partial && !_settings.AutoAddSinglePartialResult &&
                PosMessageBox.Show(this, $"Adicionar «{selectedProduct.Name}»?", "Confirmar artigo",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
        }
        else
        {
            using var picker = new ProductSelectionDialog(result.Products, _themeManager, "Vários artigos encontrados");
            if (picker.ShowDialog(this) != DialogResult.OK) return;
            selectedProduct = picker.SelectedProduct;
        }
        // The dialog can return OK without a selected product, so null is checked before adding.
        if (selectedProduct is null) return;
        // One unit is added, and the query is passed along with the product.
        AddSelectedProduct(selectedProduct, 1m, query);
    }
}
