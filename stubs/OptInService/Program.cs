// Stand-in for the opt-in web service that 001's SalesForceService posts submissions to. It listens on this
// machine, refuses a request without the expected SecurityToken header (401) and appends the body of every
// accepted POST as one line to a file, answering 200.
//   OptInService.exe [prefix [token [file]]]
//   defaults: http://127.0.0.1:18080/optin/  local-optin-token  optin-submissions.txt
using System;
using System.IO;
using System.Net;

namespace OptInService
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:18080/optin/";
            var token = args.Length > 1 ? args[1] : "local-optin-token";
            var file = Path.GetFullPath(args.Length > 2 ? args[2] : "optin-submissions.txt");

            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine($"Listening on {prefix}, keeping submissions in {file}");

            while (true)
            {
                var context = listener.GetContext();
                var request = context.Request;
                if (request.HttpMethod != "POST")
                {
                    context.Response.StatusCode = (int)HttpStatusCode.MethodNotAllowed;
                }
                else if (request.Headers["SecurityToken"] != token)
                {
                    context.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                }
                else
                {
                    using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
                    {
                        File.AppendAllText(file, reader.ReadToEnd().Replace(Environment.NewLine, " ") + Environment.NewLine);
                    }

                    context.Response.StatusCode = (int)HttpStatusCode.OK;
                }

                Console.WriteLine($"{DateTime.Now:s} {request.HttpMethod} {request.Url.AbsolutePath}: {context.Response.StatusCode}");
                context.Response.Close();
            }
        }
    }
}
