/*
 * Checks ScriptParser, which reads a script's settings from a json code block inside markdown, and
 * ScriptRegistry, which finds scripts under a data root. Walker is a complete script that the file
 * and registry tests reuse. The other tests pass inline content to TryParse, which reports
 * problems in Errors, while ParseFile throws with those errors in its message.
 */
using Galmezo.WinAssistant.Core;

namespace Galmezo.WinAssistant.Tests;

public sealed class ScriptTests
{
    /// <summary>
    /// The tick moves each selected entity by the expression state.direction * param.speed * dt,
    /// where speed defaults to 90.
    /// </summary>
    internal const string Walker = """
        # Walker
        Walks every assistant entity to the right.

        ```json
        {
          "id": "walker",
          "name": "Walker",
          "tickRate": 20,
          "parameters": [{ "id": "speed", "label": "Speed", "type": "number", "default": 90 }],
          "select": { "pets": { "idStartsWith": "assistant" } },
          "state": { "pets": { "direction": 1 } },
          "tick": [{ "forEach": "pets", "do": [{ "moveX": "state.direction * param.speed * dt" }] }]
        }
        ```
        """;

    [Fact]
    public void A_script_file_parses_into_what_the_engine_reads()
    {
        using var folder = new TempFolder();
        var script = ScriptParser.ParseFile(folder.Write("walker.assistant.md", Walker));

        // Values absent from the JSON are filled in: the selection mode becomes static, and the
        // source kind becomes file for a file parse.
        Assert.Equal(("walker", "Walker", 20, "static", "file"), (script.Id, script.Name, script.TickRate, script.SelectionMode, script.SourceKind));
        var speed = Assert.Single(script.Parameters);
        Assert.Equal(("speed", "number", 90d), (speed.Id, speed.Type, speed.Default));
        Assert.Equal("assistant", script.Select.GetProperty("pets").GetProperty("idStartsWith").GetString());
        // Tick holds one step, and Start, which the file leaves out, comes back as an empty array.
        Assert.Equal(1, script.Tick.GetArrayLength());
        Assert.Equal(0, script.Start.GetArrayLength());
    }

    [Fact]
    public void Absent_sections_get_the_defaults_the_engine_enumerates()
    {
        // TryParse takes the content, a path and a source kind; Script is read directly because
        // this content has no errors.
        var script = ScriptParser.TryParse("```json\n{ \"id\": \"bare\" }\n```", "<content>", "inline").Script;

        // The name falls back to the id, and the tick rate falls back to 30.
        Assert.Equal(("bare", 30, "static"), (script.Name, script.TickRate, script.SelectionMode));
        Assert.Empty(script.Select.EnumerateObject());
        // The default state has no $script entry.
        Assert.False(script.State.TryGetProperty("$script", out _));
        Assert.Equal(0, script.Tick.GetArrayLength());
    }

    [Theory]
    [InlineData("# Notes only", "No ```json code block was found.")]
    [InlineData("```json\n{ \"id\": \n```", "Script JSON is invalid")]
    [InlineData("```json\n[1, 2]\n```", "Script JSON must be an object.")]
    [InlineData("```json\n{ \"name\": \"Nameless\" }\n```", "Script id is required.")]
    [InlineData("```json\n{ \"id\": \"x\", \"tick\": {} }\n```", "tick must be an array.")]
    public void A_broken_script_lists_its_errors(string content, string expected)
    {
        var result = ScriptParser.TryParse(content, "<content>", "inline");

        // Matching is by prefix, so a message may carry more text after the expected start.
        Assert.Contains(result.Errors, error => error.StartsWith(expected, StringComparison.Ordinal));
    }

    [Fact]
    public void ParseFile_throws_with_the_errors()
    {
        using var folder = new TempFolder();
        var path = folder.Write("broken.assistant.md", "```json\n{ \"id\": \"x\", \"tickRate\": \"fast\" }\n```");

        var error = Assert.Throws<InvalidOperationException>(() => ScriptParser.ParseFile(path));
        // A string given for tickRate fails parsing.
        Assert.Contains("tickRate must be a whole number.", error.Message);
    }

    [Fact]
    public void The_registry_lists_user_scripts_broken_ones_included_and_finds_one_by_id()
    {
        using var folder = new TempFolder();
        folder.Write("scripts/walker.assistant.md", Walker);
        // A file that fails to parse is still listed under its name without .assistant.md, and
        // nested folders are searched too.
        folder.Write("scripts/nested/broken.assistant.md", "no script here");
        var registry = new ScriptRegistry(folder.Root);

        var listed = registry.List(new HashSet<string>(), new HashSet<string>());

        var walker = Assert.Single(listed, item => item.Id == "walker");
        Assert.True(walker.Valid);
        // Scripts found under the data root are listed with source kind user, not the file kind
        // that ParseFile gives.
        Assert.Equal("user", walker.SourceKind);
        var broken = Assert.Single(listed, item => item.Id == "broken");
        Assert.False(broken.Valid);
        Assert.NotEmpty(broken.Errors);
        // Lookup by id ignores case. Loading a broken script throws, but validating an unknown id
        // reports a single error instead of throwing.
        Assert.Equal("Walker", registry.LoadByIdOrPath("WALKER", null).Name);
        Assert.Throws<InvalidOperationException>(() => registry.LoadByIdOrPath("broken", null));
        Assert.Equal(["Script was not found: missing"], registry.ValidateByIdPathOrContent("missing", null, null).Errors);
    }
}
