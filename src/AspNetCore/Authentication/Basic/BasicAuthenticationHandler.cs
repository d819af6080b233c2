/*
 * Authentication handler for the Basic scheme. HandleAuthenticateAsync decodes the header into a
 * user and password, asks a verifier, and builds a principal carrying name and name-identifier
 * claims. Any exception inside, whether from bad base64, a missing colon or rejected credentials,
 * becomes a failure routed through the events object. HandleChallengeAsync reuses the
 * authentication outcome and lets the Challenge event take over the response; otherwise it writes
 * 401 with the configured WWW-Authenticate value.
 */
using System;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;

namespace Platform.AspNetCore.Authentication.Basic
{
    /// <summary>
    /// Reads "Authorization: Basic base64(user:password)" and checks it with the scheme's own
    /// verifier, or else the registered IBasicCredentialVerifier.
    /// </summary>
    public class BasicAuthenticationHandler : AuthenticationHandler<BasicAuthenticationOptions>
    {
        /// <summary>
        /// Fallback verifier from dependency injection, used when Options.Verifier is null or its
        /// factory returns null.
        /// </summary>
        private readonly IBasicCredentialVerifier _verifier;

        public BasicAuthenticationHandler(IOptionsMonitor<BasicAuthenticationOptions> options, ILoggerFactory logger, UrlEncoder encoder, IBasicCredentialVerifier verifier)
            : base(options, logger, encoder)
        {
            _verifier = verifier;
        }

        /// <summary>
        /// The getter casts whatever was assigned to base.Events, so the events object must be a
        /// BasicAuthenticationEvents or a subclass of it.
        /// </summary>
        protected new BasicAuthenticationEvents Events
        {
            get { return (BasicAuthenticationEvents)base.Events; }
            set { base.Events = value; }
        }

        protected override Task<object> CreateEventsAsync() => Task.FromResult<object>(new BasicAuthenticationEvents());

        protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            string authorization = Request.Headers[HeaderNames.Authorization];
            // No Basic credentials: this handler has nothing to say.
            if (string.IsNullOrEmpty(authorization) || !authorization.StartsWith(BasicAuthenticationDefaults.AuthenticationScheme + " ", StringComparison.OrdinalIgnoreCase))
            {
                // NoResult leaves the request unauthenticated without recording a failure, and no
                // event is raised.
                return AuthenticateResult.NoResult();
            }

            // Every failure, a bad header or wrong credentials, goes through the catch below and so
            // raises the AuthenticationFailed event.
            try
            {
                // The scheme name is cut off and Trim drops the space, leaving only the base64
                // text, for example dXNlcjpwYXNz, which decodes to user:pass; invalid base64
                // throws FormatException into the catch.
                var encoded = authorization.Substring(BasicAuthenticationDefaults.AuthenticationScheme.Length).Trim();
                var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
                // The split is at the first colon, so "a:b:c" gives user "a" and password "b:c";
                // an empty user or password is passed on as is.
                var separator = credentials.IndexOf(':');
                if (separator < 0)
                {
                    throw new FormatException("Invalid basic authentication header");
                }

                var username = credentials.Substring(0, separator);
                var password = credentials.Substring(separator + 1);
                // Options.Verifier is a factory over the request's services, evaluated on every
                // authentication.
                if (!await (Options.Verifier?.Invoke(Context.RequestServices) ?? _verifier).Authenticate(username, password))
                {
                    throw new UnauthorizedAccessException("Invalid username or password");
                }

                var claims = new[]
                {
                    new Claim(ClaimTypes.NameIdentifier, username, ClaimValueTypes.String, ClaimsIssuer),
                    new Claim(ClaimTypes.Name, username, ClaimValueTypes.String, ClaimsIssuer)
                };
                var succeeded = new BasicAuthenticationSucceededContext(username, Context, Scheme, Options)
                {
                    Principal = new ClaimsPrincipal(new ClaimsIdentity(claims, Scheme.Name))
                };

                // A success handler may set Result itself, for example to fail or replace the
                // ticket, and that result is returned unchanged; otherwise Success builds the
                // ticket from Principal.
                await Events.AuthenticationSucceeded(succeeded);
                if (succeeded.Result != null)
                {
                    return succeeded.Result;
                }

                succeeded.Success();
                return succeeded.Result;
            }
            catch (Exception ex)
            {
                var failed = new BasicAuthenticationFailedContext(Context, Scheme, Options)
                {
                    Exception = ex
                };

                await Events.AuthenticationFailed(failed);
                // A failure handler's Result takes precedence; without one the caught exception is
                // wrapped in Fail.
                return failed.Result ?? AuthenticateResult.Fail(ex);
            }
        }

        protected override async Task HandleChallengeAsync(AuthenticationProperties properties)
        {
            // The once-safe call returns the outcome already computed for this request, so the
            // header is not parsed a second time.
            var authResult = await HandleAuthenticateOnceSafeAsync();
            var challenge = new BasicAuthenticationChallengeContext(Context, Scheme, Options, properties)
            {
                AuthenticateFailure = authResult?.Failure
            };

            await Events.Challenge(challenge);
            // When the Challenge event marks itself handled, the default 401 and header below are
            // skipped entirely.
            if (challenge.Handled)
            {
                return;
            }

            Response.StatusCode = StatusCodes.Status401Unauthorized;
            Response.Headers[HeaderNames.WWWAuthenticate] = Options.Challenge;
        }
    }
}
