namespace Dratafen.Engine;

/// <summary>Style overrides. Anything unspecified stays as in the original.</summary>
public sealed record TvStyle
{
    public double? X { get; init; }
    public double? Y { get; init; }
    public double? W { get; init; }
    public double? H { get; init; }
    /// <summary>"top"|"middle"|"bottom": anchor within the bubble text area.</summary>
    public string? Valign { get; init; }
    /// <summary>Character size in sp.</summary>
    public int? SizeSp { get; init; }
    /// <summary>Bubble background color #RRGGBB.</summary>
    public string? BgColor { get; init; }
    /// <summary>
    /// Left null to keep the background opacity unchanged.
    /// </summary>
    public double? BgOpacity { get; init; }
    /// <summary>Text color.</summary>
    public string? TextColor { get; init; }
    /// <summary>
    /// Left null to keep the weight unchanged.
    /// </summary>
    public bool? Bold { get; init; }
    public string? Font { get; init; }
    /// <summary>Placement constraint.</summary>
    public string? Position { get; init; }
    /// <summary>Placement region given directly.</summary>
    public Box? Area { get; init; }
    /// <summary>Character size scale. Null is unchanged.</summary>
    public double? SizeScale { get; init; }

    /// <summary>For clients below protocol minor 1, Position, Area and SizeScale are removed.</summary>
    public TvStyle ForProto(int minor) =>
        minor < 1 ? this with { Position = null, Area = null, SizeScale = null } : this;
}
