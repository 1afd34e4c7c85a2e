namespace TokenVault.TagHelpers;

/// <summary>
/// Where a tooltip shows; the lowercased name is the data-placement value.
/// </summary>
public enum TooltipPlacement
{
    Top,
    Bottom,
    Left,
    Right,
}
