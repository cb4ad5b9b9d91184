/*
 * Reads and writes the till's POS options, stored in the ERP as key/value rows, and asks the
 * serial scale for a weight. Read merges the company rows (empty POSTO) with this machine's rows,
 * and a machine row replaces a company row with the same key. It then builds the settings records
 * through local parsers that turn missing or bad values into defaults. Save writes every option
 * under this machine's name in one transaction, using the same keys Read looks up. Each call opens
 * its own ODBC connection; the two static user lookups take a connection string rather than the
 * configuration.
 */
using System.Data.Odbc;
using System.Globalization;
using System.IO.Ports;
using System.Text.RegularExpressions;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>A serial device of the till (scanner, scale, line display, payment terminal).</summary>
public sealed record ErpSerialDeviceSettings(bool Enabled, string PortName, int BaudRate);

/// <summary>Where the ERP's report files are kept.</summary>
public sealed record PosPrintSettings(string ReportsDirectory);

/// <summary>A document type and the printer its documents go to (empty: not printed).</summary>
public sealed record ErpDocumentPrintSetting(int Id, string Type, string Description, string PrinterName);

/// <summary>
/// Read sets PollSeconds to 30 when EncomendasOnline.Intervalo is missing or is not a whole number.
/// </summary>
public sealed record ErpOnlineOrderingSettings(bool Enabled, string ApiUrl, string ApiKey, int PollSeconds);

/// <summary>
/// Stored under the keys WhatsApp.Activo, WhatsApp.Endereco and WhatsApp.Chave.
/// </summary>
public sealed record ErpWhatsAppSettings(bool Enabled, string GatewayUrl, string ApiKey);

/// <summary>The ERP's POS options for this workstation.</summary>
public sealed record ErpPosSettings(int SalesDocumentId, string ConsultationPrinter, PosPrintSettings Printing,
    IReadOnlyList<ErpDocumentPrintSetting> Documents, ErpSerialDeviceSettings Scanner, ErpSerialDeviceSettings Scale,
    ErpSerialDeviceSettings LineDisplay, ErpSerialDeviceSettings PaymentTerminal, ErpOnlineOrderingSettings OnlineOrdering,
    ErpWhatsAppSettings WhatsApp);

/// <summary>
/// The POS options kept in the ERP as CHAVE=VALOR rows of POS_CONFIGURACAO: those of POSTO '' are
/// the company's, those of this workstation (its machine name) replace them; saving writes this
/// workstation's own.
/// </summary>
public sealed class AccessErpPosSettingsManager(ZenvitorErpConfiguration configuration)
{
    /// <summary>
    /// The machine name is the POSTO value that marks this till's own rows, both when reading and
    /// when saving.
    /// </summary>
    private static string Workstation => Environment.MachineName;

    public ErpPosSettings Read()
    {
        using OdbcConnection connection = AccessOdbcConnectionFactory.Open(configuration, true);
        // Keys match without regard to case, so two rows whose keys differ only in case collapse
        // to one entry, and the later row wins.
        Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);
        // ORDER BY POSTO puts the company rows (POSTO '') before this workstation's rows, so the
        // assignment below lets a workstation value replace the company value for the same key.
        foreach (var (key, value) in connection.Query(null, "SELECT CHAVE,VALOR FROM POS_CONFIGURACAO WHERE POSTO='' OR POSTO=? ORDER BY POSTO",
                     reader => (reader.Text("CHAVE"), reader.Text("VALOR")), Workstation))
            values[key] = value;
        // A key with no row reads as "", so a text option that is not set is never null.
        string Text(string key) => values.TryGetValue(key, out string? value) ? value : "";
        // Parses an invariant whole number; "", "abc" or "1.5" give the fallback, so a missing
        // Scanner.Velocidade gives 9600 and "19200" gives 19200.
        int Number(string key, int fallback) => int.TryParse(Text(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : fallback;
        // Any non-zero integer is true; "0", "" and text that is not a number are false.
        bool Flag(string key) => Number(key, 0) != 0;
        // Device("Balanca") reads Balanca.Activo, Balanca.Porta and Balanca.Velocidade.
        ErpSerialDeviceSettings Device(string name) => new(Flag(name + ".Activo"), Text(name + ".Porta"), Number(name + ".Velocidade", 9600));
        // Document types come from FACTURAS_TIPO and each looks up its printer under
        // Documento.{id}.Impressora; a type without that key gets "", which means it is not
        // printed.
        return new(Number("DocumentoVenda", 0), Text("ImpressoraConsulta"), new(Text("PastaRelatorios")),
            connection.Query(null, "SELECT ID,TIPO,DESCRICAO FROM FACTURAS_TIPO ORDER BY ID", reader => new ErpDocumentPrintSetting(
                reader.Integer("ID"), reader.Text("TIPO"), reader.Text("DESCRICAO"), Text($"Documento.{reader.Integer("ID")}.Impressora"))),
            Device("Scanner"), Device("Balanca"), Device("Visor"), Device("TPA"),
            new(Flag("EncomendasOnline.Activo"), Text("EncomendasOnline.Endereco"), Text("EncomendasOnline.Chave"),
                Number("EncomendasOnline.Intervalo", 30)),
            new(Flag("WhatsApp.Activo"), Text("WhatsApp.Endereco"), Text("WhatsApp.Chave")));
    }

    /// <summary>Saves the options as this workstation's own.</summary>
    public void Save(ErpPosSettings settings)
    {
        // Writes "1" or "0", which Read's Flag turns back into the same bool.
        static string Flag(bool value) => value ? "1" : "0";
        // Writes the same three keys that Read's Device reads, with the baud rate in invariant
        // culture.
        static IEnumerable<(string, string)> Device(string name, ErpSerialDeviceSettings device) =>
            [(name + ".Activo", Flag(device.Enabled)), (name + ".Porta", device.PortName), (name + ".Velocidade", device.BaudRate.ToString(CultureInfo.InvariantCulture))];
        IEnumerable<(string Key, string Value)> values =
        [
            ("DocumentoVenda", settings.SalesDocumentId.ToString(CultureInfo.InvariantCulture)),
            ("ImpressoraConsulta", settings.ConsultationPrinter), ("PastaRelatorios", settings.Printing.ReportsDirectory),
            .. Device("Scanner", settings.Scanner), .. Device("Balanca", settings.Scale), .. Device("Visor", settings.LineDisplay),
            .. Device("TPA", settings.PaymentTerminal),
            ("EncomendasOnline.Activo", Flag(settings.OnlineOrdering.Enabled)), ("EncomendasOnline.Endereco", settings.OnlineOrdering.ApiUrl),
            ("EncomendasOnline.Chave", settings.OnlineOrdering.ApiKey),
            ("EncomendasOnline.Intervalo", settings.OnlineOrdering.PollSeconds.ToString(CultureInfo.InvariantCulture)),
            ("WhatsApp.Activo", Flag(settings.WhatsApp.Enabled)), ("WhatsApp.Endereco", settings.WhatsApp.GatewayUrl),
            ("WhatsApp.Chave", settings.WhatsApp.ApiKey),
            .. settings.Documents.Select(document => ($"Documento.{document.Id}.Impressora", document.PrinterName))
        ];
        using OdbcConnection connection = AccessOdbcConnectionFactory.Open(configuration, false);
        using OdbcTransaction transaction = connection.BeginTransaction();
        // An update that changes no row means this workstation has no row for the key yet, so one
        // is inserted. Company rows (POSTO '') are never touched, and null values are stored as
        // "".
        foreach (var (key, value) in values)
            if (connection.Execute(transaction, "UPDATE POS_CONFIGURACAO SET VALOR=? WHERE POSTO=? AND CHAVE=?", value ?? "", Workstation, key) == 0)
                connection.Execute(transaction, "INSERT INTO POS_CONFIGURACAO (POSTO,CHAVE,VALOR) VALUES (?,?,?)", Workstation, key, value ?? "");
        // The single commit means that if any write fails, the transaction is disposed uncommitted
        // and none of the options are saved.
        transaction.Commit();
    }

    /// <summary>
    /// Asks the scale for the weight ("W" + CR) and reads its reply, the weight in kg up to a CR,
    /// such as "  1.250 kg".
    /// </summary>
    public decimal ReadScaleWeight(ErpSerialDeviceSettings scale)
    {
        // A blank port name is rejected before the port is opened.
        if (string.IsNullOrWhiteSpace(scale.PortName)) throw new InvalidOperationException("A porta da balança não está configurada.");
        using SerialPort port = new(scale.PortName, scale.BaudRate) { ReadTimeout = 3000, WriteTimeout = 3000, NewLine = "\r" };
        string reply;
        try
        {
            // The port stays open only for this one request and is closed when the using block
            // disposes it.
            port.Open();
            // Drops bytes left in the buffer from earlier, so ReadLine returns the reply to this
            // request.
            port.DiscardInBuffer();
            port.Write("W\r");
            // Reads up to the carriage return set as NewLine and throws TimeoutException after
            // 3000 ms of silence.
            reply = port.ReadLine();
        }
        catch (TimeoutException)
        {
            // Only timeouts are turned into this message; other port errors pass through
            // unchanged.
            throw new InvalidOperationException($"A balança não respondeu na porta {scale.PortName}.");
        }
        // The comma becomes a dot so that "1,250" reads as 1.250, and the first signed number in
        // the reply is taken: "  1.250 kg" gives 1.250.
        Match weight = Regex.Match(reply.Replace(',', '.'), @"-?\d+(\.\d+)?");
        // A weight of zero or below is rejected, so "-0.020 kg" parses to -0.020 and throws.
        return weight.Success && decimal.Parse(weight.Value, CultureInfo.InvariantCulture) is > 0m and var kilograms ? kilograms
            : throw new InvalidOperationException($"A balança não devolveu um peso válido: {reply.Trim()}");
    }

    /// <summary>The user's alias in the ERP (LOGIN_ALIAS), or null when it has none.</summary>
    public static string? ReadUserAlias(string connectionString, int userId) => ReadUserText(connectionString, userId, "LOGIN_ALIAS");

    /// <summary>
    /// The user's name (NOME), or null when it is empty or the user has none.
    /// </summary>
    public static string? ReadUserName(string connectionString, int userId) => ReadUserText(connectionString, userId, "NOME");

    /// <summary>
    /// The column name is put into the SQL text, so it must be a column of UTILIZADOR; the two
    /// callers pass LOGIN_ALIAS and NOME.
    /// </summary>
    private static string? ReadUserText(string connectionString, int userId, string column)
    {
        using OdbcConnection connection = AccessOdbcConnectionFactory.Open(connectionString, true);
        // Convert.ToString turns a missing or DBNull value into "", and the length pattern then
        // maps "" and whitespace-only values to null.
        return Convert.ToString(connection.Scalar(null, $"SELECT {column} FROM UTILIZADOR WHERE ID=?", userId))?.Trim() is { Length: > 0 } text
            ? text : null;
    }
}
