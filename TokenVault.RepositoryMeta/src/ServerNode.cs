/*
 * Maps a row of the ServerNodes table that tracks one node's IP, last activity time, last message
 * index and failure count, guarded by a row-version Timestamp for concurrency.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TokenVault.RepositoryMeta
{
    [Table("ServerNodes")]
    public class ServerNode
    {
        public int Id { get; set; }

        public string NodeIP { get; set; }

        public DateTime LastActivityTime { get; set; }

        public int LastMessageIndex { get; set; }

        public int FailureCount { get; set; }

        [Timestamp]
        public byte[] Timestamp { get; set; }

        public override string ToString()
        {
            return $"{NodeIP} (id={Id})";
        }
    }
}
