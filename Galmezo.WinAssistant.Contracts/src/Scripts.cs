/*
 * Immutable descriptors for a script and its parameters; the script record carries flags, its
 * error list and, optionally, its parameter descriptors, which default to null.
 */
using System;
using System.Collections.Generic;

namespace Galmezo.WinAssistant.Contracts;

public sealed record ScriptDescriptor(
    string Id,
    string Name,
    string Path,
    string SourceKind,
    bool Loaded,
    bool Running,
    bool Valid,
    IReadOnlyList<string> Errors,
    IReadOnlyList<ScriptParameterDescriptor>? Parameters = null)
{
    /// <summary>
    /// This eight-argument overload passes null for Parameters, giving callers a constructor whose
    /// signature has no optional parameter.
    /// </summary>
    public ScriptDescriptor(
        string id,
        string name,
        string path,
        string sourceKind,
        bool loaded,
        bool running,
        bool valid,
        IReadOnlyList<string> errors)
        : this(id, name, path, sourceKind, loaded, running, valid, errors, null)
    {
    }
}

public sealed record ScriptParameterDescriptor(
    string Id,
    string Label,
    string Type,
    bool Required,
    object? Default);
