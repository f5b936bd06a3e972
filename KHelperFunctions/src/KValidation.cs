/*
 * Checks an email address against EmailStandard; null counts as invalid.
 */
using System.Net.Mail;
using System.ComponentModel.DataAnnotations;

namespace KHelperFunctions
{
	public static class KValidation
	{
		// Email Regex Standard
		public const string EmailStandard = @"^['a-zA-Z0-9._-]+@([a-zA-Z0-9.-]+\.)+[a-zA-Z0-9.-]{2,10}$";
		
		public static bool ValidateEmail( string strEmail )
		{
			bool bValidEmail = true;
			
			if( strEmail != null )
			{
				bValidEmail = System.Text.RegularExpressions.Regex.IsMatch( strEmail, EmailStandard);
			}
			else
			{
				bValidEmail = false;
			}
			
			return bValidEmail;
		}
	}
}
