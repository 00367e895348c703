// Stand-in for the Unity engine, which does not run here: only the members that ILS calls.
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWW : IDisposable
    {
        static readonly HttpClient client = new HttpClient();
        readonly Task<string> request;

        /// <summary>
        /// Starts a GET of url and returns at once; a failed request or a not-found status
        /// leaves the text empty.
        /// </summary>
        public WWW(string url)
        {
            request = Fetch(url);
        }
        static async Task<string> Fetch(string url)
        {
            try
            {
                using (HttpResponseMessage response = await client.GetAsync(url).ConfigureAwait(false))
                    return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync().ConfigureAwait(false) : "";
            }
            catch
            {
                return "";
            }
        }
        public bool isDone
        {
            get
            {
                return request.IsCompleted;
            }
        }
        public string text
        {
            get
            {
                return request.Result;
            }
        }
        /// <summary>Nothing is left to free: the answer is released as soon as it is read.</summary>
        public void Dispose() { }
    }
    public class WaitForSeconds
    {
        public WaitForSeconds(float seconds) { }
    }
}
