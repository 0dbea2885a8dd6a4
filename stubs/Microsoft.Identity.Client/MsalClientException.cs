// Stands in for MSAL's MsalClientException: a sign-in failure on the device, e.g. the user cancelled.
namespace Microsoft.Identity.Client
{
    public class MsalClientException : MsalException
    {
        public MsalClientException(string errorCode, string errorMessage)
            : base(errorCode, errorMessage)
        {
        }
    }
}
