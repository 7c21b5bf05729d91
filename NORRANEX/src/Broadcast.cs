/*
 * Pairs a name with a port number; the constructor fills both, and either can be changed later.
 */
namespace NORRANEX
{
    public class Broadcast
    {
        public Broadcast(ushort port, string name)
        {
            this.port = port;
            this.name = name;
        }

        public string name
        {
            get;
            set;
        }
        public ushort port
        {
            get;
            set;
        }
    }
}
