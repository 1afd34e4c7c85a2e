/*
 * Exposes an API that checks a user's one-time passcode and hands out passcodes. Post looks up the
 * user by principal name and asks the passcode provider to verify the code against that user's id.
 * Get returns the provider's current passcode.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using TokenVault.Authentication;
using TokenVault.RepositoryMeta;

namespace TokenVault.Controllers;

public class PasscodeValidationModel {
	/// <summary>
	/// Both fields are required, so form binding rejects a request that is missing either one.
	/// </summary>
	[Required]
	public string User { get; init; }

	[Required]
	public string Passcode { get; init; }
}

[Route("api/[controller]")]
[ApiController]
public class PasscodeController : ControllerBase {
	private readonly IPasscodeProvider passcodeProvider;
	private readonly IUserRepository userRepository;

	public PasscodeController(IPasscodeProvider passcodeProvider, IUserRepository userRepository)
	{
		this.passcodeProvider = passcodeProvider;
		this.userRepository = userRepository;
	}

	[HttpPost]
	public ActionResult Post([FromForm] PasscodeValidationModel model) {
		var user = this.userRepository.FindByUserPrincipalName(model.User);
		// An unknown user and a wrong passcode both lead to the same 401 response.
		if (user is not null && this.passcodeProvider.VerifyPasscode(user.Id, model.Passcode)) {
			return this.Ok(new {
				email = user.EmailAddress
			});
		}

		return this.Unauthorized();
	}

	[HttpGet]
	public ActionResult<OneTimePasscode> Get() {
		var passcode = this.passcodeProvider.GetPasscode();
		// A passcode equal to its type's default value means none is available, so the caller gets
		// 401.
		if (passcode == default) {
			return this.Unauthorized();
		}
		return passcode;
	}
}
