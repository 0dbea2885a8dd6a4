namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// The expired access token with its refresh token.
    /// </summary>
    public class RefreshRequest
    {
        public string Token { get; set; }
        public string RefreshToken { get; set; }
    }
}
