// Stand-in for the four web location services that ILS asks (ip-api, freegeoip, telize and
// geobytes), which can't be reached here. It answers each request from the row of a CSV file that
// names the service and the caller's address, in the form that the service's caller in ILS reads.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace GeoServices
{
    public static class Program
    {
        // For each service, the names that its caller in ILS reads, each with the column that
        // fills it; telize's last three close the object, as every key it reads needs another after it.
        static readonly (string Name, string Column)[] IpApi =
        {
            ("country", "country"), ("countryCode", "country_code"), ("region", "region_code"), ("regionName", "region"),
            ("city", "city"), ("zip", "zip"), ("lat", "latitude"), ("lon", "longitude"), ("timezone", "timezone"), ("isp", "isp"), ("as", "asn"),
        };
        static readonly (string Name, string Column)[] FreeGeoIp =
        {
            ("CountryName", "country"), ("countryCode", "country_code"), ("RegionCode", "region_code"), ("regionName", "region"),
            ("City", "city"), ("ZipCode", "zip"), ("Latitude", "latitude"), ("Longitude", "longitude"), ("Ip", "ip"),
        };
        static readonly (string Name, string Column)[] Telize =
        {
            ("ip", "ip"), ("country", "country"), ("country_code", "country_code"), ("postal_code", "zip"), ("latitude", "latitude"),
            ("longitude", "longitude"), ("timezone", "timezone"), ("isp", "isp"), ("asn", "asn"), ("continent_code", "continent_code"),
            ("city", "city"), ("region", "region"), ("region_code", "region_code"),
        };
        static readonly (string Name, string Column)[] GeoBytes =
        {
            ("sGeobytesLatitude", "latitude"), ("sGeobytesLongitude", "longitude"), ("sGeobytesTimezone", "timezone"),
            ("sGeobytesCountry", "country"), ("sGeobytesIso2", "country_code"), ("sGeobytesRegion", "region"),
            ("sGeobytesAdm1Code", "region_code"), ("sGeobytesCity", "city"), ("sGeobytesIpAddress", "ip"),
        };

        /// <summary>Arguments: the port (8080) and the data file (locations.csv beside the program).</summary>
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            Console.WriteLine("Answering on " + Start(port, args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "locations.csv")));
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Listens on 127.0.0.1:port and returns its address once it does; the requests are
        /// answered one by one on a background thread.
        /// </summary>
        public static string Start(int port, string file)
        {
            HttpListener listener = new HttpListener();
            string address = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(address);
            listener.Start();
            new Thread(() => { while (true) Answer(listener.GetContext(), file); }) { IsBackground = true }.Start();
            return address;
        }

        static void Answer(HttpListenerContext context, string file)
        {
            HttpListenerRequest request = context.Request;
            string service = request.Url.AbsolutePath.Split('/')[1];
            string caller = request.RemoteEndPoint.Address.ToString();
            string[] lines = File.ReadAllLines(file);
            string[] header = lines[0].Split(',');
            string[] row = lines.Skip(1).Select(line => line.Split(','))
                .FirstOrDefault(cells => cells[0] == service && cells[1] == caller);
            Func<(string Name, string Column), string> cell = field => row[Array.IndexOf(header, field.Column)];
            string body = "";
            if (row == null)
                context.Response.StatusCode = 404;
            else if (service == "ip-api")
                body = Xml(IpApi, cell);
            else if (service == "freegeoip")
                body = Xml(FreeGeoIp, cell);
            else if (service == "telize")
                body = "{" + string.Join(",", Telize.Select(field => "\"" + field.Name + "\":\"" + cell(field) + "\"")) + "}";
            else
                body = string.Concat(request.QueryString["variables"].Split(',').SelectMany(name => GeoBytes.Where(field => field.Name == name))
                    .Select(field => field.Name + "=\"" + cell(field) + "\";\n"));
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        static string Xml((string Name, string Column)[] fields, Func<(string Name, string Column), string> cell)
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<Response>\n"
                + string.Concat(fields.Select(field => "<" + field.Name + "><![CDATA[" + cell(field) + "]]></" + field.Name + ">\n"))
                + "</Response>\n";
        }
    }
}
