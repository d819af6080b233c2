using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using System;

namespace Platform.AspNetCore.Authentication.Basic
{
    /// <summary>
    /// Invoked before a challenge is sent back to the caller.
    /// </summary>
    public class BasicAuthenticationChallengeContext : PropertiesContext<BasicAuthenticationOptions>
    {
        /// <summary>
        /// Handled starts false. An OnChallenge handler calls HandleResponse to set it and skip the
        /// default challenge. AuthenticateFailure stays null when the challenge is for an
        /// unauthenticated user rather than an error.
        /// </summary>
        public BasicAuthenticationChallengeContext(
            HttpContext context,
            AuthenticationScheme scheme,
            BasicAuthenticationOptions options,
            AuthenticationProperties properties)
            : base(context, scheme, options, properties)
        { }

        /// <summary>
        /// Whether the context was handled by a previous <see cref="BasicAuthenticationEvents.OnChallenge"/> event.
        /// </summary>
        public bool Handled { get; private set; }

        /// <summary>
        /// An optional <see cref="Exception"/> that occurred during the authentication process.
        /// </summary>
        /// <remarks>
        /// If <see cref="AuthenticateFailure"/> is <see langword="null" />, it means that Challenge was called with unauthenticated user.
        /// </remarks>
        public Exception AuthenticateFailure { get; set; }

        /// <summary>
        /// Skips any default logic for this challenge.
        /// </summary>
        public void HandleResponse() => Handled = true;
    }
}
