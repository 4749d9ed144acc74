// Starts the stand-in for the Solnolin site (see Site.cs): SolnolinSite.exe [PORT], 8080 by default.
using System;
using System.Threading;

namespace SolnolinSite
{
    static class Program
    {
        static void Main(string[] args)
        {
            Site site = new Site(args.Length > 0 ? int.Parse(args[0]) : 8080);
            Console.WriteLine("The Solnolin stand-in is listening; set http_proxy={0}", site.ProxyAddress);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
