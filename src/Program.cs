using System;
using System.Threading;
using Nancy.Hosting.Self;

namespace SpermAnalyzerApp
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var uri = new Uri(args.Length > 0 ? args[0] : "http://localhost:8888");
            using (var host = new NancyHost(new Bootstrapper(), uri))
            {
                host.Start();
                Console.WriteLine("Running on " + uri);
                // Serves until the process is stopped, also when stdin is closed.
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
