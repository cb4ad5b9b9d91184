/*
 * Record pairing an authorization response and its allocation with per-line participation figures.
 */
using Zenvitor.PosGourmet.Core.Domain;
namespace Zenvitor.PosFarmacia.Adv;
public sealed record AdvParticipationResult(AdvAuthorizationResponse Response,ParticipationAllocation Allocation,IReadOnlyList<AdvParticipationLine>Lines);
