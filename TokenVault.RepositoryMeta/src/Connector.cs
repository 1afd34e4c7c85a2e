/*
 * Maps a row of the Connectors table for a plugin-backed auth provider, with creation and
 * modification dates, an enabled flag and a row-version Timestamp for concurrency. It also has a
 * helper that masks provider IDs before they are logged.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics.CodeAnalysis;

namespace TokenVault.RepositoryMeta
{
    [Table("Connectors")]
    public class Connector
	{
        public int Id { get; set; }

        public DateTime DateCreated { get; set; }

        public DateTime DateModified { get; set; }

        public string DisplayName { get; set; }

        public bool Enabled { get; set; }

        public string PluginName { get; set; }

        [Timestamp]
        public byte[] Timestamp { get; set; }

		public override string ToString()
		{
            return $"{PluginName} auth provider (id={Id}, displayName=\"{DisplayName}\", enabled={Enabled})";
        }

        /// <summary>
        /// Keeps only the last four characters, so "abcdefgh" becomes "***efgh". An ID of four
        /// characters or fewer, such as "abcd", is returned unmasked, and null stays null.
        /// </summary>
        [return: NotNullIfNotNull("authProviderID")]
        public static string GetProviderIDLogString(string authProviderID)
        {
            return authProviderID == null ? null : (
                authProviderID.Length > 4 ? "***" + authProviderID.Remove(0, authProviderID.Length - 4) : authProviderID
            );
        }
    }
}
