/*
 * Declares the username and password check that basic authentication relies on, with an internal
 * adapter that wraps a delegate taking a tuple.
 */
using System;
using System.Threading.Tasks;

namespace Platform.AspNetCore.Authentication.Basic
{
    public interface IBasicCredentialVerifier
    {
        Task<bool> Authenticate(string username, string password);
    }

    internal class FuncBasicCredentialVerifier : IBasicCredentialVerifier
    {
        private readonly Func<(string username, string password), Task<bool>> _func;
        public FuncBasicCredentialVerifier(Func<(string username, string password), Task<bool>> func)
        {
            _func = func ?? throw new ArgumentNullException(nameof(func));
        }

        public Task<bool> Authenticate(string username, string password)
        {
            // Packs both arguments into one tuple and returns the delegate's task unchanged.
            return _func((username, password));
        }
    }
}
