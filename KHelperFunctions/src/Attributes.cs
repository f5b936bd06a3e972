/*
 * Keeps a set of on/off flags packed into one 64-bit integer, each ATTRIBUTES member being its own
 * power of two. Callers start from one flag or a stored raw value, change bits with fnSetAttribute
 * and fnResetAttribute, test them with fnGetAttribute, and read or store the whole mask through
 * AttributeValue.
 */
using System;

namespace KHelperFunctions
{
    public class Attributes
    {
        /// <summary>
        /// Every member has its own bit, from 1 up to 65536, so members combine with OR without
        /// overlapping; a new member needs the next unused power of two.
        /// </summary>
        public enum ATTRIBUTES : Int64
        {
            PREVENT_PROFILE_CHANGE = (Int64)1,
            HIDE_ADD_ROLES_BUTTON = (Int64)2,
            RIGHTS_ALLOW_PORTAL_ACCESS = (Int64)4,
            RIGHTS_ALLOW_RESET_ADMIN_PASSWORD = (Int64)8,
            RIGHTS_ALLOW_MANAGE_IDENTITY = (Int64)16,
            RIGHTS_ALLOW_MANAGE_DOMAINS = (Int64)32,
            RIGHTS_ALLOW_MANAGE_CONFIGURATION = (Int64)64,
            USER_LOGGED_IN_AS_ROLE_CORPORATE_ADMIN = (Int64)128,
            INDIVIDUAL_GEO_FENCE_AVAILABLE = (Int64)256,
            CORPORATE_USER_ADDONS_ALLOW_DIGITAL_SIGNATURE = (Int64)512,
            CORPORATE_USER_ADDONS_ALLOW_CHANGE_OF_INVITE_MODEL = (Int64)1024,
            CORPORATE_USER_ADDONS_ALLOW_OUTLOOK_ONLY_MARK_FOR_ENCRYPTION = (Int64)2048,
            CORPORATE_USER_ADDONS_ALLOW_OUTLOOK_REVIEW_ATTACHMENTS_WITH_SECONDARY_PASSWORD = (Int64)4096,
            CORPORATE_USER_ADDONS_ALLOW_OUTLOOK_VALID_FROM_FUNCTIONALITY = (Int64)8192,
            CORPORATE_USER_ADDONS_ALLOW_REVOKE_CAPABILITY = (Int64)16384,
            CORPORATE_USER_ADDONS_ALLOW_SECURE_SIGN_CAPABILITY = (Int64)32768,
            CORPORATE_USER_ADDONS_ALLOW_ADDITIONAL_AUTHENTICATION_OPTION = (Int64)65536,
        };

        private Int64 m_attribute = 0;
        public Attributes (Attributes.ATTRIBUTES attribute)
        {
            m_attribute = Convert.ToInt64(attribute);
        }

        public Attributes(Int64 attribute)
        {
            m_attribute = attribute;
        }

        public long AttributeValue
        {
            get { return m_attribute; }
            set { m_attribute = value; }
        }

        /// <summary>
        /// OR adds the bit and leaves the others alone, so setting a bit that is already set
        /// changes nothing.
        /// </summary>
        public void fnSetAttribute(Attributes.ATTRIBUTES attribute)
        {
            Int64 n_attribute = Convert.ToInt64(attribute);
            m_attribute = m_attribute | n_attribute;
        }

        /// <summary>
        /// Clears only the given bit: for a mask of 7 and HIDE_ADD_ROLES_BUTTON (2), the complement
        /// keeps every other bit, leaving 5.
        /// </summary>
        public void fnResetAttribute(Attributes.ATTRIBUTES attribute)
        {
            Int64 n_attribute = Convert.ToInt64(attribute);
            n_attribute = ~n_attribute;
            m_attribute = m_attribute & n_attribute;
        }

        public Boolean fnGetAttribute(Attributes.ATTRIBUTES attribute)
        {
            Boolean bGetValue = false;
            Int64 n_attribute = Convert.ToInt64(attribute);
            // True only when every bit of the argument is set, so a mask of 5 tests true for 4 but
            // false for 2.
            if ((m_attribute & n_attribute) == n_attribute)
            {
                bGetValue = true;
            }
            else
            {
                bGetValue = false;
            }
            return bGetValue;
        }
    }
}
