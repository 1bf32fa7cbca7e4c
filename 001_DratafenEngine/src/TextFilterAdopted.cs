/*
 * Fixes the settings the subtitle-shape filter runs with: two compile-time constants and one
 * shared static config.
 */
namespace Dratafen.Engine;

/// <summary>
/// The subtitle-shape filter as adopted, with the settings it runs with.
/// </summary>
public static class TextFilterAdopted {
    public const bool On = true;
    public const int Level = 4;
    /// <summary>
    /// The with expression starts from a default-constructed Config and overrides only the listed
    /// properties; any property not named here keeps its SubtitleShape.Config default.
    /// </summary>
    public static readonly SubtitleShape.Config Config = new SubtitleShape.Config() with {
        UseHeight      = true,
        HeightTol      = 0.25,
        HeightTolLow   = null,
        UsePlace       = true,
        PlaceMargin    = 0.0,
        LearnMinWords  = 2,
        MinSamples     = 2,
        MaxWords       = 5,
        Window         = 15,
        UseRows        = true,
        RowsMargin     = 0.35,
        UseLook        = true,
        LumDrop        = 30.0,
        ConShare       = 0.8,
        StrictStart    = true,
    };
}
