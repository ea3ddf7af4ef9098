/*
 * Immutable records for a pending permission request and an audit entry, with states carried as
 * plain strings rather than enums.
 */
using System;

namespace Galmezo.WinAssistant.Contracts;

public sealed record PermissionRequest(
    string Id,
    string Capability,
    string Actor,
    string Summary,
    string Status,
    DateTimeOffset CreatedAt);

/// <summary>
/// Timestamp is a DateTimeOffset, so each entry keeps its UTC offset.
/// </summary>
public sealed record AuditRecord(
    string Id,
    DateTimeOffset Timestamp,
    string Actor,
    string Capability,
    string ArgumentsSummary,
    string Decision,
    string Result);
