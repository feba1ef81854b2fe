/*
 * Holds the fields of a listed server; Address joins Ip and Port as ip:port, while Ping and
 * Difficulty start at -1 and Map empty.
 */
namespace TMVFANMP
{
    // one entry of the server browser
    public class ServerInfo
    {
        public string Name;
        public string Ip;
        public int Port;
        public int Players;
        public int Max;
        public int Mode;
        public bool Password;
        public string Map = "";
        public int Ping = -1;
        public int Difficulty = -1;

        public string Address
        {
            get
            {
                return Ip + ":" + Port;
            }
        }
    }
}
