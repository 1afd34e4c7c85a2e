/*
 * Replaces a plugin-logo element with an img whose source is the Logo.png in the data folder for
 * Name, embedded as a base64 data URI. If that file is missing, the bundled default logo is used,
 * shown at Size pixels square.
 */
using Microsoft.AspNetCore.Razor.TagHelpers;
using System;
using System.IO;

namespace TokenVault.TagHelpers
{
    [HtmlTargetElement("plugin-logo")]
    public class PluginLogoTagHelper : TagHelper
    {
        private static readonly string DefaultLogoFilePath = Path.Combine(Program.InstallLocation, "wwwroot\\images\\TokenVaultLogo.png");

        public string Name { get; set; }

        public int Size { get; set; } = 64;

        public override void Process(TagHelperContext context, TagHelperOutput output)
        {
            var folder = ConnectorUtilities.GetDataFolder(Name);
            var fileName = Path.Combine(folder, "Logo.png");
            // The file is read on every render, so a logo added to the folder shows up on the next
            // render; it is labelled image/png whatever the file holds.
            var fileData = File.Exists(fileName) ? File.ReadAllBytes(fileName) : File.ReadAllBytes(DefaultLogoFilePath);
            var mimeType = "image/png";

            output.TagName = "img";
            output.TagMode = TagMode.StartTagOnly;
            output.Attributes.SetAttribute("src", $"data:{mimeType};base64,{Convert.ToBase64String(fileData)}");
            output.Attributes.SetAttribute("width", Size);
            output.Attributes.SetAttribute("height", Size);
        }
    }
}
