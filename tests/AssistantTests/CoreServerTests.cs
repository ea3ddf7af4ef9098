/*
 * Drives the core server only through JSON-RPC calls on a TestCore built over a TempFolder, into
 * which each test first writes its scripts, pets or other data. Scripts run on their own tick
 * loop, so results that depend on them are awaited with WaitForAsync and a check on the returned
 * status or log, while plain calls are read once. A refused call surfaces from CallAsync as an
 * InvalidOperationException, and CallRawAsync returns the whole JSON-RPC reply so that error codes
 * can be checked. A second TestCore over the same folder shows what the core keeps across a
 * restart.
 */
using System.Text.Json;
using Galmezo.WinAssistant.Contracts;

namespace Galmezo.WinAssistant.Tests;

public sealed class CoreServerTests
{
    /// <summary>
    /// Takes a required number parameter and, for the one entity with id assistant-1, moves it by
    /// that step each tick and counts ticks in per-entity state; the count reaches 5 on the fifth
    /// pass, where stopWhen ends the script after five moves, so a step of 7 adds 35 to x.
    /// </summary>
    private const string Stepper = """
        ```json
        {
          "id": "stepper",
          "parameters": [{ "id": "step", "label": "Step", "type": "number", "required": true }],
          "select": { "pets": { "id": "assistant-1" } },
          "state": { "pets": { "steps": 0 } },
          "tick": [{ "forEach": "pets", "do": [
            { "moveX": "param.step" },
            { "set": "state.steps", "value": "state.steps + 1" },
            { "stopWhen": "state.steps >= 5" }
          ] }]
        }
        ```
        """;

    /// <summary>
    /// Moves its entity by dt * 1000 and stops on the first pass, so the distance in pixels is a
    /// thousand times that one pass's dt in seconds.
    /// </summary>
    private const string Dasher = """
        ```json
        { "id": "dasher", "select": { "pets": { "id": "assistant-1" } },
          "tick": [{ "forEach": "pets", "do": [{ "moveX": "dt * 1000" }, { "stopWhen": "true" }] }] }
        ```
        """;

    /// <summary>
    /// Selects every pet, keeps a mood of calm per entity, logs tick each pass and has no stopWhen,
    /// so it runs until it is stopped.
    /// </summary>
    private const string Idler = """
        ```json
        { "id": "idler", "select": { "pets": {} }, "state": { "pets": { "mood": "calm" } },
          "tick": [{ "forEach": "pets", "do": [{ "log": "tick" }] }] }
        ```
        """;

    [Fact]
    public async Task A_user_script_started_with_a_parameter_moves_an_entity_each_tick_until_stopWhen()
    {
        using var data = new TempFolder();
        data.Write("scripts/stepper.assistant.md", Stepper);
        data.Write("scripts/dasher.assistant.md", Dasher);
        using var core = new TestCore(data);

        // Parameters go in as an object keyed by the declared parameter id.
        await core.CallAsync(AssistantMethods.ScriptStart, new { id = "stepper", parameters = new { step = 7 } });

        // Waits until the script has stopped on its own; loaded stays true after that.
        var status = await core.WaitForAsync(AssistantMethods.ScriptGetStatus, new { id = "stepper" }, result => !result.GetProperty("running").GetBoolean());
        Assert.True(status.GetProperty("loaded").GetBoolean());
        var entities = await core.CallAsync(AssistantMethods.AvatarEntitiesList);
        // The assertion takes 96 as the entity's starting x, so five moves of 7 end at 131.
        Assert.Equal(96 + 5 * 7, entities[0].GetProperty("position").GetProperty("x").GetInt32());
        var events = await core.CallAsync(AssistantMethods.EventPoll, new { after = 0 });
        Assert.Equal(["script.started", "script.stopped"], events.EnumerateArray().Select(item => item.GetProperty("name").GetString()));
        // Polling after the first event's sequence leaves only the stop event, whose reason is
        // condition because stopWhen ended the run.
        var afterFirst = await core.CallAsync(AssistantMethods.EventPoll, new { after = events[0].GetProperty("sequence").GetInt64() });
        Assert.Equal("condition", Assert.Single(afterFirst.EnumerateArray()).GetProperty("data").GetProperty("reason").GetString());
        // The required step parameter has no default, so a start without it is refused with this
        // message.
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => core.CallAsync(AssistantMethods.ScriptStart, new { id = "stepper" }));
        Assert.Equal("Missing script parameter: step", missing.Message);

        // After the loop has idled, the first pass moves by one pass's time, not the idle time.
        await Task.Delay(1500);
        await core.CallAsync(AssistantMethods.ScriptStart, new { id = "dasher" });
        await core.WaitForAsync(AssistantMethods.ScriptGetStatus, new { id = "dasher" }, result => !result.GetProperty("running").GetBoolean());
        var dashed = (await core.CallAsync(AssistantMethods.AvatarEntitiesList))[0].GetProperty("position").GetProperty("x").GetInt32();
        // A move of 1 to 500 pixels means a dt between 0.001 and 0.5 seconds; the 1.5 s of idling
        // would have given about 1500.
        Assert.InRange(dashed - (96 + 5 * 7), 1, 500);
    }

    [Fact]
    public async Task Script_status_log_tail_and_entity_state_follow_a_running_script()
    {
        using var data = new TempFolder();
        data.Write("scripts/idler.assistant.md", Idler);
        // Same body under its own id, so two scripts hold separate state for the same entity.
        data.Write("scripts/watcher.assistant.md", Idler.Replace("idler", "watcher"));
        // tickRate is given as a string, which validation rejects.
        data.Write("scripts/hasty.assistant.md", "```json\n{ \"id\": \"hasty\", \"tickRate\": \"fast\" }\n```");
        using var core = new TestCore(data);

        var validated = await core.CallAsync(AssistantMethods.ScriptValidate, new { id = "idler" });
        // A valid script comes back with its parsed id and an empty error list.
        Assert.Equal(("idler", 0), (validated.GetProperty("script").GetProperty("id").GetString(), validated.GetProperty("errors").GetArrayLength()));
        var invalid = await core.CallAsync(AssistantMethods.ScriptValidate, new { id = "hasty" });
        Assert.Contains("tickRate must be a whole number.", invalid.GetProperty("errors")[0].GetString());
        // Validation errors also block a start.
        await Assert.ThrowsAsync<InvalidOperationException>(() => core.CallAsync(AssistantMethods.ScriptStart, new { id = "hasty" }));
        await core.CallAsync(AssistantMethods.ScriptStart, new { id = "idler" });
        await core.CallAsync(AssistantMethods.ScriptStart, new { id = "watcher" });
        // Changes only idler's mood for assistant-1.
        await core.CallAsync(AssistantMethods.AvatarEntityStateSet, new { scriptId = "idler", entityId = "assistant-1", key = "mood", value = "busy" });

        var state = await core.CallAsync(AssistantMethods.AvatarEntityStateGet, new { entityId = "assistant-1" });
        // State read for one entity is keyed by script id, then by key; watcher keeps its own
        // calm.
        Assert.Equal(("busy", "calm"), (state.GetProperty("idler").GetProperty("mood").GetString(), state.GetProperty("watcher").GetProperty("mood").GetString()));
        // With no entityId the result is keyed by entity first, then by script.
        var everyEntity = await core.CallAsync(AssistantMethods.AvatarEntityStateGet);
        Assert.Equal("calm", everyEntity.GetProperty("assistant-1").GetProperty("watcher").GetProperty("mood").GetString());
        // limit caps the tail at five; the wait needs three lines, and the last one holds the
        // script's tick message.
        var logs = await core.WaitForAsync(AssistantMethods.ScriptLogTail, new { id = "idler", limit = 5 }, result => result.GetArrayLength() >= 3);
        Assert.Equal("tick", logs[logs.GetArrayLength() - 1].GetProperty("message").GetString());
        var status = await core.CallAsync(AssistantMethods.ScriptGetStatus, new { id = "idler" });
        // The empty pets filter selects every entity, and a fresh data folder holds only
        // assistant-1.
        Assert.Equal(["assistant-1"], status.GetProperty("selectedEntityIds").EnumerateArray().Select(item => item.GetString()));
        // The stop is in effect by the time the call returns, as the next status read shows.
        await core.CallAsync(AssistantMethods.ScriptStop, new { id = "idler" });
        Assert.False((await core.CallAsync(AssistantMethods.ScriptGetStatus, new { id = "idler" })).GetProperty("running").GetBoolean());
        // Setting state for the stopped script, here with a number value, is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => core.CallAsync(AssistantMethods.AvatarEntityStateSet, new { scriptId = "idler", entityId = "assistant-1", key = "mood", value = 1 }));
    }

    [Fact]
    public async Task A_created_entity_survives_a_restart_and_the_scene_refuses_a_33rd()
    {
        using var data = new TempFolder();
        using (var core = new TestCore(data))
        {
            // A width of 5000 comes back as AvatarSceneLimits.MaxEntitySize, so an oversized
            // position is clamped rather than refused.
            var created = await core.CallAsync(AssistantMethods.AvatarEntityCreate, new { id = "cat", name = "Cat", position = new { x = 10, width = 5000 } });
            Assert.Equal(AvatarSceneLimits.MaxEntitySize, created.GetProperty("position").GetProperty("width").GetInt32());
            // Makes cat the active entity; both the entity and this choice must be saved in the
            // data folder for the restart checks below.
            await core.CallAsync(AssistantMethods.AvatarEntitySelect, new { entityId = "cat" });
        }

        // A new core over the same folder reads back the saved scene.
        using var restarted = new TestCore(data);
        var scene = await restarted.CallAsync(AssistantMethods.AvatarSceneGetStatus);
        Assert.Equal("cat", scene.GetProperty("activeEntityId").GetString());
        // cat was created after the starting entity, so it sits at index 1.
        Assert.Equal(10, scene.GetProperty("entities")[1].GetProperty("position").GetProperty("x").GetInt32());
        // AvatarSetState names no entity and lands on the active one, cat.
        await restarted.CallAsync(AssistantMethods.AvatarSetState, new { state = "thinking" });
        Assert.Equal("thinking", (await restarted.CallAsync(AssistantMethods.AvatarEntitiesList))[1].GetProperty("state").GetString());
        // Starting at 2 counts the two entities already present, so the loop fills the scene to
        // exactly MaxEntities.
        for (var index = 2; index < AvatarSceneLimits.MaxEntities; index++)
        {
            await restarted.CallAsync(AssistantMethods.AvatarEntityCreate, new { });
        }

        // The next create is one past the limit, and the message names the limit, 32.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => restarted.CallAsync(AssistantMethods.AvatarEntityCreate, new { }));
        Assert.Contains("32", refused.Message);
        // Updating an id that was never created is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => restarted.CallAsync(AssistantMethods.AvatarEntityUpdate, new { entityId = "dog", name = "Dog" }));
    }

    [Fact]
    public async Task Pets_list_with_broken_folders_as_errors_and_select_by_display_name()
    {
        using var data = new TempFolder();
        // A valid pet: a manifest plus the spritesheet it names.
        data.Write("pets/fox/pet.json", """{ "id": "fox", "displayName": "Red Fox", "description": "Quick", "spritesheet": "sheet.png" }""");
        data.Write("pets/fox/sheet.png", "png");
        // Names a spritesheet that doesn't exist.
        data.Write("pets/ghost/pet.json", """{ "id": "ghost", "displayName": "Ghost", "spritesheet": "missing.png" }""");
        // A folder with no pet.json.
        data.Write("pets/empty/readme.txt", "no manifest");
        using var core = new TestCore(data);

        var pets = await core.CallAsync(AssistantMethods.PetList);
        // The lower-case display name still finds fox, so selection matches display names without
        // regard to case.
        var selected = await core.CallAsync(AssistantMethods.PetSelect, new { petId = "red fox" });

        Assert.Equal("fox", Assert.Single(pets.GetProperty("pets").EnumerateArray()).GetProperty("id").GetString());
        // Both broken folders are reported under their folder names; they are sorted here because
        // the listing order isn't asserted.
        Assert.Equal(["empty", "ghost"], pets.GetProperty("errors").EnumerateArray().Select(error => error.GetProperty("id").GetString()).Order());
        Assert.Equal("fox", selected.GetProperty("selectedPetId").GetString());
        Assert.Equal("Red Fox", selected.GetProperty("selectedPet").GetProperty("displayName").GetString());
        // A pet listed only as an error can't be selected.
        await Assert.ThrowsAsync<InvalidOperationException>(() => core.CallAsync(AssistantMethods.PetSelect, new { petId = "ghost" }));
    }

    [Fact]
    public async Task A_file_write_waits_for_approval_and_a_denial_is_audited()
    {
        using var data = new TempFolder();
        using var core = new TestCore(data);
        // Placed under the current directory, which FileCapabilityTests also treats as inside the
        // file roots; the unique name keeps runs apart.
        var path = Path.Combine(Directory.GetCurrentDirectory(), "approved-" + Guid.NewGuid().ToString("N") + ".txt");
        try
        {
            // A request returns a pending permission with an id instead of writing.
            var approved = await core.CallAsync(AssistantMethods.FileWriteRequest, new { path, content = "kept" });
            var denied = await core.CallAsync(AssistantMethods.FileWriteRequest, new { path = path + ".denied", content = "dropped" });

            // Nothing is on disk before approval.
            Assert.False(File.Exists(path));
            Assert.Equal(2, (await core.CallAsync(AssistantMethods.PermissionPending)).GetArrayLength());
            await core.CallAsync(AssistantMethods.PermissionResolve, new { id = approved.GetProperty("id").GetString(), approved = true });
            await core.CallAsync(AssistantMethods.PermissionResolve, new { id = denied.GetProperty("id").GetString(), approved = false });

            // Approval performs the queued write with the requested content.
            Assert.Equal("kept", File.ReadAllText(path));
            Assert.False(File.Exists(path + ".denied"));
            Assert.Equal(0, (await core.CallAsync(AssistantMethods.PermissionPending)).GetArrayLength());
            var audit = await core.CallAsync(AssistantMethods.AuditTail);
            // The audit lists both decisions in the order they were resolved.
            Assert.Equal(["approved", "denied"], audit.EnumerateArray().Select(record => record.GetProperty("decision").GetString()));
            // A resolved request is no longer pending, so resolving it again throws.
            await Assert.ThrowsAsync<InvalidOperationException>(() => core.CallAsync(AssistantMethods.PermissionResolve, new { id = approved.GetProperty("id").GetString(), approved = true }));
        }
        finally
        {
            // Only the approved file can exist; the denied one is never written.
            File.Delete(path);
        }
    }

    [Fact]
    public async Task An_unknown_method_and_a_missing_parameter_answer_their_error_codes()
    {
        using var data = new TempFolder();
        using var core = new TestCore(data);

        // An unknown method gets JSON-RPC's method-not-found code, -32601, with the request id
        // echoed.
        var unknown = await core.CallRawAsync("""{ "jsonrpc": "2.0", "id": 7, "method": "no.such" }""");
        // file.read without path gets the invalid-params code, -32602, and the name of the missing
        // parameter.
        var missing = await core.CallRawAsync("""{ "jsonrpc": "2.0", "id": 8, "method": "file.read", "params": {} }""");
        // A handler that throws, as deleting classic-cyan does here, gets the server error code
        // -32000.
        var thrown = await core.CallRawAsync("""{ "jsonrpc": "2.0", "id": 9, "method": "shader.spot.delete", "params": { "id": "classic-cyan" } }""");

        Assert.Equal((7, -32601), (unknown.GetProperty("id").GetInt32(), unknown.GetProperty("error").GetProperty("code").GetInt32()));
        Assert.Equal(("Missing parameter: path", -32602), (missing.GetProperty("error").GetProperty("message").GetString(), missing.GetProperty("error").GetProperty("code").GetInt32()));
        Assert.Equal(-32000, thrown.GetProperty("error").GetProperty("code").GetInt32());
    }
}
