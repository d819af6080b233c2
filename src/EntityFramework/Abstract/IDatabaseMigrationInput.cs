/*
 * Contract for asking for free-text input, or for a yes/no consent, in answer to a request string.
 */
namespace Platform.EntityFramework.Abstract
{
    public interface IDatabaseMigrationInput
    {
        string RequestInput(string request);
        bool RequestConsent(string request);
    }
}
