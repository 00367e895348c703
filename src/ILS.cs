/*
 * Looks up the location of the caller's public IP by asking four web services and merging their
 * answers. Each reply is parsed with plain start/stop text searches, not a real XML or JSON
 * parser. Reading ILS.Localize runs localize, which refreshes at most once every five minutes by
 * fetching all four sources one after another, each blocking until its WWW request finishes. Each
 * source fills one ILSResult, and joinILSResultsToOne merges them field by field, taking the first
 * non-empty value in the order GeoBytes, Telize, freegeoip, ip-api. The four results and the
 * merged one are stored under fixed keys in a shared static dictionary, which is replaced on each
 * refresh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace IpLocationSystem
{
    /// <summary>
    /// Holds one source's answer as raw strings, with no numeric parsing. A field stays null when
    /// that source's reader never sets it, and is "" when the reader looked for it but the text
    /// search found nothing.
    /// </summary>
    [System.Serializable]
    public struct ILSResult
    {
        private string country;
        private string timezone;
        private string ip;
        private string asn;
        private string continentCode;
        private string isp;
        private string longitude;
        private string latitude;
        private string countryCode;
        private string regionCode;
        private string region;
        private string city;
        private string zip;
        /// <summary>
        /// Cache for Table. It stays null until Table is first read on this struct value.
        /// </summary>
        private Dictionary<string, string> table;
        public string Country
        {
            get
            {
                return country;
            }
            set
            {
                country = value;
            }
        }
        public string Timezone
        {
            get
            {
                return timezone;
            }
            set
            {
                timezone = value;
            }
        }
        public string Ip
        {
            get
            {
                return ip;
            }
            set
            {
                ip = value;
            }
        }
        public string Asn
        {
            get
            {
                return asn;
            }
            set
            {
                asn = value;
            }
        }
        public string ContinentCode
        {
            get
            {
                return continentCode;
            }
            set
            {
                continentCode = value;
            }
        }
        public string Isp
        {
            get
            {
                return isp;
            }
            set
            {
                isp = value;
            }
        }
        public string Longitude
        {
            get
            {
                return longitude;
            }
            set
            {
                longitude = value;
            }
        }
        public string Latitude
        {
            get
            {
                return latitude;
            }
            set
            {
                latitude = value;
            }
        }
        public string CountryCode
        {
            get
            {
                return countryCode;
            }
            set
            {
                countryCode = value;
            }
        }
        public string RegionCode
        {
            get
            {
                return regionCode;
            }
            set
            {
                regionCode = value;
            }
        }
        public string Region
        {
            get
            {
                return region;
            }
            set
            {
                region = value;
            }
        }
        public string City
        {
            get
            {
                return city;
            }
            set
            {
                city = value;
            }
        }
        public string Zip
        {
            get
            {
                return zip;
            }
            set
            {
                zip = value;
            }
        }
        public Dictionary<string, string> Table
        {
            get
            {
                // The dictionary is built once from the property values at that moment, with keys
                // equal to the property names. Setting a property later does not change an already
                // built table. Because ILSResult is a struct, a copy taken before the first read
                // builds its own table.
                if (table == null)
                {
                    table = new Dictionary<string, string>();
                    table.Add("Asn", this.Asn);
                    table.Add("City", this.City);
                    table.Add("ContinentCode", this.ContinentCode);
                    table.Add("Country", this.Country);
                    table.Add("CountryCode", this.CountryCode);
                    table.Add("Ip", this.Ip);
                    table.Add("Isp", this.Isp);
                    table.Add("Latitude", this.Latitude);
                    table.Add("Longitude", this.Longitude);
                    table.Add("Region", this.Region);
                    table.Add("RegionCode", this.RegionCode);
                    table.Add("Timezone", this.Timezone);
                    table.Add("Zip", this.Zip);
                }
                return table;
            }
        }
    }
    /// <summary>
    /// All state here is static, so every caller shares the same cached results and refresh timer.
    /// </summary>
    public static class ILS
    {
        // Where each service is asked; a run may point them elsewhere before Localize.
        public static string IP_API_URL = "http://ip-api.com/xml";
        public static string FREE_GEO_API_URL = "https://freegeoip.net/xml/";
        public static string TELIZE_URL = "http://www.telize.com/geoip";
        /// <summary>
        /// getGeobytes appends its own "?after=..." query, so this URL must not already carry a
        /// query string.
        /// </summary>
        public static string GEO_BYTES_URL = "http://gd.geobytes.com/gd";
        /// <summary>
        /// Starts empty, so it holds no keys until the first refresh.
        /// </summary>
        static SortedDictionary<string, ILSResult> Result = new SortedDictionary<string, ILSResult>();
        /// <summary>
        /// Each read may trigger a full refresh of four sequential network requests before
        /// returning. It hands back the live dictionary rather than a copy.
        /// </summary>
        public static SortedDictionary<string, ILSResult> Localize
        {
            get
            {
                localize();
                return Result;
            }
        }
        /// <summary>
        /// Defaults to DateTime.MinValue, so the first read of Localize always fetches.
        /// </summary>
        static DateTime lasttime;
        /// <summary>
        /// Refreshes only when five or more minutes have passed since the last completed refresh.
        /// Otherwise the previous results stay in place.
        /// </summary>
        static void localize()
        {
            //get data every 5 minutes
            if (DateTime.Now.Subtract(lasttime).TotalMinutes >= 5)
            {
                // Fetch order and merge order differ, and only the argument order of
                // joinILSResultsToOne decides priority. For example, if GeoBytes gives City "" and
                // Telize leaves it null, freegeoip's City wins even though ip-api also has one.
                ILSResult ipresult = getIP_API(), freegeo = getFreegeoip(), telize = getTelize(), geobytes = getGeobytes(), all = joinILSResultsToOne(geobytes, telize, freegeo, ipresult);

                // A new dictionary is made instead of clearing the old one, so a caller still
                // holding the previous dictionary keeps that unchanged snapshot.
                Result = new SortedDictionary<string, ILSResult>();
                Result.Add("IP_API", ipresult);
                Result.Add("FREE_GEO_API", freegeo);
                Result.Add("TELIZE", telize);
                Result.Add("GEO_BYTES", geobytes);
                Result.Add("ALL", all);

                // Stamped after all four fetches finish, so the five-minute window counts from the
                // end of the refresh.
                lasttime = DateTime.Now;
            }
        }

        /// <summary>
        /// ip-api's "region" tag holds the code and "regionName" holds the name. Ip and
        /// ContinentCode are never set here and stay null.
        /// </summary>
        private static ILSResult getIP_API()
        {
            ILSResult local = new ILSResult();
            string content = GET_SPECIFIC_PAGE(IP_API_URL);
            local.Country = getValueFromXml(content, "country");
            local.CountryCode = getValueFromXml(content, "countryCode");
            local.RegionCode = getValueFromXml(content, "region");
            local.Region = getValueFromXml(content, "regionName");
            local.City = getValueFromXml(content, "city");
            local.Zip = getValueFromXml(content, "zip");
            local.Latitude = getValueFromXml(content, "lat");
            local.Longitude = getValueFromXml(content, "lon");
            local.Timezone = getValueFromXml(content, "timezone");
            local.Isp = getValueFromXml(content, "isp");
            local.Asn = getValueFromXml(content, "as");
            return local;
        }
        /// <summary>
        /// Region, RegionCode and City are never set here. Any key whose value is not a quoted
        /// string followed by another key comes back null, because of the pattern GetValueFromJSON
        /// uses.
        /// </summary>
        private static ILSResult getTelize()
        {
            ILSResult local = new ILSResult();
            string content = GET_SPECIFIC_PAGE(TELIZE_URL);
            local.Country = GetValueFromJSON<string>(content, "country");
            local.CountryCode = GetValueFromJSON<string>(content, "country_code");
            local.Zip = GetValueFromJSON<string>(content, "postal_code");
            local.Latitude = GetValueFromJSON<string>(content, "latitude");
            local.Longitude = GetValueFromJSON<string>(content, "longitude");
            local.Timezone = GetValueFromJSON<string>(content, "timezone");
            local.Isp = GetValueFromJSON<string>(content, "isp");
            local.Asn = GetValueFromJSON<string>(content, "asn");
            local.Ip = GetValueFromJSON<string>(content, "ip");
            local.ContinentCode = GetValueFromJSON<string>(content, "continent_code");
            return local;
        }
        /// <summary>
        /// Tag names must match the reply's case exactly, since the search is case-sensitive.
        /// Timezone, Isp, Asn and ContinentCode stay null.
        /// </summary>
        private static ILSResult getFreegeoip()
        {
            ILSResult local = new ILSResult();
            string content = GET_SPECIFIC_PAGE(FREE_GEO_API_URL);
            local.Country = getValueFromXml(content, "CountryName");
            local.CountryCode = getValueFromXml(content, "countryCode");
            local.RegionCode = getValueFromXml(content, "RegionCode");
            local.Region = getValueFromXml(content, "regionName");
            local.City = getValueFromXml(content, "City");
            local.Zip = getValueFromXml(content, "ZipCode");
            local.Latitude = getValueFromXml(content, "Latitude");
            local.Longitude = getValueFromXml(content, "Longitude");
            local.Ip = getValueFromXml(content, "Ip");
            return local;
        }
        /// <summary>
        /// Zip, Isp, Asn and ContinentCode are never set from this source.
        /// </summary>
        private static ILSResult getGeobytes()
        {
            ILSResult local = new ILSResult();
            // The variables list limits the answer to the fields read below, and each name must
            // match one passed to getValueFromGeoBytes.
            string content = GET_SPECIFIC_PAGE(GEO_BYTES_URL + "?after=-1&variables=sGeobytesLatitude,sGeobytesLongitude,sGeobytesTimezone,sGeobytesCountry,sGeobytesIso2,sGeobytesRegion,sGeobytesAdm1Code,sGeobytesCity,sGeobytesIpAddress");
            local.Country = getValueFromGeoBytes(content, "sGeobytesCountry");
            local.CountryCode = getValueFromGeoBytes(content, "sGeobytesIso2");
            local.RegionCode = getValueFromGeoBytes(content, "sGeobytesAdm1Code");
            local.Region = getValueFromGeoBytes(content, "sGeobytesRegion");
            local.City = getValueFromGeoBytes(content, "sGeobytesCity");
            local.Latitude = getValueFromGeoBytes(content, "sGeobytesLatitude");
            local.Longitude = getValueFromGeoBytes(content, "sGeobytesLongitude");
            local.Ip = getValueFromGeoBytes(content, "sGeobytesIpAddress");
            local.Timezone = getValueFromGeoBytes(content, "sGeobytesTimezone");
            return local;
        }

        /// <summary>
        /// A field is filled only while it is still null, so the earliest argument with a usable
        /// value wins and later ones cannot overwrite it.
        /// </summary>
        private static ILSResult joinILSResultsToOne(params ILSResult[] values)
        {
            ILSResult result = new ILSResult();
            foreach (ILSResult local in values)
            {
                // A null local value passes the != "" check but leaves the field null, so both
                // null and "" are skipped. For example, with Asn values "" from GeoBytes then
                // "AS1" from Telize, the first pass keeps null and the second sets "AS1".
                result.Asn = result.Asn == null && local.Asn != "" ? local.Asn : result.Asn;
                result.City = result.City == null && local.City != "" ? local.City : result.City;
                result.ContinentCode = result.ContinentCode == null && local.ContinentCode != "" ? local.ContinentCode : result.ContinentCode;
                result.Country = result.Country == null && local.Country != "" ? local.Country : result.Country;
                result.CountryCode = result.CountryCode == null && local.CountryCode != "" ? local.CountryCode : result.CountryCode;
                result.Ip = result.Ip == null && local.Ip != "" ? local.Ip : result.Ip;
                result.Isp = result.Isp == null && local.Isp != "" ? local.Isp : result.Isp;
                result.Latitude = result.Latitude == null && local.Latitude != "" ? local.Latitude : result.Latitude;
                result.Longitude = result.Longitude == null && local.Longitude != "" ? local.Longitude : result.Longitude;
                result.Region = result.Region == null && local.Region != "" ? local.Region : result.Region;
                result.RegionCode = result.RegionCode == null && local.RegionCode != "" ? local.RegionCode : result.RegionCode;
                result.Timezone = result.Timezone == null && local.Timezone != "" ? local.Timezone : result.Timezone;
                result.Zip = result.Zip == null && local.Zip != "" ? local.Zip : result.Zip;
            }

            return result;
        }
        /// <summary>
        /// Returns the first argument that is not "". A null argument counts as a match and is
        /// returned. With no arguments, or all of them "", the result is "".
        /// </summary>
        static string getMostImportantFill(params string[] values)
        {
            foreach (string s in values)
                if (s != "")
                {
                    return s;
                }
            return "";
        }
        /// <summary>
        /// Does not return until the WWW request reports isDone, then hands back the raw response
        /// text and disposes the request.
        /// </summary>
        private static string GET_SPECIFIC_PAGE(string url)
        {
            using (WWW www = new WWW(url))
            {
                while (!www.isDone)
                {
                    WaitForSeconds waitzero = new WaitForSeconds(.5f);
                }
                return www.text;
            }
        }

        /// <summary>
        /// Returns the text between the first Start and the first Stop after it. For example,
        /// "&lt;zip&gt;123&lt;/zip&gt;" with "&lt;zip&gt;" and "&lt;/zip&gt;" gives start index 5
        /// and length 3, so the result is "123".
        /// </summary>
        private static string GetValue(string Content, string Start, string Stop)
        {
            try
            {
                // Both markers only have to appear somewhere. Their order is checked by the search
                // below.
                if (!String.IsNullOrEmpty(Content) && Content.Contains(Start) && Content.Contains(Stop))
                {
                    int startIndexTemp = Content.IndexOf(Start) + Start.Length;
                    // If Stop occurs only before Start, IndexOf gives -1, the length turns
                    // negative, and Substring throws. The catch then makes the result "".
                    int lengthTemp = Content.IndexOf(Stop, startIndexTemp) - startIndexTemp;
                    return Content.Substring(startIndexTemp, lengthTemp);
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// The cast works only when T is string. For any other T it throws and default(T) is
        /// returned.
        /// </summary>
        private static T GetValue<T>(string Content, string Start, string Stop)
        {
            try
            {
                return (T)(object)GetValue(Content, Start, Stop);
            }
            catch { }
            return default(T);
        }

        /// <summary>
        /// searchString holds both markers joined by splitChar, e.g. "&lt;zip&gt;*&lt;/zip&gt;". If
        /// there is no separator, indexing [1] throws, and the catch returns "".
        /// </summary>
        private static string GetValue(string Content, string searchString, char splitChar = '*')
        {
            try
            {
                string[] tempSearch = searchString.Split(splitChar);
                string start = tempSearch[0];
                string stop = tempSearch[1];
                return GetValue(Content, start, stop);
            }
            catch { }
            return "";
        }
        /// <summary>
        /// The pattern splits into start key + "\":\"" and stop "\",\"". For example, "timezone" in
        /// {"timezone":"UTC","isp":...} yields "UTC". A value that is last in the object has no
        /// following "," and is not found.
        /// </summary>
        private static T GetValueFromJSON<T>(string content, string value_key)
        {
            try
            {
                string value = GetValue(content, value_key + "\":\"*\",\"");
                // A value that is not found comes back as default(T), which is null for string,
                // not "".
                if (value != "" && value != null)
                {
                    return (T)(object)value;
                }
            }
            catch { }
            return default(T);
        }
        /// <summary>
        /// The second pass keeps only text inside a CDATA section, so an element whose text has no
        /// CDATA markers gives "".
        /// </summary>
        private static string getValueFromXml(string content, string value)
        {
            string result = GetValue(content, string.Format("<{0}>*</{0}>", value));
            result = GetValue(result, "<![CDATA[*]]>");
            return result;
        }
        /// <summary>
        /// Expects entries shaped like name="value"; for example, sGeobytesCity="X"; yields X.
        /// </summary>
        private static string getValueFromGeoBytes(string content, string value)
        {
            return GetValue(content, string.Format("{0}=\"*\";", value));
        }
    }
}
