/*
 * Receives how Google authentication ends: with a GoogleOAuthToken, a failure message and
 * exception, or cancellation.
 */
using System;

namespace loadpad.googleAuth
{
    public interface IGoogleAuthenticationDelegate
    {
        void OnAuthenticationCompleted(GoogleOAuthToken token);

        void OnAuthenticationFailed(string message, Exception exception);

        void OnAuthenticationCanceled();
    }
}
