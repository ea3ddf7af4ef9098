/*
 * Immutable record pairing a piece of matched text and its confidence with its bounding rectangle
 * and center point.
 */
namespace Galmezo.WinAssistant.Contracts;

public sealed record DesktopTextMatch(
    string Text,
    double Confidence,
    DesktopRect Bounds,
    DesktopPoint Center);
