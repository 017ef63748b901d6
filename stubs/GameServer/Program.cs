// Stand-in for the game's online server: the console program that starts it (GameServer.cs) on 127.0.0.1 at the given port.
using System;
using System.Linq;
using System.Threading;

namespace GameServerStandIn
{
    /// <summary>
    /// GameServer PORT GAME...  where GAME is "id:Mode:login=Colour,login=Colour,...".
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: GameServer PORT id:Mode:login=Colour,login=Colour,... [more games]");
                return 2;
            }
            var server = new GameServer(int.Parse(args[0]), args.Skip(1));
            server.Start();
            Console.WriteLine("Game server stand-in on http://127.0.0.1:" + server.Port + "/");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
