// Stand-in for System.IdentityModel.Tokens.AudienceUriValidationFailedException (.NET's System.IdentityModel), which
// Mono's System.IdentityModel lacks: SharePointAcsContextProvider catches it and TokenHelper throws it. Compiled into
// the web application, it takes the place of the framework's type there (warning CS0436, silenced in the project).
namespace System.IdentityModel.Tokens
{
    public class AudienceUriValidationFailedException : SecurityTokenValidationException
    {
        public AudienceUriValidationFailedException(string strMessage) : base(strMessage)
        {
        }
    }
}
