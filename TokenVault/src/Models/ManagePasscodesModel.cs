/*
 * Lists users for passcode management with their ID, name, authenticator use and blocked state.
 */
using System.Collections.Generic;

namespace TokenVault.Models
{
    public class ManagePasscodesModel
    {
        /// <summary>
        /// Get-only but created up front, so callers fill it with Add rather than assigning a list.
        /// </summary>
        public List<ManagePasscodesUser> Users { get; } = new List<ManagePasscodesUser>();
    }

    public class ManagePasscodesUser
    {
        public int UserID { get; init; }

        public string UserName { get; init; }

        public bool UseAuthenticatorApp { get; init; }

        public bool Blocked { get; init; }
    }
}
