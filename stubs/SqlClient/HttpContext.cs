// STAND-IN for the ASP.NET host's System.Web.HttpContext: on net10.0 there is no System.Web, and
// the data access layer reads only HttpContext.Current.Session. This gives it one context with
// an empty session, as a host would before anything is stored.
using System.Collections.Generic;

namespace System.Web
{
    public class HttpContext
    {
        private static HttpContext current = new HttpContext();
        private readonly HttpSessionState session = new HttpSessionState();

        public static HttpContext Current
        {
            get { return current; }
            set { current = value; }
        }

        public HttpSessionState Session { get { return session; } }
    }

    public class HttpSessionState
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public object this[string name]
        {
            get { object value; return values.TryGetValue(name, out value) ? value : null; }
            set { values[name] = value; }
        }
    }
}
