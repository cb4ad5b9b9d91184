/*
 * Participation provider kinds: manual, a generic REST service, or AdvGateway.
 */
namespace Zenvitor.PosGourmet.Core.Domain;

public enum ParticipationProviderType
{
    Manual,
    GenericRest,
    AdvGateway
}
