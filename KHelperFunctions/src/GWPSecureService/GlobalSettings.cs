namespace GWPSecureService
{
    /// <summary>
    /// Connection strings of the GWP secure service, read from the config file.
    /// </summary>
    public class GlobalSettings
    {
        public static string MasterConnectionStringForSecureCollaborationTransactions
        {
            get { return ConfigReader.ConfigReader.fnReadConnectionString("quatefensecurecollabtxn"); }
        }

        public static string MasterConnectionStringForSharedRepository
        {
            get { return ConfigReader.ConfigReader.fnReadConnectionString("quatefendb"); }
        }
    }

    /// <summary>
    /// How a free user was invited (user_master.invited_mode).
    /// </summary>
    public enum E_INVITED_MODE
    {
        EMAIL = 0,
        WORKSPACE = 1,
        WORKSPACE_AND_EMAIL = 2
    }
}
