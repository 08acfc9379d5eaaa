using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;

namespace MyMediaEchoService
{
    /// <summary>
    /// Checks the web console's password (Basic authentication when RequirePassword is set) against the hash SetAdminPassword
    /// stored. The user name is not checked.
    /// </summary>
    public class UsernamePasswordValidator : UserNamePasswordValidator
    {
        public override void Validate(string userName, string password)
        {
            if (ConfigurationStatic.CreatePasswordHash(password) != DynamicConfigurationManager.DynamicConfiguration.AdminPasswordHash)
            {
                throw new SecurityTokenException("Invalid password");
            }
        }
    }
}
