/*
 * Drives a TestCore with an overlay started beside it through RPC methods, and checks that scene,
 * mood, pose and effect changes made in the core reach the overlay. The overlay receives changes
 * asynchronously, so checks on it poll with WaitForAsync until a predicate holds instead of
 * asserting straight after a call. The using order creates each test's TempFolder data root before
 * the core and disposes it after the core. The last test skips StartOverlay to show which calls
 * need the overlay and which the core answers alone.
 */
using System.Text.Json;
using Galmezo.WinAssistant.Contracts;

namespace Galmezo.WinAssistant.Tests;

public sealed class OverlayTests
{
    [Fact]
    public async Task Show_through_the_core_syncs_its_scene_and_hide_hides_the_overlay()
    {
        using var data = new TempFolder();
        using var core = new TestCore(data);
        core.StartOverlay();

        // Showing returns the overlay status at once, and its scene already names assistant-1, the
        // entity a fresh data folder starts with.
        var shown = await core.CallAsync(AssistantMethods.OverlayShow, new { component = "shell" });
        Assert.True(shown.GetProperty("visible").GetBoolean());
        Assert.Equal("assistant-1", shown.GetProperty("scene").GetProperty("activeEntityId").GetString());

        await core.CallAsync(AssistantMethods.AvatarEntityCreate, new { id = "cat", provider = "podium" });
        // The new entity reaches the overlay later, so the status is polled until the scene holds
        // two entities: assistant-1 first and cat second, which is why index 1 is read below.
        var status = await core.WaitForAsync(AssistantMethods.OverlayGetStatus, null, result => result.GetProperty("scene").GetProperty("entities").GetArrayLength() == 2);
        Assert.Equal("podium", status.GetProperty("scene").GetProperty("entities")[1].GetProperty("provider").GetString());

        var hidden = await core.CallAsync(AssistantMethods.OverlayHide, new { component = "shell" });
        Assert.False(hidden.GetProperty("visible").GetBoolean());
        // Mood is still accepted after the overlay is hidden, and the call echoes the mood back.
        Assert.Equal("happy", (await core.CallAsync(AssistantMethods.OverlaySetMood, new { mood = "happy" })).GetProperty("mood").GetString());
        // Empty parameters carry no mood, and the test expects that failure to surface as
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => core.CallAsync(AssistantMethods.OverlaySetMood, new { }));
    }

    [Fact]
    public async Task Script_poses_and_effects_reach_the_overlay()
    {
        using var data = new TempFolder();
        // An empty pets selector, a starting direction of -1, and a tick that sets the animation
        // direction and plays a sparkle of radius 100 on each selected entity.
        data.Write("scripts/pacer.assistant.md", """
            ```json
            { "id": "pacer", "select": { "pets": {} }, "state": { "pets": { "direction": -1 } },
              "tick": [{ "forEach": "pets", "do": [{ "animation": { "direction": "state.direction" } }, { "effect": "sparkle", "radius": 100 }] }] }
            ```
            """);
        using var core = new TestCore(data);
        core.StartOverlay();

        await core.CallAsync(AssistantMethods.ScriptStart, new { id = "pacer" });

        // A negative direction is expected to show up as the running-left pose once a tick has
        // run.
        await core.WaitForAsync(AssistantMethods.OverlayGetStatus, null, result => result.GetProperty("pose").GetString() == "running-left");
        // OverlayEntityEffectStop answers with an object only while an effect plays, so polling
        // until an object comes back waits for the first tick's effect; the returned record
        // reports active as false.
        var stopped = await core.WaitForAsync(AssistantMethods.OverlayEntityEffectStop, new { entityId = "assistant-1" }, result => result.ValueKind == JsonValueKind.Object);
        Assert.Equal(("sparkle", 100, false), (stopped.GetProperty("name").GetString(), stopped.GetProperty("radius").GetInt32(), stopped.GetProperty("active").GetBoolean()));
    }

    [Fact]
    public async Task An_effect_stopped_through_the_core_stops_in_the_overlay()
    {
        using var data = new TempFolder();
        using var core = new TestCore(data);
        core.StartOverlay();

        // Each created entity re-sends the scene after the effect call, so once the overlay holds
        // it, the effect call before it has arrived too.
        await core.CallAsync(AssistantMethods.AvatarEntityEffectPlay, new { name = "sparkle" });
        await core.CallAsync(AssistantMethods.AvatarEntityCreate, new { id = "cat" });
        await core.WaitForAsync(AssistantMethods.OverlayGetStatus, null, result => result.GetProperty("scene").GetProperty("entities").GetArrayLength() == 2);
        await core.CallAsync(AssistantMethods.AvatarEntityEffectStop, new { });
        await core.CallAsync(AssistantMethods.AvatarEntityCreate, new { id = "dog" });
        await core.WaitForAsync(AssistantMethods.OverlayGetStatus, null, result => result.GetProperty("scene").GetProperty("entities").GetArrayLength() == 3);

        // A null answer shows the effect was already gone, stopped by the earlier core call rather
        // than by this one.
        var playing = await core.CallAsync(AssistantMethods.OverlayEntityEffectStop, new { entityId = "assistant-1" });
        Assert.Equal(JsonValueKind.Null, playing.ValueKind);
    }

    [Fact]
    public async Task Without_an_overlay_a_forwarded_call_fails_and_scene_calls_still_answer()
    {
        using var data = new TempFolder();
        using var core = new TestCore(data);

        // With no overlay to forward to, an overlay call fails, but entity calls are still
        // answered from the core's own scene.
        await Assert.ThrowsAsync<InvalidOperationException>(() => core.CallAsync(AssistantMethods.OverlayGetStatus));
        var created = await core.CallAsync(AssistantMethods.AvatarEntityCreate, new { id = "cat" });

        Assert.Equal("cat", created.GetProperty("id").GetString());
        // Two entities are listed: the default assistant-1 and cat.
        Assert.Equal(2, (await core.CallAsync(AssistantMethods.AvatarEntitiesList)).GetArrayLength());
    }
}
