/*
 * Renders a body-title element as an h2 with the text-primary class, holding Text and followed by
 * an hr rule.
 */
using Microsoft.AspNetCore.Razor.TagHelpers;

namespace TokenVault.TagHelpers;

public class BodyTitleTagHelper : TagHelper
{
    public override void Process(TagHelperContext context, TagHelperOutput output)
    {
        output.TagName = "h2";
        output.TagMode = TagMode.StartTagAndEndTag;
        output.Attributes.SetAttribute("class", "text-primary");
        output.Content.SetContent(Text);
        output.PostElement.AppendHtml("<hr />");
    }

    public string? Text { get; set; }
}
