/*
 * Admin-only MVC controller for managing directory domain records through partial views. Index
 * lists every stored domain, and AddNew and the GET Edit build the edit form from the shared
 * SettingFields definitions. The POST Edit reads those same fields back from the form and checks
 * that the name is unique. It then tests a sign-in against the submitted server with a
 * DirectoryServiceProvider and saves the record only if that test succeeds. Remove deletes the
 * posted domains and returns to the list.
 */
using System.Runtime.Versioning;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using TokenVault.Authentication;
using TokenVault.ConnectorCommon;
using TokenVault.Connectors;
using TokenVault.Core;
using TokenVault.Models;
using TokenVault.RepositoryMeta;
using TokenVault.Resources;
using TokenVault.ViewComponents;

namespace TokenVault.Controllers;

[Authorize(Roles = "Admin")]
[ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
public class DomainsController : Controller {
	private readonly IActiveDirectoryDomainRepository domainRepository;
	private readonly IConfiguration configuration;
	private readonly IEncryptionService encryptionService;
	/// <summary>
	/// One set of field definitions serves both building the form and reading it back in the POST
	/// Edit, so their IDs match on both sides.
	/// </summary>
	private readonly SettingFields SettingFields = new ();

	public DomainsController(IConfiguration configuration, IEncryptionService encryptionService, IActiveDirectoryDomainRepository domainRepository) {
		this.configuration = configuration;
		this.domainRepository = domainRepository;
		this.encryptionService = encryptionService;
	}

	public IActionResult Index() {
		return this.PartialView(new ManageDomainsModel() {
			Domains = this.domainRepository.GetAllDomains().ToArray()
		});
	}

	[HttpGet]
	public IActionResult AddNew() {
		// Renders the Edit view with empty fields; Id is left at its default.
		return this.PartialView("Edit", new DomainEditModel() {
			FieldGroups = new SettingFieldGroup[] {
				new SettingFieldGroup() {
					Fields = new SettingField[] {
						this.SettingFields.Domain.Name,
						this.SettingFields.Domain.Server,
						this.SettingFields.Domain.BaseDN,
						this.SettingFields.Domain.AccessMode,
						this.SettingFields.Domain.UserName,
						this.SettingFields.Domain.Password,
						this.SettingFields.Domain.UserNameForTesting,
						this.SettingFields.Domain.PasswordForTesting,
					},
				},
			},
		});
	}

	[HttpGet]
	public IActionResult Edit(int id) {
		// An unknown id redirects to the list instead of showing an error.
		ActiveDirectoryDomain adDomain = this.domainRepository.GetById(id);

		if (adDomain == null)
			return this.RedirectToAction(nameof(this.Index));

		// The stored password is decrypted before it goes into the password field; the return
		// value of the try call is not checked here.
		this.encryptionService.TryDecryptString(adDomain.Password, out string decryptedPassword);

		var model = new DomainEditModel() {
			Id = adDomain.Id,
			FieldGroups = new SettingFieldGroup[] {
				new SettingFieldGroup() {
					Fields = new SettingField[] {
						new TextField(this.SettingFields.Domain.Name, adDomain.Name) {
							// The record id and timestamp travel on the name field, and the POST
							// Edit reads them back from fldName.
							DbID = adDomain.Id,
							DbTimestamp = adDomain.Timestamp
						},
						new TextField(this.SettingFields.Domain.Server, adDomain.Server),
						new TextField(this.SettingFields.Domain.BaseDN, adDomain.BaseDN),
						new ListField(this.SettingFields.Domain.AccessMode, string.IsNullOrWhiteSpace(adDomain.UserName) ? "0" : "1"),
						new TextField(this.SettingFields.Domain.UserName, adDomain.UserName),
						new PasswordField(this.SettingFields.Domain.Password, decryptedPassword),
						new TextField(this.SettingFields.Domain.UserNameForTesting, ""),
						new PasswordField(this.SettingFields.Domain.PasswordForTesting, "")
					},
				},
			},
		};

		return this.PartialView(model);
	}

	[HttpPost]
	[SupportedOSPlatform("windows")]
	public IActionResult Edit(IFormCollection form, CancellationToken cancellationToken) {
		TextField fldName = form.GetField<TextField>(this.SettingFields.Domain.Name);

		var validationResult = new ValidationResult();

		// A duplicate name adds an error on the name field and skips the remaining fields, the
		// connection test and the save.
		if (!this.domainRepository.IsNameUnique(fldName.DbID, fldName.Value)) {
			validationResult.Errors.Add(new ValidationError() {
				FieldID = SettingFields.Domain.Name.ID,
				ErrorMessage = string.Format(GlobalResources.Error_MustBeUnique, SettingFields.Domain.Name.DisplayName)
			});
		}
		else {
			TextField fldServer = form.GetField<TextField>(this.SettingFields.Domain.Server);
			TextField fldBaseDN = form.GetField<TextField>(this.SettingFields.Domain.BaseDN);
			ListField fldAccessMode = form.GetField<ListField>(this.SettingFields.Domain.AccessMode);
			TextField fldUserName = form.GetField<TextField>(this.SettingFields.Domain.UserName);
			PasswordField fldPassword = form.GetField<PasswordField>(this.SettingFields.Domain.Password);
			TextField fldUserNameForTesting = form.GetField<TextField>(this.SettingFields.Domain.UserNameForTesting);
			PasswordField fldPasswordForTesting = form.GetField<PasswordField>(this.SettingFields.Domain.PasswordForTesting);

			// Index 0 means no service account. With any other index, the submitted user name and
			// the encrypted password are stored on the record.
			bool authServiceSelected = fldAccessMode.SelectedIndex != 0;

			var adDomain = new ActiveDirectoryDomain {
				Id = fldName.DbID,
				Timestamp = fldName.DbTimestamp,
				Name = fldName.Value,
				Server = fldServer.Value,
				BaseDN = fldBaseDN.Value,
				UserName = authServiceSelected ? fldUserName.Value : null,
				Password = authServiceSelected ? this.encryptionService.EncryptString(fldPassword.Value) : null,
			};

			// Blank or whitespace values become null, so a missing server falls back to the domain
			// name in qualifiedName.
			if (string.IsNullOrWhiteSpace(adDomain.Server))
				adDomain.Server = null;

			if (string.IsNullOrWhiteSpace(adDomain.BaseDN))
				adDomain.BaseDN = null;

			if (string.IsNullOrWhiteSpace(adDomain.UserName))
				adDomain.UserName = null;

			if (string.IsNullOrWhiteSpace(adDomain.Password))
				adDomain.Password = null;

			var options = new DirectoryServiceOptions();
			// The provider is built over the unsaved record with default options, so the submitted
			// values are tested before anything is written.
			var adProvider = new DirectoryServiceProvider(adDomain, this.encryptionService, new OptionsSnapshot<DirectoryServiceOptions>(options));

			string userName = authServiceSelected ? fldUserName.Value : fldUserNameForTesting.Value;
			string password = authServiceSelected ? fldPassword.Value : fldPasswordForTesting.Value;
			// For example, with Server null, Name "corp" and user "alice", this gives
			// "corp\alice".
			string qualifiedName = (adDomain.Server ?? adDomain.Name) + "\\" + userName;

			bool success;
			string message;

			try {
				// The check counts as passed only when ValidateUser returns a non-null result.
				success = adProvider.ValidateUser(qualifiedName, password, out message) != null;
			}
			catch (Exception ex) {
				success = false;
				message = ex.Message;
			}
		
			// A failed check sets only the warning message and skips AddOrUpdate.
			if (!success) {
				validationResult.WarningMessage = GlobalResources.Error_Domain_Validation_Failed + "<br/>" + message;
			}
			else {
				this.domainRepository.AddOrUpdate(adDomain);
			}
		}
		
		// If validation does not pass, the result is returned with status 422; otherwise the
		// response redirects to the list.
		return validationResult.Passed ? this.RedirectToAction(nameof(this.Index)) : this.UnprocessableEntity(validationResult);
	}

	[HttpGet]
	public IActionResult Remove() {
		// A GET to Remove changes nothing and just goes back to the list.
		return this.RedirectToAction(nameof(this.Index));
	}

	[HttpPost]
	public IActionResult Remove([FromBody] string[] domains, CancellationToken cancellationToken) {
		// The domain strings from the JSON body are passed to the repository as given.
		this.domainRepository.Remove(domains);
		return this.RedirectToAction(nameof(this.Index));
	}
}
