/*
 * Body of the Connection/Login reply: whether login succeeded, plus the server's host name,
 * instance and local topics.
 */
using System.Collections.Generic;


namespace Platform.MessageBus.Models
{
    public class LoginResponseContent
    {
        public bool IsSuccess { get; set; }

        public string HostName { get; set; }

        public string Instance { get; set; }

        public string Version { get; set; }

        public IReadOnlyDictionary<string, string> Topics { get; set; }
    }
}
