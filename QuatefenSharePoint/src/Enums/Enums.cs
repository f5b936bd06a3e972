/*
 * Defines enums whose members carry their text in System.ComponentModel attributes rather than in
 * code. Task members each pair a Category heading with a Description error message, several of
 * which hold {0} and {1} composite-format placeholders. Operation members hold three word forms of
 * the same action, QuatefenIdentityLoad members hold a tag string in Category, and RedirectionType
 * numbers its members from 1. Reading any of this text means looking up the attribute on the enum
 * field by reflection.
 */
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace Quatefen.SharePoint.Enums
{
    /// <summary>
    /// Members take implicit values 0 to 25 in declaration order, so inserting or reordering a
    /// member changes the number of every member after it. Inside this namespace Task means this
    /// enum rather than System.Threading.Tasks.Task, and a file importing both namespaces must
    /// qualify the name.
    /// </summary>
    public enum Task
    {
        /// <summary>
        /// Formatting a Description with arguments fills its placeholders in order, so
        /// ReadingFileContents with "a.docx" gives "There was a problem in reading the contents of
        /// file a.docx." Messages without braces need no arguments.
        /// </summary>
        [Category("SharePoint Authentication")]
        [Description("There was a problem in extracting User's SharePoint Authentication from the request.")]
        UserClientContext,
        [Category("SharePoint Authentication")]
        [Description("There was a problem in extracting Elevated SharePoint Authentication from the request.")]
        AddinClientContext,
        [Category("SharePoint Site Name")]
        [Description("There was a problem in extracting the name of your SharePoint site.")]
        SiteTitle,
        [Category("Office E-mail Address")]
        [Description("There was a problem in getting your Office E-mail address.")]
        CurrentUserEmail,
        [Category("Quatefen Authentication")]
        [Description("There was a problem in getting Quatefen Authentication details of {0}.")]
        AuthenticationMode,
        [Category("File/Folder")]
        [Description("There was a problem in getting the file(s)/folder(s) you selected.")]
        ListItems,
        [Category("SharePoint Resources")]
        [Description("There was a problem in initialising the neccessary SharePoint Resources.")]
        InitialiseClientContext,
        [Category("Reading file")]
        [Description("There was a problem in reading the contents of file {0}.")]
        ReadingFileContents,
        [Category("Office Users")]
        [Description("There was a problem in getting the list of Office users who have access to the file {0} on SharePoint.")]
        ListOfSharepointUsers,
        [Category("Quatefen Users' details")]
        [Description("There was a problem in getting quatefen details of users who have access to the file {0}.")]
        ListOfQuatefenUsers,
        [Category("File Encrypted")]
        [Description("There was a problem in checking whether file {0} is already encrypted by Quatefen or not.")]
        DocumentEncrypted,
        [Category("File Checked out")]
        [Description("There was a problem in checking whether file {0} is checked out or not.")]
        DocumentCheckedOut,
        [Category("File Checked out")]
        [Description("There was a problem in checking whether file {0} is checked out by you({1}) or not.")]
        DocumentCheckedOutCurrentUser,
        [Category("Uploading contents")]
        [Description("There was a problem while uploading file contents of {0} after {1}.")]
        UploadingFileContents,
        /// <summary>
        /// The backslash escapes put literal double quote marks into the message, around Modified
        /// By and SharePoint App.
        /// </summary>
        [Category("Modified By")]
        [Description("There was a problem in changing the \"Modified By\" value of file {0} to {1}. You might see the file modified by \"SharePoint App\".")]
        ChangingModifiedBy,
        [Category("Quatefen Encryption")]
        [Description("There was a problem in encrypting the contents of file {0} for users {1}.")]
        GxkEncrytion,
        [Category("Adding Icon")]
        [Description("There was a problem in adding \"Quatefen secured\" icon to file {0} after {1}. The file contents may be encrypted but a \"Quatefen Secured\" icon will not be visible.")]
        SettingIconFile,
        [Category("Adding extension")]
        [Description("There was a problem in adding a \".gxk\" extension to file {0} after {1}. The file contents may be encyrpted but a \".gxk\" extension will not be visible.")]
        AddingGxkExtension,
        [Category("Adding Icon")]
        [Description("There was a problem in adding \"Quatefen secured\" icon to folder {0} after {1}. Files inside may be encrypted but a \"Quatefen Secured\" icon will not be visible for the folder.")]
        SettingIconFolder,
        [Category("Quatefen Decryption")]
        [Description("There was a problem in decrypting the contents of file {0} for user {1}.")]
        GxkDecryption,
        [Category("Removing Icon")]
        [Description("There was a problem in removing \"Quatefen secured\" icon from file {0} after {1}. The file contents may be decrypted but a \"Quatefen Secured\" icon will still be visible.")]
        RemovingIconFile,
        [Category("Removing Extension")]
        [Description("There was a problem in removing \".gxk\" extension from file {0} after {1}. The file contents may be decrypted but a \".gxk\" extension will still be visible.")]
        RemovingGxkExtension,
        [Category("Removing Icon")]
        [Description("There was a problem in removing \"Quatefen secured\" icon from folder {0} after {1}. Files inside may be decrypted but a \"Quatefen Secured\" icon will still be visible for the folder.")]
        RemovingIconFolder,
        [Category("Redirection")]
        [Description("There was a problem in redirecting to URL {0}.")]
        Redirection,
        [Category("Adding Column")]
        [Description("There was a problem in adding Custom Column named \"Quatefen Secured\". You can add it manually by following the steps at {1}.")]
        AddColumn,
        [Category("Reloading")]
        [Description("There was an error while reloading {0} after {1}.")]
        ReloadItem,
    }

    /// <summary>
    /// Each of the first three members carries a present form in Description, a past form in
    /// Category and a base verb in DefaultValue, so Encryption gives Encrypting, Encrypted and
    /// Encrypt.
    /// </summary>
    public enum Operation
    {

        [Description("Encrypting")]
        [Category("Encrypted")]
        [DefaultValue("Encrypt")]
        Encryption,

        [Description("Decrypting")]
        [Category("Decrypted")]
        [DefaultValue("Decrypt")]
        Decryption,

        [Description("Synchronising")]
        [Category("Synchronised")]
        [DefaultValue("Synchronise")]
        Synchronisation,

        /// <summary>
        /// Handshake has only a Description, so a lookup of Category or DefaultValue on it finds no
        /// attribute.
        /// </summary>
        [Description("After completing Handshake")]
        Handshake
    }


    /// <summary>
    /// Members carry no explicit values, so PrivateKey is 0 and PublicKey is 1, and the tag text
    /// lives only in each Category.
    /// </summary>
    public enum QuatefenIdentityLoad
    {
        [Category("PKLIST")]
        PrivateKey,

        [Category("EKLIST")]
        PublicKey
    }
    public enum RedirectionType
    {
        /// <summary>
        /// Starting at 1 makes Warning 2, Error 3 and Success 4, and leaves 0, the default of an
        /// unset field, matching no member.
        /// </summary>
        Information=1,
        Warning,
        Error,
        Success
    }
}
