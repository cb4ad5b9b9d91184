/*
 * Async contract for a line display: open, clear, show rows, dispose.
 */
namespace Zenvitor.PosGourmet.Core.Contracts;

public interface ILineDisplay : IAsyncDisposable
{
    bool IsOpen { get; }
    Task OpenAsync(CancellationToken cancellationToken = default);
    Task ClearAsync(CancellationToken cancellationToken = default);
    Task ShowAsync(
        IReadOnlyList<LineDisplayRow> rows,
        CancellationToken cancellationToken = default);
}
