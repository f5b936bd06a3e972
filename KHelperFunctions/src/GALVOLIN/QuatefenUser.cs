namespace GALVOLIN
{
    /// <summary>
    /// One recipient of a secured file: the e-mail address, the RSA public key (XML) used to seal the
    /// document key for them, and the sealed key itself (Base64) as written in the file.
    /// </summary>
    public class QuatefenUser
    {
        private string strEmailId = "";
        private string strAsymmKey = "";
        private string strSecuredDataNode = "";
        private bool bOwner;

        #region Properties
        public string EmailId
        {
            get { return strEmailId; }
            set { strEmailId = value ?? ""; }
        }

        /// <summary>
        /// The recipient's RSA public key as key XML; needed only when securing.
        /// </summary>
        public string AsymmKey
        {
            get { return strAsymmKey; }
            set { strAsymmKey = value ?? ""; }
        }

        /// <summary>
        /// The document key sealed for this recipient (Base64), the text of the data element.
        /// </summary>
        public string SecuredDataNode
        {
            get { return strSecuredDataNode; }
            set { strSecuredDataNode = value ?? ""; }
        }

        /// <summary>
        /// True for the user who secures the file (written as securedby); when loading, true for the
        /// user named in securedby.
        /// </summary>
        public bool Owner
        {
            get { return bOwner; }
            set { bOwner = value; }
        }
        #endregion
    }
}
