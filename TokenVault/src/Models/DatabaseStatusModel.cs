/*
 * Database status page data on top of the shared settings flags: name and value property pairs, a
 * status icon with message and description, and whether create or upgrade buttons show.
 */
using System;
using System.Collections.Generic;
using TokenVault.Resources;

namespace TokenVault.Models
{
    public class DatabaseStatusModel : SettingsModelBase
    {
        /// <summary>
        /// Starts empty so pairs can be appended without creating the list first.
        /// </summary>
        public List<(string, string)> Properties { get; set; } = new List<(string, string)>();

        public Boolean ShowCreateNewButton { get; set; }

        public Boolean ShowUpgradeButton { get; set; }

        public string StatusIconClass { get; set; }

        public string StatusIconName { get; set; }

        public string StatusMessage { get; set; }

        public string StatusDescription { get; set; }
    }
}
