using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using System;

namespace Platform.AspNetCore.Authentication.Basic
{
    /// <summary>
    /// Context for a failed basic authentication, carrying the exception that occurred.
    /// </summary>
    public class BasicAuthenticationFailedContext : ResultContext<BasicAuthenticationOptions>
    {
        public BasicAuthenticationFailedContext(
            HttpContext context,
            AuthenticationScheme scheme,
            BasicAuthenticationOptions options)
            : base(context, scheme, options)
        { }

        /// <summary>
        /// The failure that caused this event. It stays null unless the code raising the event
        /// assigns it.
        /// </summary>
        public Exception Exception { get; set; }
    }
}
