// Stand-in for the people-counting network camera: it serves the in/out totals that the program
// reads, counted from the lines "in" and "out" typed on its standard input.
namespace Camera
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Text;
    using System.Threading;

    public class Program
    {
        public static int InCount = 0;
        public static int OutCount = 0;
        public static List<HttpListenerResponse> Streams = new List<HttpListenerResponse>();

        /// <summary>
        /// Arguments: address (default 127.0.0.1:8080), user and password (default admin, admin).
        /// </summary>
        public static void Main(string[] args)
        {
            string address = args.Length > 0 ? args[0] : "127.0.0.1:8080";
            string user = args.Length > 1 ? args[1] : "admin";
            string password = args.Length > 2 ? args[2] : "admin";

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://" + address + "/");
            listener.AuthenticationSchemes = AuthenticationSchemes.Basic;
            listener.Start();
            Console.WriteLine("Camera stand-in on http://" + address + "/");
            // A foreground thread, so the stand-in keeps serving when its input ends.
            new Thread(() => Serve(listener, user, password)).Start();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                lock (Streams)
                {
                    if (line.Trim() == "in")
                    {
                        InCount++;
                    }
                    else if (line.Trim() == "out")
                    {
                        OutCount++;
                    }
                    else
                    {
                        continue;
                    }
                    Streams.RemoveAll(response => !WriteTotals(response));
                }
            }
        }
        public static void Serve(HttpListener listener, string user, string password)
        {
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerResponse response = context.Response;
                HttpListenerBasicIdentity identity = context.User == null ? null : context.User.Identity as HttpListenerBasicIdentity;
                if (identity == null || identity.Name != user || identity.Password != password)
                {
                    response.StatusCode = 401;
                    response.AddHeader("WWW-Authenticate", "Basic realm=\"camera\"");
                    response.Close();
                }
                else if (context.Request.Url.AbsolutePath == "/cgi-bin/cmd/encoder" && context.Request.QueryString["GET_IVS_MSG"] == "OC,3")
                {
                    response.SendChunked = true;
                    response.ContentType = "text/plain";
                    lock (Streams)
                    {
                        if (WriteTotals(response))
                        {
                            Streams.Add(response);
                        }
                    }
                }
                else
                {
                    response.StatusCode = 404;
                    response.Close();
                }
            }
        }
        /// <summary>
        /// Sends the line "in=I;out=O"; returns false when the client has gone.
        /// </summary>
        public static bool WriteTotals(HttpListenerResponse response)
        {
            try
            {
                byte[] data = Encoding.ASCII.GetBytes("in=" + InCount + ";out=" + OutCount + "\r\n");
                response.OutputStream.Write(data, 0, data.Length);
                response.OutputStream.Flush();
                return true;
            }
            catch (Exception)
            {
                response.Abort();
                return false;
            }
        }
    }
}
