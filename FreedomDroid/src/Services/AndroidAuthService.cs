/*
 * Gives the base authentication service an Android parent object by returning the static
 * MainActivity, which stays null until something assigns it.
 */
using CyvoTro.Freedom.Services;
using Cyvotro.Common.Services;

namespace Freedom.Droid.Services
{
    public class AndroidAuthService : AuthService
    {
        public override object GetParent()
        {
            return MainActivity;
        }
        public static MainActivity MainActivity { get; set; }

        public AndroidAuthService(ILoggingService loggingService) : base(loggingService)
        {
        }
    }
}
