/*
 * Edits the ADV integration settings held in the store. The constructor reads one configuration
 * object and builds a labelled control for each setting using the base form's helpers. The Save
 * button copies every control back into that same object, validates it only when the integration
 * is enabled, writes it to the store and closes the dialog with OK. The ERP entities button only
 * invokes the callback it was given.
 */
namespace Zenvitor.PosMini.WinForms;

internal sealed class AdvSettingsDialog : PharmacyEditorForm
{
    internal AdvSettingsDialog(Zenvitor.PosFarmacia.Adv.AdvConfigurationStore store, Action entities)
        : base("Configuração ADV", "ADV / Oracle · credenciais encriptadas por empresa, posto e utilizador Windows.\nOs códigos e acessos devem ser fornecidos pela ADV.", 830, 700)
    {
        // This object is filled by the form, changed in place by Save and passed back to
        // store.Save.
        var c = store.Read();
        var enabled = Field("Integração ADV", new CheckBox { Text = "Activar neste posto", Checked = c.Enabled });
        var environment = Field("Ambiente", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList });
        environment.Items.AddRange(["Testes / homologação", "Produção"]);
        // The clamp keeps an out-of-range stored value from breaking the list; for example, 3
        // becomes index 1. Save casts the index straight back to the enum, so the item order must
        // match enum values 0 and 1.
        environment.SelectedIndex = Math.Clamp((int)c.Environment, 0, 1);
        var token = TextField("Endereço de autenticação OAuth2", c.TokenEndpoint, false);
        var provider = TextField("Identificador do prestador (Provider ID)", c.ProviderId, false);
        var webservice = TextField("ID do webservice (SYS_GUID)", c.WebserviceId, false);
        var local = TextField("Local de atendimento (LocalCode)", c.LocalCode, false);
        // The credential boxes always start empty, and stored credentials are never shown; Save
        // changes them only when text is typed.
        var client = TextField("Client ID · vazio conserva o existente", "", true);
        var secret = TextField("Client Secret · vazio conserva o existente", "", true);
        var authentication = Field("Método de autenticação OAuth2", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList });
        // The items are the enum values themselves, which is what lets Save cast SelectedItem
        // directly back to the enum.
        authentication.Items.AddRange([.. Enum.GetValues<Zenvitor.PosFarmacia.Adv.AdvTokenAuthenticationMethod>()]);
        authentication.SelectedItem = c.TokenAuthenticationMethod;
        var scope = TextField("Scope de elegibilidade · vazio usa o oficial", c.Scope, false);
        // NumericUpDown rejects a Value outside Minimum–Maximum, so the stored value is clamped
        // first; for example, 200 shows as 120.
        var timeout = Field("Tempo limite (segundos)", new NumericUpDown { Minimum = 5, Maximum = 120, Value = Math.Clamp(c.TimeoutSeconds, 5, 120) });
        // The status text depends only on whether a secret is stored.
        Field("Estado dos acessos", new Label { Text = string.IsNullOrEmpty(c.ClientSecret) ? "Por configurar" : "Credenciais guardadas; não são mostradas", TextAlign = ContentAlignment.MiddleLeft });
        Field("Facturas, notas e catálogo", new Label { Text = "Indisponíveis na especificação de 24/06/2026. Preencher abaixo apenas com dados posteriores fornecidos pela ADV.", AutoEllipsis = true }, 66);
        var extraScope = TextField("Scope dos serviços adicionais", c.ExtendedServicesScope, false);
        var create = TextField("Endpoint de criação de factura", c.ClaimCreateEndpoint, false);
        var update = TextField("Endpoint de actualização de factura", c.ClaimUpdateEndpoint, false);
        var cancel = TextField("Endpoint de cancelamento de factura", c.ClaimCancelEndpoint, false);
        var notes = TextField("Endpoint de notas de crédito / débito", c.CreditDebitNoteEndpoint, false);
        var reference = TextField("Endpoint de dados de referência", c.ReferenceDataEndpoint, false);
        ActionButton("Entidades ERP", entities, false);
        ActionButton("Guardar", () =>
        {
            c.Enabled = enabled.Checked;
            c.Environment = (Zenvitor.PosFarmacia.Adv.AdvEnvironment)environment.SelectedIndex;
            c.TokenEndpoint = token.Text.Trim();
            c.ProviderId = provider.Text.Trim();
            c.WebserviceId = webservice.Text.Trim();
            c.LocalCode = local.Text.Trim();
            c.Scope = scope.Text.Trim();
            // Blank or whitespace-only input keeps the existing credential. The client ID is
            // trimmed, but the secret is stored exactly as typed.
            if (!string.IsNullOrWhiteSpace(client.Text)) c.ClientId = client.Text.Trim();
            if (!string.IsNullOrWhiteSpace(secret.Text)) c.ClientSecret = secret.Text;
            c.TimeoutSeconds = (int)timeout.Value;
            c.TokenAuthenticationMethod = (Zenvitor.PosFarmacia.Adv.AdvTokenAuthenticationMethod)authentication.SelectedItem!;
            c.ExtendedServicesScope = extraScope.Text.Trim();
            c.ClaimCreateEndpoint = create.Text.Trim();
            c.ClaimUpdateEndpoint = update.Text.Trim();
            c.ClaimCancelEndpoint = cancel.Text.Trim();
            c.CreditDebitNoteEndpoint = notes.Text.Trim();
            c.ReferenceDataEndpoint = reference.Text.Trim();
            // Validation runs before the save and only for an enabled integration, so a disabled
            // one can be stored with incomplete fields.
            if (c.Enabled) c.Validate();
            store.Save(c);
            // Setting DialogResult closes the form when it is shown modally.
            DialogResult = DialogResult.OK;
        });
    }
}
