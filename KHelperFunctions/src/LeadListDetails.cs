/*
 * Holds an id and an alias, which default to -1 and an empty string until assigned.
 */
namespace KHelperFunctions
{
    public class LeadListDetails
    {
        public int id
        {
            get;
            set;
        }

        public string alias
        {
            get;
            set;
        }

        public LeadListDetails()
        {
            id = -1;
            alias = "";
        }
    }
}
