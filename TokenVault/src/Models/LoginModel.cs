/*
 * Sign-in form model: user name and password are required, their labels come from GlobalResources
 * by key, and further members drive the Microsoft sign-in option and a message.
 */
using System.ComponentModel.DataAnnotations;
using TokenVault.Resources;

namespace TokenVault.Models
{
    public class LoginModel
    {
        [Required]
        [Display(ResourceType  = typeof(GlobalResources), Name = "UserName")]
        public string UserName { get; init; }

        [Required]
        [DataType(DataType.Password)]
        [Display(ResourceType = typeof(GlobalResources), Name = "Password")]
        public string Password { get; init; }

        [Display(ResourceType = typeof(GlobalResources), Name = "RememberMe")]
        public bool RememberMe { get; init; }

        public bool ShowSignInWithMicrosoft { get; init; }

        /// <summary>
        /// Settable, unlike the form inputs, so a message can be attached to a model after binding.
        /// </summary>
        public string Message { get; set; }

        public string Description { get; set; }
    }
}
