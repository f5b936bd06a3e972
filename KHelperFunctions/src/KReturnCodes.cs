/*
 * Holds return codes as public static fields: each string field is a complete
 * <return_code>n</return_code> XML fragment ready to be put into a response, and each int field
 * repeats a connector code as a plain number. The fields are not readonly or const, so any code
 * can reassign them at run time and every later reader sees the new value. A number is only unique
 * within one family: -1, for example, appears in several fields with different meanings.
 */
namespace KHelperFunctions
{
	/// <summary>
	/// This class will contain the return codes from the various portals and the addpack
	/// </summary>
	public class KReturnCodes
	{
		//Return Codes
		public static string ERROR_TOKEN_NOT_VALID = "<return_code>-1</return_code>";

		/// <summary>
		/// GWP_ERROR_MESSAGE and GWP_SUCCESS hold the same text, so comparing a result string
		/// against them cannot tell the two apart.
		/// </summary>
		public static string GWP_ERROR_MESSAGE = "<return_code>0</return_code>";
		public static string GWP_SUCCESS = "<return_code>0</return_code>";
		public static string GWP_ERROR_EXCEPTION = "<return_code>-1</return_code>";
		public static string GWP_ERROR_TOKEN_NOT_VALID =  "<return_code>-2</return_code>";
		public static string GWP_ERROR_DOMAIN_DOES_NOT_EXISTS_OR_INVALID =  "<return_code>-3</return_code>";
		
		public static string GWP_ERROR_DOMAIN_ALREADY_EXISTS =  "<return_code>-4</return_code>";
		/// <summary>
		/// No GWP_ field uses -5; the codes go from -4 straight to -6.
		/// </summary>
		public static string GWP_ERROR_NO_EMAIL_DATE_PAIRS_PASSED =  "<return_code>-6</return_code>";
		
		public static string GWP_ERROR_COMPANY_NAME_ALREADY_EXISTS =  "<return_code>-7</return_code>";
		public static string GWP_ERROR_LOGIN_ID_ALREADY_EXISTS =  "<return_code>-8</return_code>";
		
		public static string GWP_ERROR_NO_EMAILS_PROVIDED = "<return_code>-9</return_code>";
		public static string GWP_ERROR_EMAIL_ALREADY_EXISTS = "<return_code>-10</return_code>";
		
		/// <summary>
		/// Connector string codes run from 0 down to -12 in steps of one, and each has an int twin
		/// below with the same name minus the str prefix, e.g. strGWP_CONNECTOR_INVALID_ACTION and
		/// GWP_CONNECTOR_INVALID_ACTION are both -9.
		/// </summary>
		public static string strGWP_CONNECTOR_SUCCESS = "<return_code>0</return_code>";
		public static string strGWP_CONNECTOR_GENERAL_ERROR =  "<return_code>-1</return_code>";
		public static string strGWP_CONNECTOR_EMAIL_STATUS_NOT_READY =  "<return_code>-2</return_code>";
		public static string strGWP_CONNECTOR_NO_VALID_LICENSE_AVAILABLE =  "<return_code>-3</return_code>";
		public static string strGWP_CONNECTOR_DOMAIN_NOT_REGISTERED =  "<return_code>-4</return_code>";
		public static string strGWP_CONNECTOR_EMAIL_ADDRESS_NOT_VALID = "<return_code>-5</return_code>";
		public static string strGWP_CONNECTOR_UNABLE_TO_ADD_EMAIL_ACCOUNT_TO_DOMAIN =  "<return_code>-6</return_code>";
		public static string strGWP_CONNECTOR_AUTHENTICATION_FAILURE =  "<return_code>-7</return_code>";
		public static string strGWP_CONNECTOR_USER_NEEDS_ADMINISTRATOR_RIGHTS = "<return_code>-8</return_code>";
		public static string strGWP_CONNECTOR_INVALID_ACTION =  "<return_code>-9</return_code>";
		public static string strGWP_CONNECTOR_NO_EMAILS_CONFIGURED_FOR_THIS_ACCOUNT =  "<return_code>-10</return_code>";
		public static string strGWP_CONNECTOR_ADMIN_NEEDS_TO_CANCEL_INVITE_FROM_PORTAL =  "<return_code>-11</return_code>";
		public static string strGWP_CONNECTOR_EMAIL_ADDRESS_NOT_PRESENT =  "<return_code>-12</return_code>";
		
		
		/// <summary>
		/// Changing one of these numbers means changing the matching str field above as well, since
		/// nothing in the code derives one from the other.
		/// </summary>
		public static int GWP_CONNECTOR_SUCCESS = 0;
		public static int GWP_CONNECTOR_GENERAL_ERROR =  -1;
		public static int GWP_CONNECTOR_EMAIL_STATUS_NOT_READY =  -2;
		public static int GWP_CONNECTOR_NO_VALID_LICENSE_AVAILABLE =  -3;
		public static int GWP_CONNECTOR_DOMAIN_NOT_REGISTERED =  -4;
		public static int GWP_CONNECTOR_EMAIL_ADDRESS_NOT_VALID =  -5;
		public static int GWP_CONNECTOR_UNABLE_TO_ADD_EMAIL_ACCOUNT_TO_DOMAIN =  -6;
		public static int GWP_CONNECTOR_AUTHENTICATION_FAILURE =  -7;
		public static int GWP_CONNECTOR_USER_NEEDS_ADMINISTRATOR_RIGHTS =  -8;
		public static int GWP_CONNECTOR_INVALID_ACTION =  -9;
		public static int GWP_CONNECTOR_NO_EMAILS_CONFIGURED_FOR_THIS_ACCOUNT =  -10;
		public static int GWP_CONNECTOR_ADMIN_NEEDS_TO_CANCEL_INVITE_FROM_PORTAL =  -11;
		public static int GWP_CONNECTOR_EMAIL_ADDRESS_NOT_PRESENT =  -12;
	}
}
