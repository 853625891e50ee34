/*
 * Extends WebClient so that every request made through one instance shares a single cookie
 * container and accepts gzip or deflate responses. When a timeout was given, each request uses it.
 * Basic credentials go in as a client header, and a static helper reads the cookies from any
 * client's last response.
 */
using System;
using System.Net;
using System.Text;

public class WebClientWrapper  : WebClient
    {
        // Manages cookies for each sub-request/redirect etc, plus a configurable timeout
        public CookieContainer Cookies = new CookieContainer();

        private int? timeout;

        public WebClientWrapper(int? timeout = null)
        {
            this.timeout = timeout;
        }

        /// <summary>
        /// Only an HttpWebRequest gets these settings; a null timeout leaves the framework default
        /// in place.
        /// </summary>
        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            if (request is HttpWebRequest)
            {
                if (this.timeout != null)
                    request.Timeout = (int)this.timeout;

                (request as HttpWebRequest).CookieContainer = Cookies;
                (request as HttpWebRequest).AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            }
            return request;
        }

        public void AddBasicAuthorization(string username, string password)
        {
            string authInfo = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{username}:{password}"));
            Headers.Add("Authorization", "Basic " + authInfo);
        }

        /// <summary>
        /// Returns an empty container when the last response had no Set-Cookie header.
        /// </summary>
        public static CookieContainer GetCookies(WebClient wc, string url)
        {
            string cookieHeader = wc.ResponseHeaders[HttpResponseHeader.SetCookie];
            CookieContainer cookies = new CookieContainer();
            if (cookieHeader != null)
                cookies.SetCookies(new Uri(url), cookieHeader);
            return cookies;
        }

    }
