namespace Zenvitor.PosGourmet.Core.Domain;

/// <summary>Kind of co-paying entity: an insurer, or a hospital paying for its patients.</summary>
public enum ParticipationType
{
    Insurer,
    Hospital
}
