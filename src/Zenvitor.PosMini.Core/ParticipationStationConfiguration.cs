/*
 * Maps one workstation to the ERP entity ids it may use, plus provider credentials per entity.
 * Allows is a plain set lookup, so an empty set allows no entity.
 */
using System.Collections.Generic;

namespace Zenvitor.PosMini.Core;

/// <summary>Mapeamento local PosID/estação -> entidades ERP autorizadas.</summary>
public sealed class ParticipationStationConfiguration
{
    public string Workstation { get; set; } = string.Empty;
    public HashSet<int> AllowedEntityIds { get; set; } = new();
    public Dictionary<int, ParticipationProviderCredentials> CredentialsByEntity { get; set; } = new();
    public bool Allows(int entityId) => AllowedEntityIds.Contains(entityId);
}
