/*
 * Holds an OAuth token type and access-token string, without validation.
 */
namespace loadpad.googleAuth
{
    public class GoogleOAuthToken
    {

        public string TokenType { get; set; }

        public string AccessToken { get; set; }
    }
}
