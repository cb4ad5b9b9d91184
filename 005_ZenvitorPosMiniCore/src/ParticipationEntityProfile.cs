using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosMini.Core;

/// <summary>Entidade ERP disponível num posto de comparticipação.</summary>
public sealed class ParticipationEntityProfile
{
    public int EntityId { get; set; }
    public string EntityName { get; set; } = string.Empty;
    public string EntityTaxId { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public bool UsesApi { get; set; }
    public string ExternalCode { get; set; } = string.Empty;
    public ParticipationProviderType ProviderType { get; set; }
    public int AssociatedDocumentTypeId { get; set; }

    public void Validate()
    {
        if (EntityId <= 0) throw new System.IO.InvalidDataException("Seleccione uma entidade ERP válida para a comparticipação.");
        if (string.IsNullOrWhiteSpace(EntityName)) throw new System.IO.InvalidDataException("A entidade de comparticipação não possui nome.");
        // Any nonzero id is accepted, negative included.
        if (AssociatedDocumentTypeId == 0) throw new System.IO.InvalidDataException("Seleccione o documento associado à entidade de comparticipação.");
        // An external code is needed only when the entity uses the API.
        if (UsesApi && string.IsNullOrWhiteSpace(ExternalCode)) throw new System.IO.InvalidDataException("Informe o código externo da entidade usado pela API.");
    }
}
