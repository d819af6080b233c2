/*
 * Event data naming a component, its version and whether it is connected; ToString renders it as
 * [Name vVersion].
 */
using System;


namespace Platform.MessageBus.Models
{
    public class VersionEventArgs : EventArgs
    {
        public bool IsConnected { get; set; }

        public string Name { get; set; }

        public string Version { get; set; }


        public override string ToString()
        {
            return $"[{Name} v{Version}]";
        }
    }
}
