using System.Net;

namespace TaldaZo.SelfHost.Cross
{
    public static class CrossHelper
    {
        public static void Cross(this HttpListenerResponse response)
        {
            response.Headers.Clear();
            response.Headers.Add("Content-type", "application/json");
            response.Headers.Add("Access-Control-Allow-Methods", "*");
            response.Headers.Add("Access-Control-Allow-Headers", "*");
            response.Headers.Add("Access-Control-Allow-Origin", "*");
        }
    }
}
