/*
 * Describes what a card reader reports: each read card as a record with its raw value, serial and
 * read time, wrapped in event args, plus an async start/stop reader contract that raises read and
 * error events.
 */
namespace Zenvitor.PosGourmet.Core.ConsumptionCards;

public sealed record ConsumptionCardRead(
    string RawValue,
    string SerialNumber,
    DateTime ReadAt);

public sealed class ConsumptionCardReadEventArgs : EventArgs
{
    public ConsumptionCardReadEventArgs(ConsumptionCardRead value)
    {
        Value = value;
    }

    public ConsumptionCardRead Value { get; }
}

public interface ICardReader : IAsyncDisposable
{
    bool IsRunning { get; }
    event EventHandler<ConsumptionCardReadEventArgs> CardRead;
    event EventHandler<Exception> ReaderError;
    Task StartAsync(CancellationToken cancellationToken = default);
    Task StopAsync(CancellationToken cancellationToken = default);
}
