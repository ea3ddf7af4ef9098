/*
 * Immutable records hold a gateway status snapshot and a pair of launch URLs that are read or
 * written as JSON.
 */
using System.Text.Json.Serialization;

namespace Galmezo.WinAssistant.Shell;

public sealed record WShellGatewaySnapshot(
    string State,
    string AppVersion,
    int? Port,
    string Url,
    string DevUrl,
    string LastError
);

/// <summary>
/// The property-targeted attributes make System.Text.Json use these camelCase keys instead of the
/// PascalCase property names.
/// </summary>
public sealed record WShellLaunchConfig(
    [property: JsonPropertyName("cozyAdminUrl")]
    string CozyAdminUrl,

    [property: JsonPropertyName("wshellDevUrl")]
    string WShellDevUrl
);
