/*
 * Serializable model of a document sent for signing. It holds its message, subject, file, sign
 * method, status, dates, signatories and stamp placements. The DataAnnotations attributes apply
 * when a validator checks the object.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.ComponentModel.DataAnnotations;

namespace KHelperFunctions
{
    [Serializable]
    public class SecureSignDocument
    {
        /// <summary>
        /// With its default settings, Required rejects null, empty and whitespace-only strings.
        /// </summary>
        [Required]
        public string allow_Expiry { get; set; }
        /// <summary>
        /// Stays null until a list is assigned.
        /// </summary>
        public List<SignatoryInfo> lstSignatoryInfo { get; set; }
        public string doc_id { get; set; }

        [Required(AllowEmptyStrings = false, ErrorMessage = "Please select PDF file")]
        [Display(Name = "File")]
        public string document_file_name { get; set; }

        public string strContactsCacheList { get; set; }

        public string document_file_extension { get; set; }

        public string document_Reference { get; set; }

        [Required(AllowEmptyStrings = false, ErrorMessage = "Please enter document message")]
        [Display(Name = "Name")]
        public string document_message { get; set; }

        [Required(AllowEmptyStrings = false, ErrorMessage = "Please enter document subject")]
        [StringLength(50, ErrorMessage = "Name must not be more than 260 char")]
        [Display(Name = "Subject")]
        public string document_subject { get; set; }

        public string document_path { get; set; }

        [Required(AllowEmptyStrings = false, ErrorMessage = "Please choose sign method")]
        [Display(Name = "Sign Method")]
        public string sign_method { get; set; }

        public string document_status { get; set; }

        public string document_owner { get; set; }

        public DateTime CreationDate { get; set; }

        public DateTime expiry_date { get; set; }

        public DateTime from_expiry_date { get; set; }
        public string ownermanagerurl { get; set; }

        public List<StampInfo> lstStampInfo { get; set; }
    }
}
