/*
 * Loads, repairs and saves the avatar scene as JSON in an app data folder, falling back to an
 * older single-avatar file or to built-in defaults. Load reads the scene file. If that file is
 * missing or holds a null document, Load builds a scene from the legacy file, or from defaults,
 * and writes it back through Save. A parse error returns defaults without writing anything. Data
 * read from or written to the scene file passes through Normalize, which caps and deduplicates
 * entities, repairs the active id and clamps each entity's settings by provider.
 */
using System.Text.Json;
using Galmezo.WinAssistant.Contracts;

namespace Galmezo.WinAssistant.Core;

public sealed class SceneSettings {
	/// <summary>
	/// Returned whole by NormalizeMaterial for a null material, and its BaseColor is the fallback
	/// for an invalid material color.
	/// </summary>
	public static readonly AvatarEntityMaterial DefaultMaterial = new(
		"#68D8FF",
		0.58,
		0.28,
		0.55,
		0.16);

	public static readonly AvatarPointLight DefaultLight = new(
		"#FFDCA8",
		1.4,
		520,
		260);

	public static readonly AvatarSceneLighting DefaultLighting = new(
		"#525761",
		1);

	public static readonly AvatarPodiumSurface DefaultPodiumSurface = new(
		0.36,
		0.14,
		0.14);

	/// <summary>
	/// Current scene file, written by Save and read first by Load.
	/// </summary>
	private readonly string scenePath;
	/// <summary>
	/// Older single-avatar file, read only when the scene file is missing or deserializes to null.
	/// </summary>
	private readonly string legacyAvatarPath;

	public SceneSettings(string appDataRoot) {
		_ = Directory.CreateDirectory(appDataRoot);
		this.scenePath = Path.Combine(appDataRoot, "scene-settings.json");
		this.legacyAvatarPath = Path.Combine(appDataRoot, "avatar-settings.json");
	}

	/// <summary>
	/// A corrupt scene file yields defaults without saving, so the bad file stays on disk until the
	/// next Save overwrites it.
	/// </summary>
	public SceneSettingsData Load() {
		if (File.Exists(this.scenePath)) {
			try {
				if (JsonSerializer.Deserialize<SceneSettingsData>(File.ReadAllText(this.scenePath), JsonDefaults.Options) is {} data) {
					return Normalize(data);
				}
			}
			catch {
				return DefaultScene();
			}
		}

		// Reached when no scene file exists or it held a null document; the migrated or default
		// scene is persisted at once, so later loads read the scene file.
		SceneSettingsData migrated = this.TryMigrateLegacyAvatarSettings();
		this.Save(migrated);
		return migrated;
	}

	public void Save(SceneSettingsData data) {
		// The folder is created again because it may have been deleted after construction.
		_ = Directory.CreateDirectory(Path.GetDirectoryName(this.scenePath)!);
		File.WriteAllText(
			this.scenePath,
			JsonSerializer.Serialize(Normalize(data), new JsonSerializerOptions(JsonDefaults.Options) { WriteIndented = true }));
	}

	private SceneSettingsData TryMigrateLegacyAvatarSettings() {
		if (!File.Exists(this.legacyAvatarPath)) {
			return DefaultScene();
		}

		try {
			if (JsonSerializer.Deserialize<LegacyAvatarSettingsData>(
				File.ReadAllText(this.legacyAvatarPath),
				JsonDefaults.Options) is not { } legacy) {
				return DefaultScene();
			}

			// Only provider, state, transition style and pet id carry over from the legacy file;
			// every other field comes from DefaultEntity.
			AvatarEntitySettingsData entity = DefaultEntity("assistant-1") with {
				Provider = NormalizeProvider(legacy.Provider),
				State = NormalizeState(legacy.State),
				TransitionStyle = NormalizeTransitionStyle(legacy.TransitionStyle),
				SelectedPetId = string.IsNullOrWhiteSpace(legacy.SelectedPetId)
					? null
					: legacy.SelectedPetId,
			};
			// Lighting is null here, so Normalize substitutes DefaultLighting.
			return Normalize(new SceneSettingsData(entity.Id, [entity], null));
		}
		catch {
			return DefaultScene();
		}
	}

	private static SceneSettingsData DefaultScene() {
		AvatarEntitySettingsData entity = DefaultEntity("assistant-1");
		return new SceneSettingsData(entity.Id, [entity], DefaultLighting);
	}

	public static AvatarEntitySettingsData DefaultEntity(string id) =>
		new(
			id,
			id,
			"shader-spot",
			"idle",
			ShaderTransitionDefaults.DefaultId,
			null,
			new OverlayPosition(96, 96, AvatarSceneLimits.DefaultEntitySize, AvatarSceneLimits.DefaultEntitySize),
			true,
			new OverlayMotionConfig("manual", false, null, "right", 90),
			ShaderSpotDefaults.DefaultId,
			DefaultMaterial,
			DefaultLight,
			DefaultPodiumSurface,
			null);

	private static SceneSettingsData Normalize(SceneSettingsData data) {
		// The cap applies before ids are repaired and deduplicated, so the result can hold fewer
		// than MaxEntities. Ids generated for blank entries use their index: for ids "A", "a" and
		// blank, the blank becomes "assistant-3" and "a" is dropped, because the first match
		// ignoring case wins.
		AvatarEntitySettingsData[] entities = data.Entities
			.Take(AvatarSceneLimits.MaxEntities)
			.Select((entity, index) => NormalizeEntity(entity, index))
			.GroupBy(static entity => entity.Id, StringComparer.OrdinalIgnoreCase)
			.Select(static group => group.First())
			.ToArray();
		// A stored active id that matches ignoring case keeps its stored casing. Otherwise the
		// first entity becomes active, or null when the list is empty.
		string activeEntityId = entities.Any(entity => string.Equals(
			entity.Id,
			data.ActiveEntityId,
			StringComparison.OrdinalIgnoreCase))
			? data.ActiveEntityId
			: entities.FirstOrDefault()?.Id;
		return new SceneSettingsData(activeEntityId, entities, NormalizeLighting(data.Lighting));
	}

	private static AvatarEntitySettingsData NormalizeEntity(AvatarEntitySettingsData entity, int index) {
		string id = string.IsNullOrWhiteSpace(entity.Id)
			? $"assistant-{index + 1}"
			: entity.Id.Trim();
		OverlayPosition position = entity.Position;
		// Zero or negative sizes take the default before clamping; oversized values stop at
		// MaxEntitySize.
		int width = Math.Clamp(position.Width <= 0 ? AvatarSceneLimits.DefaultEntitySize : position.Width, AvatarSceneLimits.MinEntitySize, AvatarSceneLimits.MaxEntitySize);
		int height = Math.Clamp(position.Height <= 0 ? AvatarSceneLimits.DefaultEntitySize : position.Height, AvatarSceneLimits.MinEntitySize, AvatarSceneLimits.MaxEntitySize);
		OverlayMotionConfig motion = entity.Motion ?? new OverlayMotionConfig(
			"manual",
			false,
			null,
			"right",
			90);
		// Unknown modes become "manual", any direction other than exact "left" becomes "right",
		// and a non-positive speed becomes 90 before the 1–1000 clamp.
		motion = motion with {
			Mode = OverlayMotionModes.All.Contains(motion.Mode, StringComparer.Ordinal)
				? motion.Mode
				: "manual",
			Direction = string.Equals(motion.Direction, "left", StringComparison.Ordinal)
				? "left"
				: "right",
			VelocityPxPerSecond = Math.Clamp(
				motion.VelocityPxPerSecond <= 0 ? 90 : motion.VelocityPxPerSecond,
				1,
				1000),
		};
		string provider = NormalizeProvider(entity.Provider);
		bool usesShader = provider is "3d-shaded" or "pet-shaded" or "podium";
		// Podium surface and surface attachment are cleared for providers that do not use them,
		// while material and light are only repaired for their providers and otherwise kept
		// unchanged, even when null.
		return entity with {
			Id = id,
			Name = string.IsNullOrWhiteSpace(entity.Name) ? id : entity.Name.Trim(),
			Provider = provider,
			State = NormalizeState(entity.State),
			TransitionStyle = NormalizeTransitionStyle(entity.TransitionStyle),
			SelectedPetId = string.IsNullOrWhiteSpace(entity.SelectedPetId) ? null : entity.SelectedPetId,
			Position = new OverlayPosition(position.X, position.Y, width, height),
			Motion = motion,
			ShaderSpotId = string.IsNullOrWhiteSpace(entity.ShaderSpotId)
				? ShaderSpotDefaults.DefaultId
				: entity.ShaderSpotId.Trim(),
			Material = usesShader ? NormalizeMaterial(entity.Material) : entity.Material,
			Light = provider is "point-light" ? NormalizeLight(entity.Light) : entity.Light,
			PodiumSurface = provider is "podium"
				? NormalizePodiumSurface(entity.PodiumSurface)
				: null,
			SurfaceAttachment = IsSurfaceAttachableProvider(provider)
				? NormalizeSurfaceAttachment(entity.SurfaceAttachment)
				: null,
		};
	}

	/// <summary>
	/// The legacy name "pet" maps to "pet-shaded"; null or unrecognized providers fall back to
	/// "shader-spot".
	/// </summary>
	public static string NormalizeProvider(string provider) => string.Equals(
		provider,
		"pet",
		StringComparison.Ordinal)
		? "pet-shaded"
		: AvatarProviders.All.Contains(provider, StringComparer.Ordinal)
			? provider
			: "shader-spot";

	public static AvatarEntityMaterial NormalizeMaterial(AvatarEntityMaterial material) {
		if (material == null) {
			return DefaultMaterial;
		}

		return new AvatarEntityMaterial(
			NormalizeColor(material.BaseColor, DefaultMaterial.BaseColor),
			Math.Clamp(material.Roughness, 0, 1),
			Math.Clamp(material.Roundness, 0, 1),
			Math.Clamp(material.Height, 0, 2),
			Math.Clamp(material.ParallaxDepth, 0, 1));
	}

	public static AvatarPointLight NormalizeLight(AvatarPointLight light) {
		if (light == null) {
			return DefaultLight;
		}

		return new AvatarPointLight(
			NormalizeColor(light.Color, DefaultLight.Color),
			Math.Clamp(light.Intensity, 0, 16),
			Math.Clamp(light.RadiusPx, 16, 4000),
			Math.Clamp(light.ZPx, 0, 2000));
	}

	public static AvatarSceneLighting NormalizeLighting(AvatarSceneLighting lighting) {
		if (lighting == null) {
			return DefaultLighting;
		}

		return new AvatarSceneLighting(
			NormalizeColor(lighting.AmbientColor, DefaultLighting.AmbientColor),
			Math.Clamp(lighting.AmbientIntensity, 0, 4));
	}

	public static AvatarPodiumSurface NormalizePodiumSurface(AvatarPodiumSurface surface) {
		if (surface == null) {
			return DefaultPodiumSurface;
		}

		return new AvatarPodiumSurface(
			Math.Clamp(surface.TopRatio, 0.05, 0.95),
			Math.Clamp(surface.LeftInsetRatio, 0, 0.45),
			Math.Clamp(surface.RightInsetRatio, 0, 0.45));
	}

	/// <summary>
	/// A missing or blank target id drops the attachment entirely instead of keeping only an
	/// offset.
	/// </summary>
	public static AvatarSurfaceAttachment? NormalizeSurfaceAttachment(AvatarSurfaceAttachment? attachment) {
		if (attachment == null || string.IsNullOrWhiteSpace(attachment.SurfaceEntityId)) {
			return null;
		}

		return new AvatarSurfaceAttachment(
			attachment.SurfaceEntityId.Trim(),
			Math.Clamp(attachment.OffsetXPx, -4000d, 4000d));
	}

	public static bool IsSurfaceAttachableProvider(string provider) =>
		provider is "3d-shaded" or "pet-shaded";

	/// <summary>
	/// Accepts only "#" followed by six hex digits, returned in upper case, so "#68d8ff" becomes
	/// "#68D8FF". "68D8FF" or "#FFF" gets the fallback.
	/// </summary>
	private static string NormalizeColor(string color, string fallback) {
		if (string.IsNullOrWhiteSpace(color)) {
			return fallback;
		}

		string trimmed = color.Trim();
		return trimmed.Length == 7
			&& trimmed[0] == '#'
			&& trimmed.Skip(1).All(Uri.IsHexDigit)
			? trimmed.ToUpperInvariant()
			: fallback;
	}

	private static string NormalizeState(string state) =>
		AvatarStates.All.Contains(state, StringComparer.Ordinal) ? state : "idle";

	/// <summary>
	/// Unlike provider and state, the style is not checked against a known list; it is only trimmed
	/// and lowercased.
	/// </summary>
	private static string NormalizeTransitionStyle(string transitionStyle) =>
		string.IsNullOrWhiteSpace(transitionStyle)
			? ShaderTransitionDefaults.DefaultId
			: transitionStyle.Trim().ToLowerInvariant();

	/// <summary>
	/// Shape of the legacy avatar file; fields it does not list are ignored by this record.
	/// </summary>
	private sealed record LegacyAvatarSettingsData(
		string Provider,
		string State,
		string TransitionStyle,
		string? SelectedPetId);
}
