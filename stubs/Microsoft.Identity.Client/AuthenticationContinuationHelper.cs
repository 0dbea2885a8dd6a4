// Stands in for MSAL's Android AuthenticationContinuationHelper: the stand-in's interactive sign-in finishes at once, so no activity result is awaited.
namespace Microsoft.Identity.Client
{
    public static class AuthenticationContinuationHelper
    {
        /// <param name="resultCode">Android's activity Result.</param>
        /// <param name="data">Android's result Intent.</param>
        public static void SetAuthenticationContinuationEventArgs(int requestCode, object resultCode, object data)
        {
        }
    }
}
