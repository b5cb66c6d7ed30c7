namespace TimeStampServer
{
    class Program
    {
        static void Main(string[] args)
        {

            Server server = new Server();

        }
    }
}
