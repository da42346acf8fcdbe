// Stand-in for the cloud endpoint that receives the plug-in's bills and prints them on Evotor cash registers.
// It prints each request's method, path, x-licence header and body, and answers 403 Forbidden to every one:
// it can't check a licence key, and the licence check stays in force, so it refuses every key.
using System;
using System.IO;
using System.Net;

namespace ReceiptsServer
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(args.Length > 0 ? args[0] : "http://localhost:8080/");
            listener.Start();
            Console.WriteLine("Listening on {0}", string.Join(" ", listener.Prefixes));

            while (true)
            {
                var context = listener.GetContext();
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    Console.WriteLine("{0} {1} x-licence: {2}{3}{4}", context.Request.HttpMethod, context.Request.Url.AbsolutePath,
                        context.Request.Headers["x-licence"], Environment.NewLine, reader.ReadToEnd());
                }

                context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
                context.Response.Close();
            }
        }
    }
}
