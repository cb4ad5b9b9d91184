using System.Text.Json;
using Zenvitor.PosGourmet.Core.Contracts;
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>
/// The till's state in a local JSON file, written whole through a temporary file. A missing file
/// is an empty state; with allowSampleCatalog it starts with a small sample catalogue to try the
/// till without an ERP.
/// </summary>
public sealed class JsonPosRepository(string path, bool allowSampleCatalog) : IPosRepository
{
    public PosState Load()
    {
        if (File.Exists(path)) return JsonSerializer.Deserialize<PosState>(File.ReadAllText(path)) ?? new();
        return !allowSampleCatalog ? new() : new()
        {
            Products = [new() { Id = 1, Code = "DEMO", Name = "Artigo de demonstração", GrossPrice = 1000m, VatRate = 14m }],
            PaymentMethods = [new() { Id = 1, DisplayName = "Numerário" }],
            SalesDocumentTypes = [new() { Id = 1, Code = "FR", Abbreviation = "FR", DisplayName = "Factura/Recibo", RequiresSettlement = true, PaymentRequired = true }],
            Rooms = [new() { Id = 1, Name = "Sala" }],
            Tables = [new() { Id = 1, RoomId = 1, RoomName = "Sala", Name = "Mesa 1" }]
        };
    }

    public void Save(PosState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        string temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(state));
        if (File.Exists(path)) File.Replace(temporary, path, null);
        else File.Move(temporary, path);
    }
}
