/*
 * Provides a two-tab settings dialog for co-payment entities. One tab lists the stored entity
 * profiles and lets staff add, edit or remove them, with a nested modal editor building each
 * profile. The other tab chooses which entities this station allows and accepts new credentials
 * for the entity highlighted in that list. Every change is written straight to the configuration
 * store, and Reload then rebuilds the grid and the checklist from it. Stored credential values are
 * never loaded into the text boxes, which only show whether a configured set exists.
 */
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosGourmet.WinForms;
using Zenvitor.PosMini.Core;

namespace Zenvitor.PosMini.WinForms;

/// <summary>Entity-centered participation administration backed by Access ERP customer data and encrypted station config.</summary>
internal sealed class ParticipationSettingsDialog : Form
{
    private readonly IParticipationConfigurationStore _store;
    private readonly AccessErpCustomerManager _customers;
    private readonly AccessErpPosSettingsManager _erpSettings;
    private readonly ErpUserSession _user;
    private readonly ErpPosPermissionMap _permissions;
    private readonly IReadOnlyList<SalesDocumentType> _documents;
    /// <summary>
    /// Read-only, full-row selection, so the first selected row's Tag is the profile that edit and
    /// remove act on.
    /// </summary>
    private readonly DataGridView _grid = new() { Dock = DockStyle.Fill, ReadOnly=true, AllowUserToAddRows=false, AllowUserToDeleteRows=false, RowHeadersVisible=false, SelectionMode=DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill };
    /// <summary>
    /// Holds the profile objects themselves. The check marks set the allowed entities, and the
    /// highlighted item picks whose credentials are shown or replaced.
    /// </summary>
    private readonly CheckedListBox _allowed = new() { Dock = DockStyle.Fill, CheckOnClick = true };
    /// <summary>
    /// All four credential inputs are masked boxes from Secret(). They only ever hold newly typed
    /// values, never stored ones.
    /// </summary>
    private readonly TextBox _endpoint=Secret(), _clientId=Secret(), _apiKey=Secret(), _secret=Secret();
    private readonly Label _credentialState = Theme.Label(string.Empty, 9, FontStyle.Bold, Theme.Muted);

    /// <summary>
    /// Build must run before Reload, because Reload fills the grid and the checklist that Build
    /// creates.
    /// </summary>
    internal ParticipationSettingsDialog(IParticipationConfigurationStore store,AccessErpCustomerManager customers,AccessErpPosSettingsManager erpSettings,ErpUserSession user,ErpPosPermissionMap permissions,IReadOnlyList<SalesDocumentType> documents)
    { _store=store;_customers=customers;_erpSettings=erpSettings;_user=user;_permissions=permissions;_documents=documents;Text="Comparticipações — entidades e posto";Width=980;Height=700;StartPosition=FormStartPosition.CenterParent;BackColor=Theme.Background;Build();Reload(); }

    private void Build()
    {
        _grid.Columns.Add("Entity","Entidade ERP"); _grid.Columns.Add("Api","Provider"); _grid.Columns.Add("External","Código externo"); _grid.Columns.Add("Document","Documento");
        var tabs=new TabControl{Dock=DockStyle.Fill}; var entities=new TabPage("Ficha da entidade"){Padding=new Padding(12)};
        var entityButtons=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=62,FlowDirection=FlowDirection.RightToLeft};
        var add=Theme.Button("ADICIONAR / EDITAR",Theme.Green);add.Width=210;add.Click+=(_,_)=>EditEntity();
        var remove=Theme.Button("REMOVER",Theme.Red);remove.Width=150;remove.Click+=(_,_)=>RemoveEntity();
        entityButtons.Controls.Add(add);entityButtons.Controls.Add(remove);entities.Controls.Add(_grid);entities.Controls.Add(entityButtons);
        var station=new TabPage("Configuração do posto"){Padding=new Padding(16)};
        var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2};layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,44));layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,56));
        var allowedPanel=new Panel{Dock=DockStyle.Fill,Padding=new Padding(0,34,10,0)};var allowedTitle=Theme.Label("ENTIDADES PERMITIDAS NESTE POSTO",10,FontStyle.Bold,Theme.Navy);allowedTitle.Dock=DockStyle.Top;allowedTitle.Height=32;allowedPanel.Controls.Add(_allowed);allowedPanel.Controls.Add(allowedTitle);
        // Rows 0 to 5 are fixed at 65 pixels for the title, the four fields and the state label,
        // and row 6 takes the rest of the space for the help text.
        var credentialPanel=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=7,Padding=new Padding(10,25,0,0)};for(var i=0;i<7;i++)credentialPanel.RowStyles.Add(new RowStyle(i==6?SizeType.Percent:SizeType.Absolute,i==6?100:65));
        credentialPanel.Controls.Add(Theme.Label("NOVAS CREDENCIAIS DA ENTIDADE SELECCIONADA",10,FontStyle.Bold,Theme.Navy),0,0);
        credentialPanel.Controls.Add(Field("Endpoint HTTPS",_endpoint),0,1);credentialPanel.Controls.Add(Field("Client ID",_clientId),0,2);credentialPanel.Controls.Add(Field("API key",_apiKey),0,3);credentialPanel.Controls.Add(Field("Secret / token",_secret),0,4);
        _credentialState.Dock=DockStyle.Fill;_credentialState.AutoSize=false;
        credentialPanel.Controls.Add(_credentialState,0,5);
        var help=Theme.Label("Os valores existentes nunca são mostrados. Campos vazios preservam as credenciais actuais; preencher substitui o conjunto completo.",9,FontStyle.Regular,Theme.Muted);help.Dock=DockStyle.Fill;help.AutoSize=false;credentialPanel.Controls.Add(help,0,6);
        layout.Controls.Add(allowedPanel,0,0);layout.Controls.Add(credentialPanel,1,0);station.Controls.Add(layout);
        // Moving the highlight to another entity refreshes the status label and also clears any
        // credentials typed for the previous entity.
        _allowed.SelectedIndexChanged+=(_,_)=>UpdateCredentialState();
        tabs.TabPages.Add(entities);tabs.TabPages.Add(station);
        var save=Theme.Button("GUARDAR POSTO",Theme.Green);save.Dock=DockStyle.Bottom;save.Click+=(_,_)=>SaveStation();
        Controls.Add(tabs);Controls.Add(save);
    }

    private void Reload()
    {
        // Both lists are cleared and rebuilt from the store, so this method is called after every
        // save or removal to show the persisted state.
        var entities=_store.ReadEntities();var station=_store.ReadStation();_grid.Rows.Clear();_allowed.Items.Clear();
        foreach(var profile in entities)
        {
            // A profile that doesn't use an API shows "Manual" whatever its provider type.
            var api=profile.UsesApi?profile.ProviderType.ToString():"Manual";
            // Falls back to the raw ID when the document type isn't in the list, e.g. an unknown
            // type 7 shows "ID 7".
            var document=_documents.FirstOrDefault(value=>value.Id==profile.AssociatedDocumentTypeId)?.Abbreviation??$"ID {profile.AssociatedDocumentTypeId}";
            // Rows.Add returns the new row index, which is used to attach the profile as the row's
            // Tag.
            _grid.Rows[_grid.Rows.Add(profile.EntityName,api,profile.ExternalCode,document)].Tag=profile;
            // Each item's checked state comes from whether the station currently allows that
            // entity's ID.
            _allowed.Items.Add(profile,station.Allows(profile.EntityId));
        }
        _allowed.DisplayMember=nameof(ParticipationEntityProfile.EntityName);UpdateCredentialState();
    }
    private void EditEntity()
    {
        // With no row selected, current is null and the method takes the add path.
        var current=_grid.SelectedRows.Cast<DataGridViewRow>().FirstOrDefault()?.Tag as ParticipationEntityProfile;
        ErpCustomer customer;
        // Add path: the customer comes from a selection dialog, and cancelling it or returning no
        // customer ends the method without changes.
        if(current is null){using var selector=new CustomerSelectionDialog(_customers);if(ModalMask.ShowDialog(selector,this)!=DialogResult.OK||selector.SelectedCustomer is null)return;customer=selector.SelectedCustomer;}
        else customer=_customers.Read(current.EntityId);
        using var editor=new ParticipationEntityEditor(customer,current,_documents);
        if(editor.ShowDialog(this)!=DialogResult.OK||editor.Profile is null)return;
        // Saving goes through the store right away, and Reload then reflects the change in both
        // tabs.
        _store.SaveEntity(editor.Profile);Reload();
    }
    private void RemoveEntity()
    {
        // Does nothing unless a row with a profile Tag is selected. Removal also needs a Yes in
        // the confirmation box.
        if(_grid.SelectedRows.Cast<DataGridViewRow>().FirstOrDefault()?.Tag is not ParticipationEntityProfile profile)return;
        if(PosMessageBox.Show(this,$"Remover a configuração de {profile.EntityName}?","Comparticipações",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
        _store.RemoveEntity(profile.EntityId);Reload();
    }
    private void SaveStation()
    {
        try
        {
        // The station is read fresh, so credentials stored for other entities are carried through
        // untouched.
        var station=_store.ReadStation();
        // Replaces the whole allowed set with the checked items, so unchecking an entity removes
        // it on save.
        station.AllowedEntityIds=_allowed.CheckedItems.Cast<ParticipationEntityProfile>().Select(value=>value.EntityId).ToHashSet();
        // New credentials are written only when an entity is highlighted and at least one field
        // has non-blank text. The new object replaces that entity's whole set, and any fields left
        // empty are stored empty. Endpoint and client ID are trimmed, while the API key and secret
        // are stored exactly as typed. The highlighted entity need not be checked.
        if(_allowed.SelectedItem is ParticipationEntityProfile selected && new[]{_endpoint.Text,_clientId.Text,_apiKey.Text,_secret.Text}.Any(value=>!string.IsNullOrWhiteSpace(value)))
            station.CredentialsByEntity[selected.EntityId]=new ParticipationProviderCredentials{Endpoint=_endpoint.Text.Trim(),ClientId=_clientId.Text.Trim(),ApiKey=_apiKey.Text,Secret=_secret.Text};
        // On success the typed values are cleared before Reload. Any exception from reading or
        // saving is shown as a warning and the typed fields are kept.
        _store.SaveStation(station);ClearCredentialFields();PosMessageBox.Show(this,"Configuração encriptada do posto guardada.","Comparticipações",MessageBoxButtons.OK,MessageBoxIcon.Information);Reload();
        }catch(Exception exception){PosMessageBox.Show(this,exception.Message,"Comparticipações",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
    }
    private void UpdateCredentialState()
    {
        // Clears the inputs each time it runs and re-reads the station from the store. The label
        // then reports only whether the highlighted entity has credentials whose IsConfigured is
        // true.
        ClearCredentialFields();var station=_store.ReadStation();
        _credentialState.Text=_allowed.SelectedItem is ParticipationEntityProfile profile && station.CredentialsByEntity.TryGetValue(profile.EntityId,out var credentials) && credentials.IsConfigured
            ?"CREDENCIAIS ENCRIPTADAS CONFIGURADAS":"SEM CREDENCIAIS CONFIGURADAS";
    }
    private void ClearCredentialFields(){_endpoint.Clear();_clientId.Clear();_apiKey.Clear();_secret.Clear();}
    /// <summary>
    /// UseSystemPasswordChar masks the typed text.
    /// </summary>
    private static TextBox Secret()=>new(){UseSystemPasswordChar=true};
    /// <summary>
    /// Stacks a 23-pixel caption above the given control, which fills the remaining height.
    /// </summary>
    private static Control Field(string title,Control control)
    {
        var panel=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2};panel.RowStyles.Add(new RowStyle(SizeType.Absolute,23));panel.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        var label=Theme.Label(title,9,FontStyle.Bold,Theme.Muted);label.Dock=DockStyle.Fill;label.AutoSize=false;control.Dock=DockStyle.Fill;panel.Controls.Add(label);panel.Controls.Add(control);return panel;
    }

    /// <summary>Small modal editor for the five-field EntityProfile.</summary>
    private sealed class ParticipationEntityEditor : Form
    {
        private readonly ErpCustomer _customer;
        /// <summary>
        /// Stays null unless Save succeeds, and the caller ignores the result when it is null.
        /// </summary>
        public ParticipationEntityProfile? Profile{get;private set;}
        private readonly CheckBox _enabled=new(){Text="Entidade activa",AutoSize=true},_api=new(){Text="Usa API",AutoSize=true};
        private readonly ComboBox _provider=new(){DropDownStyle=ComboBoxStyle.DropDownList},_document=new(){DropDownStyle=ComboBoxStyle.DropDownList};
        private readonly TextBox _external=new();
        public ParticipationEntityEditor(ErpCustomer customer,ParticipationEntityProfile? current,IReadOnlyList<SalesDocumentType> documents)
        {_customer=customer;Text="Ficha da entidade de comparticipação";Width=620;Height=470;StartPosition=FormStartPosition.CenterParent;BackColor=Theme.Background;Padding=new Padding(20);
            var choices=documents.Select(value=>new DocumentChoice(value.Id,value.DisplayName)).ToList();
            // When editing, a stored document ID missing from the list is put first as "ID n", so
            // the profile keeps it unless another is chosen.
            if(current is not null && choices.All(value=>value.Id!=current.AssociatedDocumentTypeId))choices.Insert(0,new(current.AssociatedDocumentTypeId,$"ID {current.AssociatedDocumentTypeId}"));
            // The combos take the editor's binding context before they are bound, so the
            // selections below find their items before the combos are added to the form.
            _document.BindingContext=_provider.BindingContext=BindingContext;_document.DataSource=choices;_document.DisplayMember=nameof(DocumentChoice.Label);_provider.DataSource=Enum.GetValues<ParticipationProviderType>();
            // A new entity defaults to enabled, no API, provider None and the first document
            // choice.
            _enabled.Checked=current?.Enabled??true;_api.Checked=current?.UsesApi??false;_provider.SelectedItem=current?.ProviderType??ParticipationProviderType.Manual;_external.Text=current?.ExternalCode??string.Empty;_document.SelectedItem=choices.FirstOrDefault(value=>value.Id==current?.AssociatedDocumentTypeId)??choices.FirstOrDefault();
            var panel=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=7};for(var i=0;i<6;i++)panel.RowStyles.Add(new RowStyle(SizeType.Absolute,58));panel.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            panel.Controls.Add(Theme.Label($"{customer.Name}  ·  NIF {customer.TaxId}  ·  ID {customer.Id}",12,FontStyle.Bold,Theme.Navy));panel.Controls.Add(_enabled);panel.Controls.Add(_api);
            panel.Controls.Add(Field("Tipo de provider",_provider));panel.Controls.Add(Field("Código externo",_external));panel.Controls.Add(Field("Documento associado",_document));
            var save=Theme.Button("GUARDAR",Theme.Green);save.Dock=DockStyle.Bottom;save.Click+=(_,_)=>Save();Controls.Add(panel);Controls.Add(save);
        }
        private void Save()
        {
            // A missing document choice raises an exception, which the catch below turns into a
            // warning while the editor stays open.
            try{if(_document.SelectedItem is not DocumentChoice document)throw new InvalidOperationException("Seleccione o documento associado.");
                // Identity fields come from the ERP customer, not from user input. If Validate
                // throws, Profile is already set but DialogResult stays unset, so the editor stays
                // open and the caller never reads it.
                Profile=new ParticipationEntityProfile{EntityId=_customer.Id,EntityName=_customer.Name,EntityTaxId=_customer.TaxId,Enabled=_enabled.Checked,UsesApi=_api.Checked,ProviderType=(ParticipationProviderType)_provider.SelectedItem!,ExternalCode=_external.Text.Trim(),AssociatedDocumentTypeId=document.Id};Profile.Validate();DialogResult=DialogResult.OK;}
            catch(Exception exception){PosMessageBox.Show(this,exception.Message,"Entidade",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
        }
        /// <summary>
        /// Combo box item pairing a document type ID with the label shown for it.
        /// </summary>
        private sealed record DocumentChoice(int Id,string Label);
    }
}
