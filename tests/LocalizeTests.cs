using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using IpLocationSystem;
using Xunit;

namespace IpLocationSystem.Tests
{
    // ILS keeps its results in static state, so every test of it stays in this one class.
    public class LocalizeTests
    {
        const string Header = "service,ip,country,country_code,region,region_code,city,zip,latitude,longitude,timezone,isp,asn,continent_code";
        static readonly string Rows = Path.GetTempFileName();

        static LocalizeTests()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Example.Program.PointAt(GeoServices.Program.Start(port, Rows));
        }

        // A row for 127.0.0.1 whose every cell is its column's name and the service, save the
        // cells named in empty.
        static string Row(string service, params string[] empty)
        {
            return service + ",127.0.0.1," + string.Join(",", Header.Split(',').Skip(2).Select(column => empty.Contains(column) ? "" : column + "-" + service));
        }

        static SortedDictionary<string, ILSResult> Localize(params string[] rows)
        {
            File.WriteAllLines(Rows, new[] { Header }.Concat(rows));
            // Setting lasttime to DateTime.MinValue makes the kept results look old, so Localize
            // fetches again instead of returning the last set.
            typeof(ILS).GetField("lasttime", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, DateTime.MinValue);
            return ILS.Localize;
        }

        [Theory]
        [InlineData("IP_API", "ip-api", "Asn City Country CountryCode Isp Latitude Longitude Region RegionCode Timezone Zip")]
        [InlineData("FREE_GEO_API", "freegeoip", "City Country CountryCode Ip Latitude Longitude Region RegionCode Zip")]
        [InlineData("TELIZE", "telize", "Asn ContinentCode Country CountryCode Ip Isp Latitude Longitude Timezone Zip")]
        [InlineData("GEO_BYTES", "geobytes", "City Country CountryCode Ip Latitude Longitude Region RegionCode Timezone")]
        public void EachServiceTablesTheFieldsItAnswered(string key, string service, string answered)
        {
            Dictionary<string, string> table = Localize(Row("ip-api"), Row("freegeoip"), Row("telize"), Row("geobytes"))[key].Table;

            Assert.Equal(13, table.Count);
            foreach (KeyValuePair<string, string> field in table)
            {
                // Turns a key into its column, so CountryCode becomes country_code; the ip column
                // holds the caller's address, which Row writes as 127.0.0.1.
                string column = Regex.Replace(field.Key, "(?<=.)([A-Z])", "_$1").ToLower();
                string expected = column == "ip" ? "127.0.0.1" : column + "-" + service;
                // Every result has all 13 keys, but a key its service does not answer must stay
                // null.
                Assert.Equal(answered.Split(' ').Contains(field.Key) ? expected : null, field.Value);
            }
        }

        [Fact]
        public void AllTakesGeobytesThenTelizeThenFreegeoipThenIpApi()
        {
            // Country is empty at geobytes and telize, so it comes from freegeoip. RegionCode is
            // empty at geobytes and freegeoip, and telize's is not tabled, so it comes from
            // ip-api.
            ILSResult all = Localize(Row("ip-api"), Row("freegeoip", "region_code"), Row("telize", "country"), Row("geobytes", "country", "country_code", "region_code"))["ALL"];

            Assert.Equal("city-geobytes", all.City);
            Assert.Equal("country_code-telize", all.CountryCode);
            Assert.Equal("country-freegeoip", all.Country);
            Assert.Equal("region_code-ip-api", all.RegionCode);
        }

        [Fact]
        public void AServiceWithNoRowLeavesItsResultEmptyAndAllIsFilledFromTheOthers()
        {
            SortedDictionary<string, ILSResult> result = Localize(Row("ip-api"), Row("freegeoip"), Row("geobytes"));

            Assert.All(result["TELIZE"].Table.Values, Assert.Null);
            Assert.Equal("asn-ip-api", result["ALL"].Asn);
            Assert.Equal("zip-freegeoip", result["ALL"].Zip);
            Assert.Equal("city-geobytes", result["ALL"].City);
        }

        [Fact]
        public void ResultsAreKeptForFiveMinutes()
        {
            SortedDictionary<string, ILSResult> first = Localize(Row("ip-api"));
            // The rows change but lasttime does not, so the kept dictionary and ip-api's city must
            // come back until Localize resets it.
            File.WriteAllLines(Rows, new[] { Header, Row("freegeoip") });

            Assert.Same(first, ILS.Localize);
            Assert.Equal("city-ip-api", ILS.Localize["ALL"].City);
            Assert.Equal("city-freegeoip", Localize(Row("freegeoip"))["ALL"].City);
        }
    }
}
