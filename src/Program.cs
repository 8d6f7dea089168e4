/*
 * Calls RegistryKeyHelper.isFirstRun, then runs the self-host on the prefix given in args[0], or
 * on a default localhost prefix.
 */
using TaldaZo.Helper;

namespace TaldaZo
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            RegistryKeyHelper.isFirstRun();
            new SelfHost.Startup.Startup().Run(args.Length > 0 ? args[0] : "http://localhost:8078/");
        }
    }
}
