// Stand-in for the licence server: listens on 127.0.0.1 at the port given as its argument and
// answers every request, whatever its action, key or hwid, with HTTP 200 and a refusal that does
// not contain "success". It never activates or deactivates anything.
using System;
using System.Net;
using System.Text;
using System.Threading;

namespace LicenseServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]));
            Console.WriteLine($"Licence server stand-in on http://127.0.0.1:{args[0]}/ refusing every key.");
            Thread.Sleep(Timeout.Infinite);
        }

        public static void Start(int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            new Thread(() =>
            {
                byte[] refusal = Encoding.UTF8.GetBytes("{\"status\":\"invalid\"}");
                while (true)
                {
                    var response = listener.GetContext().Response;
                    response.ContentType = "application/json";
                    response.ContentLength64 = refusal.Length;
                    response.OutputStream.Write(refusal, 0, refusal.Length);
                    response.Close();
                }
            }) { IsBackground = true }.Start();
        }
    }
}
