/*
 * The ERP's POS options of this workstation (document, printers, serial devices, online orders,
 * WhatsApp) and the customer display of the company, edited in tabs and saved together. The
 * till's own settings open through the host's callback.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.IO.Ports;
using System.Windows.Forms;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

/// <summary>
/// The form reads both settings stores once, when it is built, and the edits stay only in its
/// controls until Save writes new records from them. Closing without saving writes nothing.
/// </summary>
public sealed class PosSettingsForm : Form
{
    /// <summary>
    /// A read-only form still lets its fields be edited, but it has no save button, so nothing
    /// typed is written. The till-settings button calls openTillSettings directly, and this form
    /// does not change its own state when that button is pressed.
    /// </summary>
    public PosSettingsForm(AccessErpPosSettingsManager erpSettings, CustomerDisplaySettingsManager customerDisplaySettings, bool readOnly,
        bool showTillSettings, Action openTillSettings, string title)
    {
        BackOfficeUi.Prepare(this, title, 900, 640);
        var settings = erpSettings.Read();
        var display = customerDisplaySettings.Read();
        var tabs = new TabControl { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10F) };
        // Each call adds a tab after the ones before it, so the order of the Page calls below sets
        // the order of the tabs. It returns that tab's field table, which the later Field calls
        // fill.
        TableLayoutPanel Page(string name)
        {
            var page = new TabPage(name) { BackColor = Theme.Background, AutoScroll = true };
            var fields = BackOfficeUi.Fields();
            page.Controls.Add(fields);
            tabs.TabPages.Add(page);
            return fields;
        }
        // The combo keeps its default editable style, so a stored name that is not in the list
        // stays as typed text and is saved unchanged. A printer that is no longer installed, for
        // example, is not lost.
        static ComboBox Choice(string text, IEnumerable<string> items)
        {
            var box = new ComboBox();
            box.Items.AddRange(items.Cast<object>().ToArray());
            box.Text = text;
            return box;
        }

        var general = Page("Geral");
        var document = BackOfficeUi.Field(general, "Documento de venda", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = nameof(ErpDocumentPrintSetting.Description) });
        document.Items.AddRange(settings.Documents.ToArray());
        // The installed printers are listed once here and offered in every printer choice on the
        // form.
        var printers = PrinterSettings.InstalledPrinters.Cast<string>().ToList();
        var consultation = BackOfficeUi.Field(general, "Impressora de consulta", Choice(settings.ConsultationPrinter, printers));
        var reports = BackOfficeUi.Field(general, "Pasta dos relatórios", new TextBox { Text = settings.Printing.ReportsDirectory });
        // There is one printer choice per document, built in the order of settings.Documents. Save
        // pairs them back to the documents by index, so both lists must keep the same order.
        var documentPrinters = settings.Documents.Select(value => BackOfficeUi.Field(general, "Impressora · " + value.Description, Choice(value.PrinterName, printers))).ToList();

        var devices = Page("Dispositivos");
        // The helper adds the three fields for one serial device and returns a reader. Save calls
        // that reader, so the device's values are taken as they stand when saving, not as they
        // were when the form opened.
        Func<ErpSerialDeviceSettings> Device(string name, ErpSerialDeviceSettings device)
        {
            var enabled = BackOfficeUi.Field(devices, name, new CheckBox { Text = "Activo", Checked = device.Enabled });
            var port = BackOfficeUi.Field(devices, "Porta · " + name, Choice(device.PortName, SerialPort.GetPortNames()));
            // NumericUpDown throws when Value is outside its range, so the stored speed is clamped
            // first. A stored 0, for example, shows as 300 and is saved as 300.
            var speed = BackOfficeUi.Field(devices, "Velocidade · " + name, new NumericUpDown { Minimum = 300, Maximum = 921600, Value = Math.Clamp(device.BaudRate, 300, 921600) });
            return () => new(enabled.Checked, port.Text.Trim(), (int)speed.Value);
        }
        var scanner = Device("Leitor de códigos", settings.Scanner);
        var scale = Device("Balança", settings.Scale);
        var lineDisplay = Device("Visor de linha", settings.LineDisplay);
        var terminal = Device("Terminal de pagamento", settings.PaymentTerminal);

        var services = Page("Serviços");
        var online = BackOfficeUi.Field(services, "Encomendas online", new CheckBox { Text = "Activo", Checked = settings.OnlineOrdering.Enabled });
        var onlineUrl = BackOfficeUi.Field(services, "Endereço das encomendas", new TextBox { Text = settings.OnlineOrdering.ApiUrl });
        var onlineKey = BackOfficeUi.Field(services, "Chave das encomendas", new TextBox { Text = settings.OnlineOrdering.ApiKey, UseSystemPasswordChar = true });
        // The poll interval is clamped the same way, so a stored 2 shows as 5 and is saved as 5.
        var onlinePoll = BackOfficeUi.Field(services, "Intervalo (segundos)", new NumericUpDown { Minimum = 5, Maximum = 3600, Value = Math.Clamp(settings.OnlineOrdering.PollSeconds, 5, 3600) });
        var whatsApp = BackOfficeUi.Field(services, "WhatsApp", new CheckBox { Text = "Activo", Checked = settings.WhatsApp.Enabled });
        var whatsAppUrl = BackOfficeUi.Field(services, "Endereço do WhatsApp", new TextBox { Text = settings.WhatsApp.GatewayUrl });
        var whatsAppKey = BackOfficeUi.Field(services, "Chave do WhatsApp", new TextBox { Text = settings.WhatsApp.ApiKey, UseSystemPasswordChar = true });

        var customer = Page("Visor do cliente");
        var displayOn = BackOfficeUi.Field(customer, "Visor do cliente", new CheckBox { Text = "Activo", Checked = display.Enabled });
        var monitor = BackOfficeUi.Field(customer, "Ecrã", new MonitorArrangementControl { Height = 240, SelectedDeviceName = display.DeviceName });
        var welcome = BackOfficeUi.Field(customer, "Texto de boas-vindas", new TextBox { Text = display.WelcomeText });
        var advertising = BackOfficeUi.Field(customer, "Publicidade", new CheckBox { Text = "Mostrar os artigos em destaque", Checked = display.ShowAdvertisements });

        // The selection is set only after the items are added. When no document matches the stored
        // id, nothing is selected and Save keeps the old id.
        document.SelectedItem = settings.Documents.FirstOrDefault(value => value.Id == settings.SalesDocumentId);
        // Save starts from the settings that were read and uses a with-expression, so any field
        // this form does not show keeps its stored value. The ERP options are written first; if
        // that write throws, the customer display is not written and the dialog stays open.
        void Save()
        {
            erpSettings.Save(settings with
            {
                SalesDocumentId = (document.SelectedItem as ErpDocumentPrintSetting)?.Id ?? settings.SalesDocumentId,
                ConsultationPrinter = consultation.Text.Trim(), Printing = new(reports.Text.Trim()),
                Documents = settings.Documents.Select((value, index) => value with { PrinterName = documentPrinters[index].Text.Trim() }).ToList(),
                Scanner = scanner(), Scale = scale(), LineDisplay = lineDisplay(), PaymentTerminal = terminal(),
                OnlineOrdering = new(online.Checked, onlineUrl.Text.Trim(), onlineKey.Text.Trim(), (int)onlinePoll.Value),
                WhatsApp = new(whatsApp.Checked, whatsAppUrl.Text.Trim(), whatsAppKey.Text.Trim())
            });
            customerDisplaySettings.Save(new(displayOn.Checked, monitor.SelectedDeviceName, welcome.Text.Trim(), advertising.Checked));
            // Setting an OK result closes the modal form and reports the save to the caller.
            DialogResult = DialogResult.OK;
        }

        var bar = BackOfficeUi.Bar(DockStyle.Bottom, BackOfficeUi.Button("FECHAR", DashboardButtonKind.Neutral, () => DialogResult = DialogResult.Cancel, 120));
        if (!readOnly) bar.Controls.Add(BackOfficeUi.Button("GUARDAR", DashboardButtonKind.Primary, Save, 120));
        if (showTillSettings) bar.Controls.Add(BackOfficeUi.Button("CONFIGURAÇÃO DO POSTO", DashboardButtonKind.Tab, openTillSettings, 240));
        // The tabs are added before the bar and then brought to the front. Fill docking is laid
        // out last in this order, so the tabs take only the space left above the bar.
        Controls.Add(tabs);
        Controls.Add(bar);
        tabs.BringToFront();
    }
}
