/*
 * Builds the pharmacy counter screen from nested TableLayoutPanels and exposes setters that write
 * plain text into its labels. The constructor receives the product grid, search box, action strip,
 * customer action host and the subtotal, discount and total labels from the caller. It docks them
 * into fixed slots and turns clicks on the brand, terminal, shift, connection and two detail
 * buttons into events. Every panel and label is registered with the theme manager so ApplyPalette
 * can recolor the whole tree. ApplySize, which also re-runs on DPI change, switches row heights,
 * fonts and densities between a normal and a compact layout.
 */
namespace Zenvitor.PosMini.WinForms;

internal sealed class PharmacyScreen : UserControl
{
    private new int DeviceDpi => ControlDpi.Of(this);
    private readonly PosThemeManager _theme;
    /// <summary>
    /// These tables are kept as fields because ApplySize later rewrites their row and column styles
    /// by index, so the indexes used there must match the styles added in the constructor.
    /// </summary>
    private readonly TableLayoutPanel _root, _content, _summary, _header;
    private readonly TableLayoutPanel _customer, _detailBody, _bottomDetails, _cartLayout;
    private readonly PharmacyProductGrid _grid;
    private readonly PharmacySearchControl _search;
    private readonly Label _operator, _terminal, _shift, _connection, _clock;
    private readonly Label _customerName, _taxId, _phone, _card, _entity, _participationEntity, _method, _state, _amount, _verified;
    private readonly Label _participationTitle, _subtotalCaption, _coveredTotal, _summaryNote;
    private readonly Label _version, _database, _devices;
    private readonly Label _productName, _ingredient, _dosage, _presentation, _stock, _price, _coverage, _rx, _alternative, _lot, _total;
    private readonly Panel _participationPanel;
    /// <summary>
    /// Created empty here and exposed so the caller can fill the header's last column with its own
    /// controls.
    /// </summary>
    internal TableLayoutPanel HeaderTools { get; }
    /// <summary>
    /// Empty two-row container (64% / 36%) beside the totals summary that the caller fills with
    /// payment controls.
    /// </summary>
    internal TableLayoutPanel PaymentHost { get; }
    /// <summary>
    /// These events carry no logic of their own; they re-raise clicks from child controls with this
    /// screen as sender.
    /// </summary>
    internal event EventHandler? BrandClicked, TerminalClicked, ConnectionClicked, ParticipationDetailsClicked, ProductDetailsClicked;

    /// <summary>
    /// The passed-in controls are not created here, but their Dock and Margin are overwritten. The
    /// total label is kept as a field so ApplySize can resize its font and ApplyPalette can give it
    /// the brand role again.
    /// </summary>
    internal PharmacyScreen(PosThemeManager theme, PharmacyProductGrid grid, PharmacySearchControl search, FlowLayoutPanel actions, Panel customerActionHost, Label subtotal, Label discount, Label total)
    {
        _theme = theme; _grid = grid; _search = search; _total = total;
        AutoScaleMode = AutoScaleMode.Inherit;
        Margin = Padding.Empty;
        _root = Table(1, 7);
        _root.RowStyles.Clear();
        // A negative entry marks the single stretching row (index 3, the cart and detail area) as
        // 100% of the leftover height. Every other entry is an absolute pixel height that
        // ApplySize later overwrites.
        int[] heights = [76, 90, 78, -1, 52, 142, 30];
        foreach (var h in heights) _root.RowStyles.Add(new RowStyle(h < 0 ? SizeType.Percent : SizeType.Absolute, h < 0 ? 100 : h));
        Controls.Add(_root);

        _header = Table(7, 1); _header.Padding = new Padding(20, 9, 20, 9);
        // In SetColumns a negative width means absolute pixels and a positive one means a
        // percentage. Here the brand column is 242 px, the clock 145 px and HeaderTools 90 px, and
        // the four middle columns share the rest 25:23:12:19.
        SetColumns(_header, -242, 25, 23, 12, 19, -145, -90);
        var brand = new PharmacyBrand { Dock = DockStyle.Fill, Margin = Padding.Empty, Cursor = Cursors.Hand };
        brand.Click += (_, e) => BrandClicked?.Invoke(this, e); theme.Register(brand, PosThemeRole.Surface);
        _operator = Label("Operador: —", 10); _terminal = Label("Posto: —", 10); _shift = Label("Sem turno", 10, true);
        _connection = Label("●  Ligação: a validar", 10); _clock = Label("—", 11, true); _clock.TextAlign = ContentAlignment.MiddleRight;
        // The chained assignment gives all three labels the hand cursor. Clicking the shift label
        // raises TerminalClicked, the same event as clicking the terminal label.
        _terminal.Cursor = _shift.Cursor = _connection.Cursor = Cursors.Hand;
        _terminal.Click += (_, e) => TerminalClicked?.Invoke(this, e);
        _shift.Click += (_, e) => TerminalClicked?.Invoke(this, e);
        _connection.Click += (_, e) => ConnectionClicked?.Invoke(this, e);
        HeaderTools = Table(2, 1);
        _header.Controls.Add(brand, 0, 0); _header.Controls.Add(_operator,1,0); _header.Controls.Add(_terminal,2,0); _header.Controls.Add(_shift,3,0); _header.Controls.Add(_connection,4,0); _header.Controls.Add(_clock,5,0); _header.Controls.Add(HeaderTools,6,0);
        _root.Controls.Add(_header, 0, 0); Border(_header, true);

        _customer = Table(6, 1); _customer.Padding = new Padding(20, 8, 20, 10);
        // The five customer fields share the width by percentage, and the last column holds the
        // caller's customer action host at a fixed 202 px (187 or 220 after ApplySize).
        SetColumns(_customer, 25, 16, 16, 16, 27, -202);
        _customerName = Label("Consumidor final", 11, true); _taxId = Label("999999999", 11); _phone = Label("—", 11); _card = Label("—", 11);
        _entity = Label("Sem entidade selecionada", 10, true);
        (string Caption, Label Value)[] customerFields = [("Cliente", _customerName),("NIF", _taxId),("Telefone", _phone),("Cartão / referência", _card),("Entidade de comparticipação", _entity)];
        for (var i = 0; i < customerFields.Length; i++) _customer.Controls.Add(Field(customerFields[i].Caption, customerFields[i].Value), i, 0);
        customerActionHost.Dock = DockStyle.Fill; customerActionHost.Margin = new Padding(12, 1, 0, 1); _customer.Controls.Add(customerActionHost, 5, 0);
        _root.Controls.Add(_customer, 0, 1);

        var searchPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 2, 20, 12), Margin = Padding.Empty };
        search.Dock = DockStyle.Fill; search.Margin = Padding.Empty; searchPanel.Controls.Add(search); _root.Controls.Add(searchPanel, 0, 2);

        _content = Table(2, 1); _content.Padding = new Padding(20, 0, 20, 10); SetColumns(_content, 100, -345);
        // Row 1 of the cart layout holds the co-payment panel at 89 px. SetParticipationVisible
        // collapses it to 0, so the grid in row 0 takes the freed height.
        var left = _cartLayout = Table(1, 2); left.RowStyles.Clear(); left.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); left.RowStyles.Add(new RowStyle(SizeType.Absolute, 89)); left.Margin = new Padding(0, 0, 12, 0);
        var gridHost = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty }; grid.Dock = DockStyle.Fill; gridHost.Controls.Add(grid); left.Controls.Add(gridHost, 0, 0);
        _participationPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 6, 12, 6), Margin = new Padding(0, 9, 0, 0) };
        var participation = Table(6, 2); participation.RowStyles.Clear(); participation.RowStyles.Add(new RowStyle(SizeType.Absolute, 24)); participation.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); SetColumns(participation, 30, 11, 15, 21, 23, -170);
        _participationTitle = Label("◇  Comparticipação", 10, true); participation.Controls.Add(_participationTitle, 0, 0); participation.SetColumnSpan(_participationTitle, 6);
        _participationEntity = Label("Sem entidade selecionada", 9.5f); _method = Label("—", 10); _state = Label("Por aplicar", 10, true); _amount = Label("0,00 Kz", 10, true); _verified = Label("—", 9.5f);
        (string Caption, Label Value)[] participationFields = [("Entidade", _participationEntity),("Método", _method),("Estado", _state),("Comparticipação", _amount),("Última verificação", _verified)];
        // Only the first five columns get caption/value fields. Column 5 of the same row is
        // reserved for the details button added below.
        for (var i = 0; i < 5; i++) participation.Controls.Add(Field(participationFields[i].Caption, participationFields[i].Value, true), i, 1);
        var participationDetails = new PharmacyActionButton("Ver detalhes", "participation", "F10") { Dock = DockStyle.Fill, Compact = true, Margin = new Padding(3, 3, 0, 0) };
        participationDetails.Click += (_, e) => ParticipationDetailsClicked?.Invoke(this, e); theme.Register(participationDetails, PosThemeRole.Surface);
        participation.Controls.Add(participationDetails, 5, 1);
        // The pen colour is read from the theme on each paint, so the warning-coloured outline
        // follows palette changes on the next repaint. The rectangle is drawn one pixel inside the
        // width and height so that its right and bottom edges stay visible.
        _participationPanel.Controls.Add(participation); _participationPanel.Paint += (_, e) => { using var pen = new Pen(_theme.Colors.Warning); e.Graphics.DrawRectangle(pen, 0, 0, _participationPanel.Width - 1, _participationPanel.Height - 1); };
        left.Controls.Add(_participationPanel, 0, 1); _content.Controls.Add(left, 0, 0);

        var detail = Table(1, 2); detail.Padding = new Padding(1); detail.RowStyles.Clear(); detail.RowStyles.Add(new RowStyle(SizeType.Absolute, 40)); detail.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        var title = Label("Detalhes do item selecionado", 10.5f, true); title.Padding = new Padding(14, 0, 6, 0); theme.Register(title, PosThemeRole.BackgroundAlt); detail.Controls.Add(title,0,0);
        var body = _detailBody = Table(1, 8);
        body.Padding = new Padding(14, 9, 14, 10);
        body.AutoScroll = true;
        // Rows 0 to 6 are fixed heights that ApplySize replaces with compact values. Row 7
        // stretches to 100% and holds the generic-alternative, lot and product-information block.
        body.RowStyles.Clear(); int[] rows=[46,43,58,30,30,30,30,-1]; foreach(var r in rows) body.RowStyles.Add(new RowStyle(r<0?SizeType.Percent:SizeType.Absolute,r<0?100:r));
        _productName=Label("Selecione um artigo",11,true); _ingredient=Label("—",10); _dosage=Label("—",10); _presentation=Label("—",10); _stock=Label("—",10,true);_price=Label("—",10); _coverage=Label("—",10);_rx=Label("—",10);_alternative=Label("—",10);_lot=Label("",9);
        body.Controls.Add(Field("Produto",_productName,false),0,0); body.Controls.Add(Field("Princípio ativo",_ingredient,false),0,1);
        var variant=Table(1,3); variant.RowStyles.Clear(); variant.RowStyles.Add(new RowStyle(SizeType.Absolute,18)); variant.RowStyles.Add(new RowStyle(SizeType.Percent,50));variant.RowStyles.Add(new RowStyle(SizeType.Percent,50));
        var variantTitle=Label("Dosagem / Apresentação",8.5f); theme.Register(variantTitle,PosThemeRole.SecondaryText); variant.Controls.Add(variantTitle,0,0);variant.Controls.Add(_dosage,0,1);variant.Controls.Add(_presentation,0,2); body.Controls.Add(variant,0,2);
        body.Controls.Add(KeyValue("Stock disponível",_stock),0,3);body.Controls.Add(KeyValue("Preço unitário",_price),0,4);body.Controls.Add(KeyValue("Comparticipação",_coverage),0,5);body.Controls.Add(KeyValue("Receita necessária",_rx),0,6);
        var bottom = _bottomDetails = Table(1,3); bottom.RowStyles.Clear(); bottom.RowStyles.Add(new RowStyle(SizeType.Absolute,42)); bottom.RowStyles.Add(new RowStyle(SizeType.Percent,100)); bottom.RowStyles.Add(new RowStyle(SizeType.Absolute,32));
        bottom.Controls.Add(Field("Alternativa genérica",_alternative,false),0,0);bottom.Controls.Add(_lot,0,1);
        var productInformation=new PharmacyActionButton("Ficha farmacêutica","products",""){Dock=DockStyle.Fill,Compact=true,Margin=Padding.Empty};
        productInformation.Click += (_, e) => ProductDetailsClicked?.Invoke(this, e); theme.Register(productInformation,PosThemeRole.Surface);
        bottom.Controls.Add(productInformation,0,2);body.Controls.Add(bottom,0,7);
        detail.Controls.Add(body,0,1); Border(detail, false); _content.Controls.Add(detail,1,0); _root.Controls.Add(_content,0,3);

        // Wrapping and scrolling are turned off, so all action buttons stay on one line. Buttons
        // that do not fit are clipped rather than moved to a second row.
        var actionHost=new Panel{Dock=DockStyle.Fill,Padding=new Padding(20,0,20,9),Margin=Padding.Empty};actions.Dock=DockStyle.Fill;actions.FlowDirection=FlowDirection.LeftToRight;actions.WrapContents=false;actions.AutoScroll=false;actions.Padding=Padding.Empty;actions.Margin=Padding.Empty;actionHost.Controls.Add(actions); _root.Controls.Add(actionHost,0,4);

        // The summary takes 71% of the bottom area and PaymentHost the remaining 29%. The summary
        // has a stretching metrics row above a 24 px note row.
        var bottomArea=Table(2,1); bottomArea.Padding=new Padding(20,0,20,11);SetColumns(bottomArea,71,29); _summary=Table(4,2); _summary.Margin=new Padding(0,0,12,0);_summary.Padding=new Padding(10,4,10,3);_summary.RowStyles.Clear();_summary.RowStyles.Add(new RowStyle(SizeType.Percent,100));_summary.RowStyles.Add(new RowStyle(SizeType.Absolute,24)); SetColumns(_summary,24,21,25,30);
        _subtotalCaption=Label("Subtotal (0 itens)",10);_coveredTotal=Label("0,00 Kz",18,true);
        _summary.Controls.Add(Metric(_subtotalCaption,subtotal),0,0);_summary.Controls.Add(Metric(Label("Desconto",10),discount),1,0);_summary.Controls.Add(Metric(Label("Comparticipação (total)",10),_coveredTotal),2,0);_summary.Controls.Add(Metric(Label("Total a pagar cliente",10),total),3,0);
        _summaryNote = Label("Adicione artigos para iniciar o atendimento.",8.5f); _summaryNote.Padding=new Padding(5,0,0,0);theme.Register(_summaryNote,PosThemeRole.SecondaryText);_summary.Controls.Add(_summaryNote,0,1);_summary.SetColumnSpan(_summaryNote,4);
        // The total label gets AutoEllipsis so a long amount in the large font is cut with an
        // ellipsis instead of overflowing its cell.
        Border(_summary);total.AutoEllipsis=true;theme.Register(total,PosThemeRole.Brand);theme.Register(_coveredTotal,PosThemeRole.Positive);
        PaymentHost=Table(1,2);PaymentHost.RowStyles.Clear();PaymentHost.RowStyles.Add(new RowStyle(SizeType.Percent,64));PaymentHost.RowStyles.Add(new RowStyle(SizeType.Percent,36));
        bottomArea.Controls.Add(_summary,0,0);bottomArea.Controls.Add(PaymentHost,1,0);_root.Controls.Add(bottomArea,0,5);
        var footer=Table(3,1);footer.Padding=new Padding(20,0,20,0);SetColumns(footer,25,45,30);_version=Label("Versão: —",8.5f);_database=Label("Base de dados: LOCAL",8.5f);_devices=Label("",8.5f);_devices.TextAlign=ContentAlignment.MiddleRight;_database.TextAlign=ContentAlignment.MiddleCenter;
        footer.Controls.Add(_version,0,0);footer.Controls.Add(_database,1,0);footer.Controls.Add(_devices,2,0);_root.Controls.Add(footer,0,6);theme.Register(footer,PosThemeRole.BackgroundAlt);
        // The screen registers itself last, then ApplyPalette runs once so every control
        // registered above receives its initial colours.
        theme.Register(this, PosThemeRole.Surface); ApplyPalette();
    }

    /// <summary>
    /// Starts every table with equal percentage columns and rows (for example 7 columns at about
    /// 14.29% each). Callers that need other sizes clear these styles and add their own. Each table
    /// is registered as a Surface so it follows the theme.
    /// </summary>
    private TableLayoutPanel Table(int columns,int rows){var t=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=columns,RowCount=rows,Margin=Padding.Empty,Padding=Padding.Empty};for(var i=0;i<columns;i++)t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f/columns));for(var i=0;i<rows;i++)t.RowStyles.Add(new RowStyle(SizeType.Percent,100f/rows));_theme.Register(t,PosThemeRole.Surface);return t;}
    private static void SetColumns(TableLayoutPanel table,params float[] widths){table.ColumnStyles.Clear();foreach(var width in widths)table.ColumnStyles.Add(new ColumnStyle(width<0?SizeType.Absolute:SizeType.Percent,Math.Abs(width)));}
    /// <summary>
    /// Every text element goes through this helper, so all labels fill their cell, cut long text
    /// with an ellipsis, and start in the Default theme role. Some callers register them again with
    /// a more specific role afterwards.
    /// </summary>
    private Label Label(string text,float size,bool bold=false){var label=new Label{Text=text,Dock=DockStyle.Fill,AutoEllipsis=true,TextAlign=ContentAlignment.MiddleLeft,Font=new Font("Segoe UI",size,bold?FontStyle.Bold:FontStyle.Regular),Margin=Padding.Empty};_theme.Register(label,PosThemeRole.Default);return label;}
    /// <summary>
    /// A caption row of fixed height (16 px when small, 17 px otherwise) sits above the value,
    /// which fills the rest. The 10 px right margin separates neighbouring fields in a row.
    /// </summary>
    private Control Field(string caption,Label value,bool small=false){var panel=Table(1,2);panel.Margin=new Padding(0,0,10,0);panel.RowStyles.Clear();panel.RowStyles.Add(new RowStyle(SizeType.Absolute,small?16:17));panel.RowStyles.Add(new RowStyle(SizeType.Percent,100));var title=Label(caption,small?8:8.5f);_theme.Register(title,PosThemeRole.SecondaryText);panel.Controls.Add(title,0,0);panel.Controls.Add(value,0,1);return panel;}
    /// <summary>
    /// This changes the passed label's alignment to right, so the value lines up against the right
    /// edge opposite its caption.
    /// </summary>
    private Control KeyValue(string caption,Label value){var panel=Table(2,1);SetColumns(panel,50,50);var title=Label(caption,8.5f);_theme.Register(title,PosThemeRole.SecondaryText);value.TextAlign=ContentAlignment.MiddleRight;panel.Controls.Add(title,0,0);panel.Controls.Add(value,1,0);return panel;}
    /// <summary>
    /// The caption takes 42% of the height and aligns to its bottom, sitting just above the value
    /// in the 58% row. Both labels passed in are changed in place.
    /// </summary>
    private Control Metric(Label caption,Label value){var panel=Table(1,2);panel.RowStyles.Clear();panel.RowStyles.Add(new RowStyle(SizeType.Percent,42));panel.RowStyles.Add(new RowStyle(SizeType.Percent,58));caption.TextAlign=ContentAlignment.BottomCenter;value.TextAlign=ContentAlignment.MiddleCenter;value.Dock=DockStyle.Fill;value.Margin=Padding.Empty;panel.Controls.Add(caption,0,0);panel.Controls.Add(value,0,1);return panel;}
    /// <summary>
    /// The handler reads the border colour at paint time. With bottomOnly it draws only the line
    /// along the last pixel row; otherwise it draws the full outline, inset by one pixel.
    /// </summary>
    private void Border(Control control,bool bottomOnly=false)=>control.Paint+=(_,e)=>{using var pen=new Pen(_theme.Colors.Border);if(bottomOnly)e.Graphics.DrawLine(pen,0,control.Height-1,control.Width,control.Height-1);else e.Graphics.DrawRectangle(pen,0,0,control.Width-1,control.Height-1);};
    /// <summary>
    /// The whole tree is themed first, then the accent labels are registered with their roles
    /// again. The grid and search take the current colours explicitly, because they are themed
    /// through their own ApplyTheme methods.
    /// </summary>
    internal void ApplyPalette(){_theme.Apply(this);_theme.Register(_stock,PosThemeRole.Positive);_theme.Register(_coverage,PosThemeRole.Positive);_theme.Register(_coveredTotal,PosThemeRole.Positive);_theme.Register(_total,PosThemeRole.Brand);_theme.Register(_participationTitle,PosThemeRole.Warning);_grid.ApplyTheme(_theme.Colors,PosThemeRole.Surface);_search.ApplyTheme(_theme.Colors,PosThemeRole.Surface);}
    internal void ApplySize(Size size)
    {
        // Converts between physical pixels and 96-DPI logical units. For example, at 144 DPI the
        // scale is 1.5, so a 1920×1080 client becomes 1280×720 logical, which is compact, and
        // Pixels(76) gives 114.
        var scale = DeviceDpi / 96f;
        int Pixels(int value) => (int)Math.Round(value * scale);
        var logical = new Size((int)Math.Round(size.Width / scale), (int)Math.Round(size.Height / scale));
        // Compact is chosen when either dimension is small: 1600×800 logical is compact because of
        // its height even though its width passes.
        var compact = logical.Width < 1500 || logical.Height < 850;
        // Layout is suspended so the many style changes below cause one layout pass, at
        // ResumeLayout(true), instead of one per assignment.
        SuspendLayout();
        // Row 3 is skipped on purpose because it is the percentage row that absorbs whatever
        // height the fixed rows leave.
        _root.RowStyles[0].Height = Pixels(compact ? 65 : 77);
        _root.RowStyles[1].Height = Pixels(compact ? 76 : 90);
        _root.RowStyles[2].Height = Pixels(compact ? 68 : 78);
        _root.RowStyles[4].Height = Pixels(compact ? 51 : 58);
        _root.RowStyles[5].Height = Pixels(compact ? 124 : 145);
        _root.RowStyles[6].Height = Pixels(compact ? 26 : 30);
        // Only the detail column is fixed. The cart column keeps its 100% share and gets the
        // remaining width.
        _content.ColumnStyles[1].Width = Pixels(compact ? 296:360);
        _header.ColumnStyles[0].Width=Pixels(compact?220:255);_header.ColumnStyles[5].Width=Pixels(compact?112:145);_customer.ColumnStyles[5].Width=Pixels(compact?187:220);
        // The array sets only the seven fixed detail rows (indexes 0 to 6) and leaves the
        // stretching row 7 alone. The lot label is hidden in compact mode to free vertical space.
        int[] detail=compact?[36,36,50,23,23,23,23]:[46,43,58,30,30,30,30];for(var i=0;i<detail.Length;i++)_detailBody.RowStyles[i].Height=Pixels(detail[i]);_bottomDetails.RowStyles[0].Height=Pixels(compact?34:42);_bottomDetails.RowStyles[2].Height=Pixels(compact?28:32);_lot.Visible=!compact;
        // The total's font is in points, which the display already scales for its DPI, so unlike
        // the pixel sizes it takes no scale factor. The recursive walk also reaches action buttons
        // inside caller-supplied containers, such as the action strip, and switches all of them to
        // compact. The font the total had is its own and is disposed once the new one is set.
        var density=PosDensity.For(logical);_grid.ApplyDensity(density,compact);_search.ApplyDensity(density);using(_total.Font)_total.Font=new Font("Segoe UI",compact?26:35,FontStyle.Bold);foreach(var button in Descendants(this).OfType<PharmacyActionButton>())button.Compact=compact;
        ResumeLayout(true);
    }
    /// <summary>
    /// After a DPI change the whole layout is recomputed from the current client size, so scaled
    /// sizes never mix two DPI values.
    /// </summary>
    protected override void OnDpiChangedAfterParent(EventArgs e){base.OnDpiChangedAfterParent(e);ApplySize(ClientSize);}
    private static IEnumerable<Control> Descendants(Control root)
    {
        // Depth-first walk that yields each control before its own children. It is lazy, so
        // controls are visited while the caller enumerates.
        foreach (Control c in root.Controls) { yield return c; foreach (var child in Descendants(c)) yield return child; }
    }
    /// <summary>
    /// Shows the time and the date on two lines in the right-aligned clock label.
    /// </summary>
    internal void SetClock(DateTime now)=>_clock.Text=now.ToString("HH:mm\ndd/MM/yyyy");
    /// <summary>
    /// A blank shift shows "Sem turno". Only the exact text "ABERTO" gets the positive role; any
    /// other value, including a blank one, is shown in the warning role.
    /// </summary>
    internal void SetOperation(string name,string terminal,string shift){_operator.Text="Operador:  "+name;_terminal.Text="Posto:  "+terminal;_shift.Text=string.IsNullOrWhiteSpace(shift)?"Sem turno":shift;_theme.Register(_shift,shift=="ABERTO"?PosThemeRole.Positive:PosThemeRole.Warning);}
    /// <summary>
    /// The state is lowercased after the fixed prefix. For example, "ONLINE" is shown as "●
    /// Ligação: online".
    /// </summary>
    internal void SetConnection(string state)=>_connection.Text="●  Ligação: "+state.ToLowerInvariant();
    /// <summary>
    /// Blank phone or card values show a dash. Name, tax id and entity are written exactly as
    /// given.
    /// </summary>
    internal void SetCustomer(string name,string taxId,string phone,string card,string entity){_customerName.Text=name;_taxId.Text=taxId;_phone.Text=string.IsNullOrWhiteSpace(phone)?"—":phone;_card.Text=string.IsNullOrWhiteSpace(card)?"—":card;_entity.Text=entity;}
    internal void SetFooter(string version,string database,string devices){_version.Text=version;_database.Text=database;_devices.Text=devices;}
    /// <summary>
    /// The grid is invalidated so it repaints along with the new totals. The subtotal and discount
    /// labels themselves are not set here; the caller owns them.
    /// </summary>
    internal void SetTotals(int count,decimal participation,string vat)
    {
        _grid.Invalidate();
        _subtotalCaption.Text=$"Subtotal ({count} {(count == 1 ? "item" : "itens")})";
        _coveredTotal.Text=$"{participation:N2} Kz";
        // The note is chosen in order. A positive participation shows the entity's share and VAT;
        // otherwise any items show only the VAT; with no items the start prompt returns. For
        // example, count 3 and participation 0 give "IVA incluído: …".
        _summaryNote.Text=participation>0?$"Responsabilidade da entidade: {participation:N2} Kz. IVA incluído: {vat}.":count>0?"IVA incluído: "+vat+".":"Adicione artigos para iniciar o atendimento.";
    }
    internal void SetParticipationVisible(bool visible)
    {
        _participationPanel.Visible=visible;
        // The row is forced to absolute sizing before its height is set. This makes a height of 0
        // collapse the row fully, and 89 restores the constructor's size.
        _cartLayout.RowStyles[1].SizeType=SizeType.Absolute;
        _cartLayout.RowStyles[1].Height=visible?89:0;
        // Both layouts are run at once so the grid resizes immediately into the freed or reclaimed
        // space.
        _cartLayout.PerformLayout();
        _content.PerformLayout();
    }
    internal void SetParticipation(string entity,string method,string state,decimal amount,DateTime? verified)
    {
        // One entity value feeds both the customer header field and the co-payment panel, so the
        // two always match after this call.
        _entity.Text=_participationEntity.Text=entity;
        _method.Text=method;
        _state.Text=state;
        _amount.Text=$"{amount:N2} Kz";
        // A null verification time shows a dash instead of a date.
        _verified.Text=verified?.ToString("dd/MM/yyyy HH:mm") ?? "—";
        _participationTitle.Text=amount>0?"◇  Comparticipação ativa":"◇  Comparticipação";
        // The state is shown as positive only when an amount is applied and the state text does
        // not contain "valid" in any case. For example, amount 500 with "Aplicada" is positive,
        // while "A validar" stays in the warning role.
        _theme.Register(_state,amount>0 && !state.Contains("valid",StringComparison.OrdinalIgnoreCase)?PosThemeRole.Positive:PosThemeRole.Warning);
    }
    internal void SetProduct(string? name,string? ingredient,string? dosage,string? presentation,string stock,string price,string coverage,bool? requiresPrescription,string alternative,string lot)
    {
        // A null name brings back the selection prompt, and blank fields show a dash. The
        // prescription flag has three states: null shows "Não configurado", true shows "Sim",
        // false shows "Não".
        _productName.Text=name??"Selecione um artigo";_ingredient.Text=Value(ingredient);_dosage.Text=Value(dosage);_presentation.Text=Value(presentation);_stock.Text=Value(stock);_price.Text=Value(price);_coverage.Text=Value(coverage);_rx.Text=requiresPrescription is null?"Não configurado":requiresPrescription.Value?"Sim":"Não";_alternative.Text=Value(alternative);_lot.Text=Value(lot);
    }
    private static string Value(string? text)=>string.IsNullOrWhiteSpace(text)?"—":text;
}
