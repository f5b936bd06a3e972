// Stand-in for Google.Authenticator.TwoFactorAuthenticator (GoogleAuthenticator package), which is not served:
// only the members KHelperFunctions.TwoFactorFunctions calls. The TOTP work (RFC 6238, 30 s, 6 digits) is Otp.NET's;
// as in the Google library, the key is the UTF-8 bytes of the plain-text account secret.
using System.Text;
using OtpNet;

namespace Google.Authenticator
{
	public class TwoFactorAuthenticator
	{
		public string GetCurrentPIN(string accountSecretKey)
		{
			return new Totp(Encoding.UTF8.GetBytes(accountSecretKey)).ComputeTotp();
		}

		// Accepts the code of the current step or of a step up to 5 minutes (10 steps) either side, as long as the
		// SMS texts of TwoFactorFunctions say the OTP is valid.
		public bool ValidateTwoFactorPIN(string accountSecretKey, string twoFactorCodeFromClient)
		{
			long nStep;
			return new Totp(Encoding.UTF8.GetBytes(accountSecretKey))
				.VerifyTotp(twoFactorCodeFromClient, out nStep, new VerificationWindow(10, 10));
		}
	}
}
