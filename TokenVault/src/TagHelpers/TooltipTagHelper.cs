/*
 * Adds tooltip attributes to any element that has a tooltip attribute, putting the text in title.
 */
using Microsoft.AspNetCore.Razor.TagHelpers;

namespace TokenVault.TagHelpers
{
    [HtmlTargetElement(Attributes = "tooltip")]
    public class TooltipTagHelper : TagHelper
    {
        public string Tooltip { get; set; }

        public TooltipPlacement TooltipPlacement { get; set; } = TooltipPlacement.Top;

        public override void Process(TagHelperContext context, TagHelperOutput output)
        {
            output.Attributes.SetAttribute("data-html", "true");
            output.Attributes.SetAttribute("data-toggle", "tooltip");
            // Uses the lower-cased enum name, so TooltipPlacement.Top gives "top"; data-html asks
            // the tooltip script to treat the text as markup.
            output.Attributes.SetAttribute("data-placement", TooltipPlacement.ToString().ToLower());
            output.Attributes.SetAttribute("title", Tooltip);
        }
    }
}
