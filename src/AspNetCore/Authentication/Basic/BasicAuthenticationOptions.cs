using System;
using Microsoft.AspNetCore.Authentication;

namespace Platform.AspNetCore.Authentication.Basic
{
    public class BasicAuthenticationOptions : AuthenticationSchemeOptions
    {
        public string Realm { get; set; }

        /// <summary>
        /// This scheme's own verifier, set by AddBasicAuthentication; null uses the
        /// IBasicCredentialVerifier from the container.
        /// </summary>
        internal Func<IServiceProvider, IBasicCredentialVerifier> Verifier { get; set; }

        public string Challenge
        {
            // Realm "api" gives: Basic realm="api". A null Realm gives realm="".
            get { return string.Format("{0} realm=\"{1}\"", BasicAuthenticationDefaults.AuthenticationScheme, Realm); }
        }

        public new BasicAuthenticationEvents Events
        {
            // Throws InvalidCastException if base Events holds another type.
            get { return (BasicAuthenticationEvents)base.Events; }
            set { base.Events = value; }
        }
    }
}
