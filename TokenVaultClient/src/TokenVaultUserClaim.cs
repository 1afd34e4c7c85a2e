using System.Runtime.Serialization;

namespace TokenVaultClient
{
	/// <summary>
	/// User-defined claim.
	/// </summary>
	[DataContract]
	public class TokenVaultUserClaim
	{
		/// <summary>
		/// Gets name of claim.
		/// </summary>
		[DataMember(Name = "name")]
		public string Name { get; set; }

		/// <summary>
		/// Gets value of claim.
		/// </summary>
		[DataMember(Name = "value")]
		public string Value { get; set; }
	}
}
