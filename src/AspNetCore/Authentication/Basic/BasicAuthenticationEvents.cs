/*
 * Hooks the handler awaits at three points: failure, success and challenge. Each virtual method
 * forwards to its delegate property, so behaviour can be changed either by assigning a delegate or
 * by subclassing and overriding the method.
 */
using System;
using System.Threading.Tasks;

namespace Platform.AspNetCore.Authentication.Basic
{
    /// <summary>
    /// Callbacks raised by BasicAuthenticationHandler. Each one defaults to doing nothing.
    /// </summary>
    public class BasicAuthenticationEvents
    {
        public Func<BasicAuthenticationFailedContext, Task> OnAuthenticationFailed { get; set; } = context => Task.CompletedTask;

        public Func<BasicAuthenticationSucceededContext, Task> OnAuthenticationSucceeded { get; set; } = context => Task.CompletedTask;

        public Func<BasicAuthenticationChallengeContext, Task> OnChallenge { get; set; } = context => Task.CompletedTask;

        /// <summary>
        /// An override replaces the delegate call unless it calls the base method.
        /// </summary>
        public virtual Task AuthenticationFailed(BasicAuthenticationFailedContext context) => OnAuthenticationFailed(context);

        public virtual Task AuthenticationSucceeded(BasicAuthenticationSucceededContext context) => OnAuthenticationSucceeded(context);

        public virtual Task Challenge(BasicAuthenticationChallengeContext context) => OnChallenge(context);
    }
}
