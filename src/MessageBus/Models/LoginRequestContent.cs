/*
 * Body of the Connection/Login request a client sends on connecting: its identity, credentials and
 * local topics.
 */
using System.Collections.Generic;


namespace Platform.MessageBus.Models
{
    public class LoginRequestContent
    {
        public string HostName { get; set; }

        public string Instance { get; set; }

        public string Version { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public IReadOnlyDictionary<string,string> Topics { get; set; }
    }
}
