/*
 * Renders a material-icon element as a span of material-icons classes plus the element's own
 * classes, with ID as its text and an optional nested overlay icon.
 */
using Microsoft.AspNetCore.Razor.TagHelpers;

namespace TokenVault.TagHelpers;

[HtmlTargetElement("material-icon")]
public class MaterialIconTagHelper : TagHelper
{
    public override void Process(TagHelperContext context, TagHelperOutput output)
    {
        output.TagName = "span";
        output.TagMode = TagMode.StartTagAndEndTag;
        // Without a class attribute, the value ends with a trailing space.
        output.Attributes.SetAttribute("class", "material-icons md-auto " + output.Attributes["class"]?.Value);
        output.Content.SetContent(ID);
        if (!string.IsNullOrWhiteSpace(Overlay))
            output.Content.AppendHtml($"<span class=\"material-icons md-auto overlay {OverlayClass}\">{Overlay}</span>");
    }

    public string? ID { get; set; }
    public string? Overlay { get; set; }
    public string? OverlayClass { get; set; }
}
