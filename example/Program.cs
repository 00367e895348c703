// Plays a game script's part: asks ILS where this machine is and prints every field it found.
using System;
using System.Collections.Generic;
using IpLocationSystem;

namespace Example
{
    public static class Program
    {
        /// <summary>The one argument, if any, is the base address of the stand-in services.</summary>
        public static void Main(string[] args)
        {
            if (args.Length > 0)
                PointAt(args[0]);
            foreach (KeyValuePair<string, ILSResult> result in ILS.Localize)
                foreach (KeyValuePair<string, string> field in result.Value.Table)
                    Console.WriteLine(result.Key + "\t" + field.Key + "\t" + field.Value);
        }

        /// <summary>Points the four services of ILS at the stand-in's paths under address.</summary>
        public static void PointAt(string address)
        {
            ILS.IP_API_URL = address + "ip-api/xml";
            ILS.FREE_GEO_API_URL = address + "freegeoip/xml/";
            ILS.TELIZE_URL = address + "telize/geoip";
            ILS.GEO_BYTES_URL = address + "geobytes/gd";
        }
    }
}
