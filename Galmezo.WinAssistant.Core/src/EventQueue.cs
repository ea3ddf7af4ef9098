using Galmezo.WinAssistant.Contracts;

namespace Galmezo.WinAssistant.Core;

/// <summary>
/// Events wait here until a caller polls for them. Sequences only rise, so a caller asks for what
/// came after the last one it saw; the oldest events are dropped past MaxEvents.
/// </summary>
public sealed class EventQueue
{
    private const int MaxEvents = 1000;

    private readonly object sync = new();
    private readonly Queue<AssistantEventRecord> events = new();
    private long nextSequence;

    public void Publish(string name, object? data)
    {
        lock (sync)
        {
            events.Enqueue(new AssistantEventRecord(++nextSequence, DateTimeOffset.UtcNow, name, data));
            while (events.Count > MaxEvents)
            {
                events.Dequeue();
            }
        }
    }

    /// <summary>
    /// Non-positive limits mean 100, and no poll returns more than MaxEvents.
    /// </summary>
    public IReadOnlyList<AssistantEventRecord> Poll(long after, int limit)
    {
        lock (sync)
        {
            return events.Where(item => item.Sequence > after)
                .Take(Math.Clamp(limit <= 0 ? 100 : limit, 1, MaxEvents))
                .ToArray();
        }
    }
}
