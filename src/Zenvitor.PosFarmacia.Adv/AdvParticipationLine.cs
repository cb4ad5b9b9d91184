/*
 * Record carrying one line's quantity, totals, approved and member amounts, and percentage.
 */
namespace Zenvitor.PosFarmacia.Adv;
public sealed record AdvParticipationLine(Guid LineId,string Sequence,string MedicalActCode,decimal Quantity,decimal LineTotal,decimal ApprovedAmount,decimal MemberAmount,decimal Percentage);
