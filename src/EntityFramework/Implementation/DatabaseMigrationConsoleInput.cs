/*
 * Implements the migration prompts on the standard console, writing each request between blank
 * lines and reading one line back.
 */
using System;
using Platform.EntityFramework.Abstract;
namespace Platform.EntityFramework.Implementation
{
    public class DatabaseMigrationConsoleInput : IDatabaseMigrationInput
    {
        public string RequestInput(string request)
        {
            Console.WriteLine();
            Console.WriteLine();
            Console.Write(request);
            var response = Console.ReadLine();
            Console.WriteLine();
            Console.WriteLine();
            return response;
        }

        public bool RequestConsent(string request)
        {
            Console.WriteLine();
            Console.WriteLine();
            Console.Write(request);
            var response = Console.ReadLine();
            Console.WriteLine();
            Console.WriteLine();
            // True only for answers starting with y or Y; null at end of input gives false.
            return response?.ToLower()?.StartsWith("y") == true;
        }
    }
}
