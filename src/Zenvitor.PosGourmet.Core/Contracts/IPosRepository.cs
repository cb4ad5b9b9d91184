/*
 * Loads and saves the whole PosState as one unit.
 */
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosGourmet.Core.Contracts;

public interface IPosRepository
{
    PosState Load();
    void Save(PosState state);
}
