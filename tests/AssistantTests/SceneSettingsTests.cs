/*
 * Checks SceneSettings, which stores the avatar scene as scene-settings.json under a data root.
 * The tests cover a save and load round trip, migration from the older avatar-settings.json, the
 * fallback for an unreadable file, and the normalisation that Save applies. Load on an empty
 * folder gives one default entity, assistant-1, and the tests build on that.
 */
using System.Text.Json;
using Galmezo.WinAssistant.Contracts;
using Galmezo.WinAssistant.Core;

namespace Galmezo.WinAssistant.Tests;

public sealed class SceneSettingsTests
{
    [Fact]
    public void A_saved_scene_loads_back_from_scene_settings_json()
    {
        using var folder = new TempFolder();
        var settings = new SceneSettings(folder.Root);
        var first = settings.Load();
        // DefaultEntity fills every field, so only the name and provider are overridden here; the
        // podium surface is expected back as the default.
        var added = SceneSettings.DefaultEntity("helper") with { Name = "Helper", Provider = "podium" };

        settings.Save(first with { ActiveEntityId = "helper", Entities = [.. first.Entities, added] });
        // A new instance reads from disk, so these assertions cannot pass from an in-memory copy.
        var loaded = new SceneSettings(folder.Root).Load();

        Assert.True(File.Exists(Path.Combine(folder.Root, "scene-settings.json")));
        Assert.Equal("helper", loaded.ActiveEntityId);
        Assert.Equal(["assistant-1", "helper"], loaded.Entities.Select(entity => entity.Id));
        Assert.Equal(SceneSettings.DefaultPodiumSurface, loaded.Entities[1].PodiumSurface);
    }

    [Fact]
    public void Legacy_avatar_settings_migrate_into_the_scene_file()
    {
        using var folder = new TempFolder();
        // The legacy values are expected to map across: provider pet becomes pet-shaded, the
        // padded mixed-case transition style is trimmed and lower-cased, and the entity takes the
        // default id.
        folder.Write("avatar-settings.json", """{ "provider": "pet", "state": "thinking", "transitionStyle": " Soft-Fade ", "selectedPetId": "cat" }""");

        var scene = new SceneSettings(folder.Root).Load();

        var entity = Assert.Single(scene.Entities);
        Assert.Equal(("assistant-1", "pet-shaded", "thinking", "soft-fade", "cat"), (entity.Id, entity.Provider, entity.State, entity.TransitionStyle, entity.SelectedPetId));
        Assert.Equal(SceneSettings.DefaultLighting, scene.Lighting);
        // Migration also writes the new file.
        Assert.Contains("pet-shaded", File.ReadAllText(Path.Combine(folder.Root, "scene-settings.json")));
    }

    [Fact]
    public void An_unreadable_scene_file_gives_defaults_and_stays_on_disk()
    {
        using var folder = new TempFolder();
        var path = folder.Write("scene-settings.json", "{ not json");

        var scene = new SceneSettings(folder.Root).Load();

        Assert.Equal("assistant-1", Assert.Single(scene.Entities).Id);
        // The broken file is left as it was instead of being overwritten with defaults.
        Assert.Equal("{ not json", File.ReadAllText(path));
    }

    [Fact]
    public void Saving_normalises_ids_sizes_motion_colours_and_the_active_entity()
    {
        using var folder = new TempFolder();
        var settings = new SceneSettings(folder.Root);
        var template = SceneSettings.DefaultEntity("x");
        // There are forty-four entities in all: the first four each probe one normalisation rule,
        // and the forty extras test the cap on entity count.
        var entities = new[]
        {
            template with { Id = " a ", Provider = "3d-shaded", Position = new OverlayPosition(5, 6, -5, 5000), Material = SceneSettings.DefaultMaterial with { BaseColor = " #68d8ff ", Roughness = 3 } },
            template with { Id = "A", Name = "duplicate" },
            template with { Id = " ", Provider = "hologram", State = "dancing", Motion = new OverlayMotionConfig("fly", false, null, "up", 0) },
            template with { Id = "light", Provider = "point-light", Light = SceneSettings.DefaultLight with { Color = "#fff", Intensity = 99 } },
        }.Concat(Enumerable.Range(0, 40).Select(index => template with { Id = "extra-" + index }));

        // The active id "gone" names no entity, so it is expected to fall back to the first kept
        // entity.
        settings.Save(new SceneSettingsData("gone", entities.ToArray()));
        var scene = settings.Load();

        // "A" duplicates " a" once trimmed and compared without case, so it is dropped. Of the
        // remaining 43 entities only 31 are kept: a, the blank one, light, and extra-0 to
        // extra-27, which makes extra-28 the first to be cut.
        Assert.Equal(31, scene.Entities.Count);
        Assert.Equal("a", scene.ActiveEntityId);
        var a = scene.Entities[0];
        // The values 5 and 6 are kept, while -5 and 5000 are expected back as 600 and 1200.
        Assert.Equal(new OverlayPosition(5, 6, 600, 1200), a.Position);
        // The colour is trimmed and upper-cased, and a roughness of 3 comes back as 1.
        Assert.Equal(("#68D8FF", 1d), (a.Material!.BaseColor, a.Material.Roughness));
        var blank = scene.Entities[1];
        // A blank id gets a generated assistant-3 id, and the unknown provider and state fall back
        // to shader-spot and idle.
        Assert.Equal(("assistant-3", "shader-spot", "idle"), (blank.Id, blank.Provider, blank.State));
        // In the motion record, fly, up and 0 are expected to come back as manual, right and 90.
        Assert.Equal(new OverlayMotionConfig("manual", false, null, "right", 90), blank.Motion);
        // The short colour #fff and an intensity of 99 come back as #FFDCA8 and 16.
        Assert.Equal(("#FFDCA8", 16d), (scene.Entities[2].Light!.Color, scene.Entities[2].Light!.Intensity));
        Assert.DoesNotContain(scene.Entities, entity => entity.Id == "extra-28");
    }
}
