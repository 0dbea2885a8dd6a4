// Stands in for MSAL's MsalException: a sign-in failure with an error code.
using System;

namespace Microsoft.Identity.Client
{
    public class MsalException : Exception
    {
        public MsalException(string errorCode, string errorMessage)
            : base(errorMessage)
        {
            ErrorCode = errorCode;
        }

        public string ErrorCode { get; }
    }
}
