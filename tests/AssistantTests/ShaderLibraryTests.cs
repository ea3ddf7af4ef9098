/*
 * Checks the spot and transition shader libraries, which combine read-only bundled shaders from
 * the application folder with user shaders saved under a data root. Each Save takes the result of
 * ValidateSourceGuard for the same source, so callers validate first and save second; an invalid
 * result makes Save throw and writes nothing. Both libraries refuse to overwrite or delete their
 * bundled default. Get reports an unknown id through SourceKind missing rather than throwing.
 */
using Galmezo.WinAssistant.Contracts;
using Galmezo.WinAssistant.Core;

namespace Galmezo.WinAssistant.Tests;

public sealed class ShaderLibraryTests
{
    /// <summary>
    /// A small valid spot body, reused as spot source and as the transition's second source.
    /// </summary>
    private const string Glow = "float d = length(uv - 0.5);\nreturn float3(1.0, 0.5, 0.2) * (1.0 - d);";

    [Fact]
    public void The_bundled_defaults_are_valid_and_read_only()
    {
        using var folder = new TempFolder();
        // Bundled shaders are looked up under AppContext.BaseDirectory, and user shaders under the
        // temp folder, which is empty here.
        var spot = new ShaderSpotLibrary(AppContext.BaseDirectory, folder.Root).Get(ShaderSpotDefaults.DefaultId);
        var transition = new ShaderTransitionLibrary(AppContext.BaseDirectory, folder.Root).Get(ShaderTransitionDefaults.DefaultId);

        Assert.Equal(("bundled", true, true), (spot.SourceKind, spot.ReadOnly, spot.Valid));
        Assert.Empty(spot.Errors!);
        Assert.Equal(("bundled", true, true), (transition.SourceKind, transition.ReadOnly, transition.Valid));
        Assert.Empty(transition.Errors!);
    }

    [Fact]
    public void A_user_spot_saves_lists_gets_and_deletes()
    {
        using var folder = new TempFolder();
        var library = new ShaderSpotLibrary(AppContext.BaseDirectory, folder.Root);

        // With the id and description blank, the id comes from the name and the description takes
        // a default: "My Glow!" is expected to give my-glow.
        var saved = library.Save("", "My Glow!", "", Glow, library.ValidateSourceGuard(Glow));

        Assert.Equal(("my-glow", "user", false, "User shader spot"), (saved.Id, saved.SourceKind, saved.ReadOnly, saved.Description));
        // The bundled default is listed beside the user entry, in this order.
        Assert.Equal(["classic-cyan", "my-glow"], library.List().Select(item => item.Id));
        // Get ignores case.
        Assert.Equal(Glow, library.Get("MY-GLOW").Source);
        // In "Café Glow" the é and the space each become a hyphen, giving caf--glow.
        Assert.Equal("caf--glow", library.Save("", "Café Glow", "", Glow, library.ValidateSourceGuard(Glow)).Id);
        library.Delete("my-glow");
        // A deleted id is reported as missing, and deleting it a second time throws.
        Assert.Equal("missing", library.Get("my-glow").SourceKind);
        Assert.Throws<InvalidOperationException>(() => library.Delete("my-glow"));
    }

    [Fact]
    public void Spots_refuse_built_in_ids_invalid_sources_and_bad_ids()
    {
        using var folder = new TempFolder();
        var library = new ShaderSpotLibrary(AppContext.BaseDirectory, folder.Root);

        Assert.Throws<InvalidOperationException>(() => library.Save("Classic-Cyan", "", "", Glow, library.ValidateSourceGuard(Glow)));
        Assert.Throws<InvalidOperationException>(() => library.Delete("classic-cyan"));
        // Get refuses an id that contains ../.
        Assert.Throws<InvalidOperationException>(() => library.Get("../escape"));
        var invalid = "Texture2D t; for (;;) { }";
        // This source is expected to produce two errors.
        var validation = library.ValidateSourceGuard(invalid);
        Assert.False(validation.Valid);
        Assert.Equal(2, validation.Errors.Count);
        Assert.Throws<InvalidOperationException>(() => library.Save("bad", "Bad", "", invalid, validation));
        // Unbalanced braces are rejected as well.
        Assert.False(library.ValidateSourceGuard("}{ return 1; ").Valid);
        // The refused save left no file under shaders/spot.
        Assert.False(File.Exists(Path.Combine(folder.Root, "shaders", "spot", "bad.json")));
    }

    [Fact]
    public void A_user_transition_saves_lists_gets_and_deletes()
    {
        using var folder = new TempFolder();
        var library = new ShaderTransitionLibrary(AppContext.BaseDirectory, folder.Root);
        const string mask = "return saturate(progress);";

        // A transition has two sources, a mask body and a second body, and both are validated
        // together.
        var saved = library.Save("wipe", "Wipe", "Left to right", mask, Glow, library.ValidateSourceGuard(mask, Glow));

        Assert.Equal(("wipe", "user", true), (saved.Id, saved.SourceKind, saved.Valid));
        // energy-bloom is the bundled transition listed beside the user one.
        Assert.Equal(["energy-bloom", "wipe"], library.List().Select(item => item.Id));
        Assert.Equal(mask, library.Get("wipe").MaskSource);
        library.Delete("wipe");
        Assert.Equal("missing", library.Get("wipe").SourceKind);
    }

    [Fact]
    public void Transitions_refuse_built_in_ids_and_invalid_sources()
    {
        using var folder = new TempFolder();
        var library = new ShaderTransitionLibrary(AppContext.BaseDirectory, folder.Root);

        Assert.Throws<InvalidOperationException>(() => library.Save("energy-bloom", "", "", "return 1;", Glow, library.ValidateSourceGuard("return 1;", Glow)));
        Assert.Throws<InvalidOperationException>(() => library.Delete("energy-bloom"));
        // An empty mask plus a body with a stray closing brace gives three errors in total.
        var validation = library.ValidateSourceGuard("", "float3 c = 1; return c; }");
        Assert.Equal(3, validation.Errors.Count);
        Assert.Throws<InvalidOperationException>(() => library.Save("broken", "", "", "", "return c; }", validation));
    }
}
