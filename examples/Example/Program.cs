// Checks the key as a calling program does: Example SWNAME KEYPATH [SERIALNUMBER]
using System;
using System.Net;
using LorviVel;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // args[0] is the software name, args[1] the key path and an optional args[2] the
            // serial number; with fewer than two arguments indexing throws before anything runs.
            SoftwareActivate activate = args.Length > 2 ? new SoftwareActivate(args[0], args[1], args[2]) : new SoftwareActivate(args[0], args[1]);
            int iKey = activate.QueryGKeyInfo();
            Console.WriteLine("QueryGKeyInfo: " + iKey + " " + activate.PrivobexActivateDesc);
            // Any nonzero code (missing, malformed, foreign or expired key) leads to an activation
            // attempt; zero skips it.
            if (iKey != 0)
            {
                Console.WriteLine("ActivatePrivobexSoftware: " + activate.ActivatePrivobexSoftware() + " " + activate.PrivobexServerDesc);
            }
            try
            {
                // A WebException from the update check is caught so the program prints it and ends
                // normally.
                activate.CheckNewPrivobexSoftware();
                Console.WriteLine("Server version: " + activate.PrivobexServerSWVer);
            }
            catch (WebException ex)
            {
                Console.WriteLine("Update check failed: " + ex.Message);
            }
        }
    }
}
