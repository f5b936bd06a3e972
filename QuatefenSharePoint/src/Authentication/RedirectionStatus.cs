/*
 * Names three redirection outcomes: Ok, ShouldRedirect and CanNotRedirect.
 */
namespace Quatefen.SharePoint.Authentication
{
    public enum RedirectionStatus
    {
        Ok,
        ShouldRedirect,
        CanNotRedirect
    }
}
