/*
 * Pins down how ExpressionEvaluator reads numbers and conditions over an entity's state, script
 * state, parameters, dt and work area, including the zero it gives for anything it can't resolve
 * or parse.
 */
using Galmezo.WinAssistant.Core;

namespace Galmezo.WinAssistant.Tests;

public sealed class ExpressionEvaluatorTests
{
    /// <summary>
    /// Keys ignore case, yet State.speed gives 0, so the state prefix itself is case-sensitive;
    /// count is an int, not a double, and reads false as a condition.
    /// </summary>
    private static readonly Dictionary<string, object?> State = new(StringComparer.OrdinalIgnoreCase)
    {
        ["speed"] = 3d,
        ["decimal"] = "1.0",
        ["count"] = 5,
        ["nested"] = new Dictionary<string, object?> { ["x"] = 7d },
    };

    /// <summary>
    /// param.speed is 90 and dt is 0.5, so state.speed * param.speed * dt is 3 * 90 * 0.5 = 135.
    /// </summary>
    private static readonly Dictionary<string, object?> Parameters = new() { ["speed"] = 90d };
    private static readonly Dictionary<string, object?> ScriptState = new() { ["runs"] = 2d };
    private static readonly Dictionary<string, object?> WorkArea = new() { ["width"] = 1920d };

    [Theory]
    [InlineData("1 + 2 * 3", 7)]
    [InlineData("(1 + 2) * 3", 9)]
    [InlineData("(1 + 2", 3)]
    [InlineData("1 / 0", 1000000)]
    [InlineData("-state.speed", -3)]
    [InlineData("state.speed * param.speed * dt", 135)]
    [InlineData("script.runs + workarea.width", 1922)]
    [InlineData("state.nested.x", 7)]
    [InlineData("State.speed", 0)]
    [InlineData("state.missing.x", 0)]
    [InlineData("unknown + 1", 1)]
    [InlineData("max(4, 5) + 1", 1)]
    [InlineData("1.2.3 + 1", 1)]
    public void Numbers_follow_precedence_and_resolve_paths(string expression, double expected)
    {
        Assert.Equal(expected, ExpressionEvaluator.EvaluateNumber(expression, State, ScriptState, Parameters, 0.5, WorkArea), 6);
    }

    [Theory]
    [InlineData("state.speed > 2 && state.speed <= 3", true)]
    [InlineData("3 > 2 > 1", false)]
    [InlineData("state.decimal == 1", false)]
    [InlineData("state.missing == null", true)]
    [InlineData("state.count", false)]
    [InlineData("!0 || false", true)]
    [InlineData("false && 1 || true", true)]
    [InlineData("(true || false) && false", false)]
    [InlineData("0.0000001", false)]
    public void Conditions_follow_the_truth_and_equality_rules(string expression, bool expected)
    {
        Assert.Equal(expected, ExpressionEvaluator.EvaluateBool(expression, State, ScriptState, Parameters, 0.5, WorkArea));
    }

    [Fact]
    public void Random_draws_inside_its_range()
    {
        // This overload leaves out script state, parameters and work area.
        var value = ExpressionEvaluator.EvaluateNumber("random(2, 5)", State, 0);

        Assert.InRange(value, 2, 5);
    }
}
