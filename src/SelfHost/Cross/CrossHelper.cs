using System;
using System.Configuration;
using System.Linq;
using System.Net;

namespace TaldaZo.SelfHost.Cross
{
    public static class CrossHelper
    {
        /// <summary>
        /// Origins of the web pages that may call the service: the AllowedOrigins setting, separated by
        /// spaces or commas. A request without an Origin header does not come from a web page.
        /// </summary>
        public static string[] AllowedOrigins = (ConfigurationManager.AppSettings["AllowedOrigins"] ?? "").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// Requests without an Origin header pass. With an empty setting, only such requests are
        /// accepted. Matching is exact and case-sensitive.
        /// </summary>
        public static bool IsAllowedOrigin(string origin)
        {
            return origin == null || AllowedOrigins.Contains(origin);
        }

        /// <summary>
        /// Clears earlier headers, then echoes the Origin back only when present. The request has
        /// already passed IsAllowedOrigin by this point.
        /// </summary>
        public static void Cross(this HttpListenerResponse response, string origin)
        {
            response.Headers.Clear();
            response.Headers.Add("Content-type", "application/json");
            response.Headers.Add("Access-Control-Allow-Methods", "*");
            response.Headers.Add("Access-Control-Allow-Headers", "*");
            if (origin != null)
            {
                response.Headers.Add("Access-Control-Allow-Origin", origin);
            }
        }
    }
}
