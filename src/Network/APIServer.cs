namespace Server.Network
{
    public class APIServer
    {
        public APIServer()
        {
        }
    }
}
