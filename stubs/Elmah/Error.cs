// Stands in for Elmah.Error of ELMAH: one logged error with the facts taken from its exception.
using System;
using System.Linq;
using System.Threading;
using System.Web;
using System.Xml;
using System.Xml.Linq;

namespace Elmah
{
    public class Error
    {
        public Error(Exception e)
            : this(e, null)
        {
        }

        /// <summary>
        /// The only detail taken from the context is the user name. ELMAH's Error also copies the
        /// request's server variables, query string, form and cookies, and this stub keeps none of
        /// them.
        /// </summary>
        internal Error(Exception e, HttpContext context)
        {
            if (e == null)
            {
                throw new ArgumentNullException(nameof(e));
            }

            var baseException = e.GetBaseException();
            Type = baseException.GetType().FullName;
            Message = baseException.Message;
            Source = baseException.Source ?? string.Empty;
            Detail = e.ToString();
            HostName = Environment.MachineName;
            User = context?.User?.Identity?.Name ?? Thread.CurrentPrincipal?.Identity?.Name ?? string.Empty;
            Time = DateTime.Now;
            StatusCode = baseException is HttpException httpException ? httpException.GetHttpCode() : 0;
        }

        public string HostName { get; set; }

        public string Type { get; set; }

        public string Source { get; set; }

        public string Message { get; set; }

        public string Detail { get; set; }

        public string User { get; set; }

        public DateTime Time { get; set; }

        public int StatusCode { get; set; }

        internal string ToXml(string applicationName)
        {
            return new XElement("error",
                new XAttribute("application", Clean(applicationName)),
                new XAttribute("host", Clean(HostName)),
                new XAttribute("type", Clean(Type)),
                new XAttribute("message", Clean(Message)),
                new XAttribute("source", Clean(Source)),
                new XAttribute("detail", Clean(Detail)),
                new XAttribute("user", Clean(User)),
                new XAttribute("time", Time.ToUniversalTime().ToString("o")),
                new XAttribute("statusCode", StatusCode)).ToString(SaveOptions.DisableFormatting);
        }

        private static string Clean(string value)
        {
            return new string((value ?? string.Empty).Where(c => XmlConvert.IsXmlChar(c) || char.IsSurrogate(c)).ToArray());
        }
    }
}
