/*
 * Turns any element with a navigate-on-click attribute into an ajax trigger by writing data-ajax
 * attributes for client script to read. The attribute value gives the HTTP method and the url, and
 * the other Navigate properties are passed through as confirmation and error settings. For
 * list-group-item elements, it also compares the url with the current route and marks the matching
 * entry active.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Razor.TagHelpers;
using System.Linq;

namespace TokenVault.TagHelpers
{
    [HtmlTargetElement(Attributes = "navigate-on-click")]
    public class NavigateOnClickTagHelper : TagHelper
    {
        /// <summary>
        /// CSS selector of the element whose content the response replaces; if it is not set, this
        /// is the shared #DynamicContent container.
        /// </summary>
        public string Replace { get; set; } = "#DynamicContent";

        /// <summary>
        /// Expected as a method and a url separated by one space, such as "post /Plugins/Edit";
        /// anything after the second space-separated part is ignored.
        /// </summary>
        public string NavigateOnClick { get; set; }

        public string NavigateConfirm { get; set; }

        public string NavigateConfirmTitle { get; set; }

        public string NavigateConfirmYes { get; set; }

        public string NavigateConfirmNo { get; set; }

        public string NavigateDataFactory { get; set; }

        public string NavigateErrorMessage { get; set; }

        /// <summary>
        /// Filled by the framework with the current view context rather than from markup, and read
        /// only for the route values used in the active-item check.
        /// </summary>
        [ViewContext]
        [HtmlAttributeNotBound]
        public ViewContext ViewContextData { get; set; }

        public override void Process(TagHelperContext context, TagHelperOutput output)
        {
            // With no value, the element is rendered as written and gets no ajax attributes.
            if (string.IsNullOrWhiteSpace(NavigateOnClick))
            {
                return;
            }

            var parts = NavigateOnClick.Split(' ');
            var method = parts[0];
            var url = parts[1];

            output.Attributes.SetAttribute("data-ajax", "true");
            output.Attributes.SetAttribute("data-ajax-method", method);
            output.Attributes.SetAttribute("data-ajax-mode", "replace");
            output.Attributes.SetAttribute("data-ajax-update", Replace);
            output.Attributes.SetAttribute("data-ajax-url", url);
            output.Attributes.SetAttribute("data-ajax-confirm", NavigateConfirm);
            output.Attributes.SetAttribute("data-ajax-confirm-title", NavigateConfirmTitle);
            output.Attributes.SetAttribute("data-ajax-confirm-yes", NavigateConfirmYes);
            output.Attributes.SetAttribute("data-ajax-confirm-no", NavigateConfirmNo);
            output.Attributes.SetAttribute("data-ajax-data-factory", NavigateDataFactory);
            output.Attributes.SetAttribute("data-ajax-error-message", NavigateErrorMessage);

            if (output.Attributes.TryGetAttribute("class", out var classAttr))
            {
                var classes = classAttr.Value.ToString().Split(' ');

                // Whole class tokens are compared, so "list-group-item-action" on its own does not
                // count.
                if (classes.Contains("list-group-item"))
                {
                    var controller = ViewContextData.RouteData.Values["controller"].ToString();
                    var action = ViewContextData.RouteData.Values["action"].ToString();
                    // A url like "/Admin/Plugins/Edit" gives three segments, so the first is
                    // skipped; "/Plugins/Edit" gives two. With one segment the action is null and
                    // never matches; the site root "/" gives none, and neither matches.
                    var urlActions = url.Split('/', System.StringSplitOptions.RemoveEmptyEntries);
                    var urlController = urlActions.Length == 3 ? urlActions[1] : urlActions.FirstOrDefault();
                    var urlAction = urlActions.Length == 3 ? urlActions[2] : (urlActions.Length == 2 ? urlActions[1] : null);

                    // The comparison is case-sensitive: on route Plugins/Edit, the url
                    // "/Plugins/Edit" turns class "list-group-item" into "list-group-item active",
                    // but "/plugins/edit" leaves it unchanged.
                    if (string.Equals(controller, urlController, System.StringComparison.Ordinal) && string.Equals(action, urlAction, System.StringComparison.Ordinal))
                    {
                        output.Attributes.SetAttribute("class", $"{classAttr.Value} active");
                    }
                }
            }
        }
    }
}
