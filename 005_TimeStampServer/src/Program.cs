/*
 * Starts the timestamp server, whose listener thread keeps the process running.
 */
namespace TimeStampServer
{
    class Program
    {
        static void Main(string[] args)
        {

            new Server();

        }
    }
}
