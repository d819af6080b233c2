namespace Platform.AspNetCore.Authentication.Basic
{
    public class BasicAuthenticationDefaults
    {
        /// <summary>
        /// The default value used for BasicAuthenticationOptions.AuthenticationScheme
        /// </summary>
        public const string AuthenticationScheme = "Basic";
        /// <summary>
        /// Name shown for the scheme, kept equal to AuthenticationScheme.
        /// </summary>
        public static readonly string DisplayName = "Basic";
    }
}
