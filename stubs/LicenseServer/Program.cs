// Stand-in for the license server that LicenseLookup talks to, which can't be had here. It listens
// on http://localhost:5080/ (a port argument overrides it) and answers as that server would, always
// refusing: it never answers Licensed and never hands out a speech key.
using System;
using System.Net;
using System.Text;

namespace LicenseServer
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            int requestId = 0;

            var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            Console.WriteLine("License server stand-in on http://localhost:" + port + "/ (refuses every workstation)");

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string route = context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath;
                string json = null;
                if (route == "POST /license/lookup")
                {
                    json = "{\"isLicensed\":false,\"status\":\"NotLicensed\",\"message\":\"This workstation is not licensed.\"}";
                }
                else if (route == "POST /license/request")
                {
                    requestId++;
                    json = "{\"isLicensed\":false,\"status\":\"Rejected\",\"requestId\":" + requestId +
                           ",\"message\":\"License request " + requestId + " was rejected.\"}";
                }

                context.Response.StatusCode = json == null ? 404 : 200;
                if (json != null)
                {
                    byte[] body = Encoding.UTF8.GetBytes(json);
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }

                context.Response.Close();
                Console.WriteLine(route + " -> " + context.Response.StatusCode);
            }
        }
    }
}
