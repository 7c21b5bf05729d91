/*
 * Holds a broadcast flag and a name; new instances start with the flag on.
 */
namespace NORRANEX
{
    public class BroadcastSettings
    {
        public BroadcastSettings()
        {
            // Defaults to the local machine's host name, read when the object is constructed.
            name = System.Net.Dns.GetHostName();
            broadcast = true;
        }
        public bool broadcast
        {
            get;
            set;
        }
        public string name
        {
            get;
            set;
        }
    }
}
