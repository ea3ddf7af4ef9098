/*
 * Immutable records that describe a script's status, its log entries and assistant events,
 * compared by value.
 */
namespace Galmezo.WinAssistant.Contracts;

/// <summary>
/// Trailing members default to null, so callers may leave out parameters, instance links, script
/// state, start time and stopping reason.
/// </summary>
public sealed record ScriptStatus(
    string Id,
    string Name,
    bool Loaded,
    bool Running,
    int TickRate,
    IReadOnlyList<string> SelectedEntityIds,
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, object?>> EntityState,
    IReadOnlyDictionary<string, object?>? Parameters = null,
    string? InstanceId = null,
    string? ParentInstanceId = null,
    IReadOnlyDictionary<string, object?>? ScriptState = null,
    DateTimeOffset? StartedAt = null,
    string? StoppingReason = null);

/// <summary>
/// The record does not check or order Sequence or Timestamp; callers supply both.
/// </summary>
public sealed record ScriptLogRecord(long Sequence, DateTimeOffset Timestamp, string ScriptId, string Level, string Message);

public sealed record AssistantEventRecord(long Sequence, DateTimeOffset Timestamp, string Name, object? Data);
