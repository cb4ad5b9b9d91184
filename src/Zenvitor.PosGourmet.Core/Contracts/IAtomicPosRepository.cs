/*
 * Adds an atomic PosState update driven by a bool-returning mutation callback.
 */
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosGourmet.Core.Contracts;

public interface IAtomicPosRepository : IPosRepository
{
    PosState UpdateAtomically(Func<PosState, bool> mutation);
}
