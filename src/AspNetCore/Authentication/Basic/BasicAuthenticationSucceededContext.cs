/*
 * Carries the id of a user who passed basic authentication, along with the HTTP context, scheme
 * and options that go to the ResultContext base.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using System;

namespace Platform.AspNetCore.Authentication.Basic
{
    /// <summary>
    /// Context for a successful basic authentication of a user.
    /// </summary>
    public class BasicAuthenticationSucceededContext : ResultContext<BasicAuthenticationOptions>
    {
        public BasicAuthenticationSucceededContext(
            string userId,
            HttpContext context,
            AuthenticationScheme scheme,
            BasicAuthenticationOptions options)
            : base(context, scheme, options)
        {
            // A null user id throws here, so UserId is never null on a constructed instance.
            UserId = userId ?? throw new ArgumentNullException(nameof(userId));
        }

        public string UserId { get; }
    }
}
