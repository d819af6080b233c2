/*
 * Extension methods that add HTTP Basic authentication schemes to an AuthenticationBuilder. The
 * shorter overloads fill in the scheme name Basic, the default display name, an empty options
 * action or a Transient lifetime, then pass on to one of two full forms. One form wraps a
 * credential delegate in a FuncBasicCredentialVerifier instance; the other registers a verifier
 * type in the container. Both register IBasicCredentialVerifier, set the options' Verifier factory
 * after the caller's options action, and end in a private method that adds the scheme with
 * BasicAuthenticationHandler.
 */
using System;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Platform.AspNetCore.Authentication.Basic;


namespace Microsoft.Extensions.DependencyInjection
{
    public static class BasicAuthenticationExtensions
    {
        /// <summary>
        /// Uses scheme name Basic and an options action that changes nothing.
        /// </summary>
        public static AuthenticationBuilder AddBasicAuthentication(this AuthenticationBuilder builder, Func<(string username,string password),Task<bool>> verify) => builder.AddBasicAuthentication("Basic", _ => { }, verify);

        public static AuthenticationBuilder AddBasicAuthentication(this AuthenticationBuilder builder, Action<BasicAuthenticationOptions> configureOptions, Func<(string username, string password), Task<bool>> verify) => builder.AddBasicAuthentication("Basic", configureOptions, verify);

        public static AuthenticationBuilder AddBasicAuthentication(this AuthenticationBuilder builder, string authenticationScheme,Action<BasicAuthenticationOptions> configureOptions, Func<(string username, string password), Task<bool>> verify) => builder.AddBasicAuthentication(authenticationScheme, BasicAuthenticationDefaults.DisplayName, configureOptions, verify);

        public static AuthenticationBuilder AddBasicAuthentication(this AuthenticationBuilder builder, string authenticationScheme, string displayName, Action<BasicAuthenticationOptions> configureOptions, Func<(string username, string password), Task<bool>> verify)
        {
            // Adds the verifier with AddSingleton rather than TryAdd, so each call appends another
            // registration. A single resolve of IBasicCredentialVerifier then returns the last one
            // added, so the scheme's options carry its own delegate.
            var verifier = new FuncBasicCredentialVerifier(verify);
            builder.Services.AddSingleton<IBasicCredentialVerifier>(verifier);
            // The caller's options action runs first and Verifier is set after it, so a Verifier
            // assigned there is replaced by this wrapper.
            return builder.AddBasicAuthentication(authenticationScheme, displayName, o => { configureOptions?.Invoke(o); o.Verifier = p => verifier; });
        }

        public static AuthenticationBuilder AddBasicAuthentication<TVerifier>(this AuthenticationBuilder builder) where TVerifier:IBasicCredentialVerifier => builder.AddBasicAuthentication<TVerifier>("Basic",_ => { });

        public static AuthenticationBuilder AddBasicAuthentication<TVerifier>(this AuthenticationBuilder builder, Action<BasicAuthenticationOptions> configureOptions) where TVerifier : IBasicCredentialVerifier => builder.AddBasicAuthentication<TVerifier>("Basic", configureOptions);

        public static AuthenticationBuilder AddBasicAuthentication<TVerifier>(this AuthenticationBuilder builder, string authenticationScheme, Action<BasicAuthenticationOptions> configureOptions) where TVerifier : IBasicCredentialVerifier => builder.AddBasicAuthentication<TVerifier>(authenticationScheme, BasicAuthenticationDefaults.DisplayName, configureOptions);

        /// <summary>
        /// Without a lifetime argument, both registrations below are Transient.
        /// </summary>
        public static AuthenticationBuilder AddBasicAuthentication<TVerifier>(this AuthenticationBuilder builder, string authenticationScheme, string displayName, Action<BasicAuthenticationOptions> configureOptions) where TVerifier : IBasicCredentialVerifier => builder.AddBasicAuthentication<TVerifier>(authenticationScheme, displayName, configureOptions, ServiceLifetime.Transient);

        public static AuthenticationBuilder AddBasicAuthentication<TVerifier>(this AuthenticationBuilder builder, string authenticationScheme, string displayName, Action<BasicAuthenticationOptions> configureOptions, ServiceLifetime verifierLifetime) where TVerifier : IBasicCredentialVerifier
        {
            // TryAdd keeps any verifier already registered, so the first registration wins; the
            // scheme's options resolve TVerifier itself, so each scheme uses its own.
            builder.Services.TryAdd(new ServiceDescriptor(typeof(IBasicCredentialVerifier), typeof(TVerifier), verifierLifetime));
            // Registering TVerifier as itself lets GetRequiredService<TVerifier> below resolve it;
            // if TVerifier was already registered, the existing lifetime is kept.
            builder.Services.TryAdd(new ServiceDescriptor(typeof(TVerifier), typeof(TVerifier), verifierLifetime));
            // The verifier is resolved from the provider passed to the factory on each call, so
            // its registered lifetime decides whether instances are shared.
            return builder.AddBasicAuthentication(authenticationScheme, displayName, o => { configureOptions?.Invoke(o); o.Verifier = p => p.GetRequiredService<TVerifier>(); });
        }

        /// <summary>
        /// All public overloads end here. The handler uses the verifier set in the scheme's options,
        /// and needs an IBasicCredentialVerifier in the container to be built.
        /// </summary>
        private static AuthenticationBuilder AddBasicAuthentication(this AuthenticationBuilder builder, string authenticationScheme, string displayName, Action<BasicAuthenticationOptions> configureOptions)
        {
            return builder.AddScheme<BasicAuthenticationOptions, BasicAuthenticationHandler>(authenticationScheme, displayName, configureOptions);
        }
    }
}
