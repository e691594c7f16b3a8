// Stand-in for the licence server, for tests and tries on this machine: it always refuses
// activation and enrolment ("Activate:26"), answers the update check from the name=version
// pairs on its command line and the date calibration from its own clock.
// Usage: mono LicenseServer.exe PORT [SWName=Version ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;

namespace LicenseServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Start(args);
            Thread.Sleep(Timeout.Infinite);
        }

        public static void Start(string[] args)
        {
            var versions = new Dictionary<string, string>();
            for (int i = 1; i < args.Length; i++)
            {
                string[] pair = args[i].Split(new[] { '=' }, 2);
                versions[pair[0]] = pair[1];
            }
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("Licence server stand-in listening on http://127.0.0.1:" + args[0] + "/");
            new Thread(() => { while (true) Answer(listener.GetContext(), versions); }) { IsBackground = true }.Start();
        }

        private static void Answer(HttpListenerContext context, Dictionary<string, string> versions)
        {
            string path = context.Request.Url.AbsolutePath.TrimStart('/');
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            var fields = HttpUtility.ParseQueryString(body);
            Console.WriteLine(context.Request.HttpMethod + " " + path);
            foreach (string name in fields.AllKeys)
            {
                Console.WriteLine("  " + name + " = " + Decode(fields[name]));
            }

            string answer = null;
            if (context.Request.HttpMethod == "GET")
            {
                answer = path == "EchoV103" ? "" : null;
            }
            else if (path == "EchoV103" || path == "EchoS100" || path == "Echo_privobexKeywedgeconcurrent_S100")
            {
                answer = "Activate:26";
            }
            else if (path == "DateCalibration")
            {
                answer = DateTime.UtcNow.ToBinary().ToString();
            }
            else if (path == "Update")
            {
                string version;
                answer = versions.TryGetValue(Decode(fields["SWName"] ?? ""), out version) ? version : "";
            }

            context.Response.StatusCode = answer == null ? 404 : 200;
            byte[] data = Encoding.UTF8.GetBytes(answer ?? "");
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        }

        // The protocol's own DES encoding of the form fields, as the library writes them.
        private static string Decode(string value)
        {
            try
            {
                var des = new DESCryptoServiceProvider { Key = Encoding.ASCII.GetBytes("DESKEY00"), IV = Encoding.ASCII.GetBytes("DESIV000") };
                byte[] input = Convert.FromBase64String(value);
                return Encoding.UTF8.GetString(des.CreateDecryptor().TransformFinalBlock(input, 0, input.Length));
            }
            catch (FormatException)
            {
                return value;
            }
            catch (CryptographicException)
            {
                return value;
            }
        }
    }
}
