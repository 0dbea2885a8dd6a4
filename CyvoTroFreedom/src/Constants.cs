/*
 * Holds the fixed service address, connection name and sign-in client settings that the rest of
 * the app reads from one place.
 */
namespace CyvoTro.Freedom
{
    public static class Constants
    {
        public const string ChateauCloudFreedomServiceUrl = "https://freedom-service.example/";
        public const string ChateauCloudConnectionName = "ChateauCloud";

        public const string MsalClientId = "00000000-0000-0000-0000-000000000000";
        public const string MsalAppId = "com.example.freedom";
        public const string MsalAndroidRedirectUrl = "msauth://com.example.freedom/YOUR_SIGNATURE_HASH";
        /// <summary>
        /// This is static readonly rather than const because C# cannot declare an array as const,
        /// so the array's elements can still be changed at run time.
        /// </summary>
        public static readonly string[] MsalScopes = new string[]
        {
            "openid",
            "profile",
            "api://chateau/SignIn"
        };
    }
}
