/*
 * Immutable record holding a scene's avatar entity settings, an optional active entity id and
 * optional lighting.
 */
using System.Collections.Generic;
using Galmezo.WinAssistant.Contracts;

namespace Galmezo.WinAssistant.Core
{
    public sealed record SceneSettingsData(
        string? ActiveEntityId,
        IReadOnlyList<AvatarEntitySettingsData> Entities,
        AvatarSceneLighting? Lighting = null);
}
