// Stands in for MSAL's MsalUiRequiredException: a token cannot be had without the user signing in.
namespace Microsoft.Identity.Client
{
    public class MsalUiRequiredException : MsalException
    {
        public MsalUiRequiredException(string errorCode, string errorMessage)
            : base(errorCode, errorMessage)
        {
        }
    }
}
