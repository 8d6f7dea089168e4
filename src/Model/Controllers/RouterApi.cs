/*
 * A controller type paired with the methods Startup.ConfigRouter found on it, which are matched by
 * name to URL segments.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace TaldaZo.Model.Controllers
{
    public class RouterApi
    {
        public Type Controller { get; set; }

        public List<MethodInfo> Actions { get; set; }
    }
}
