// Stands in for Elmah.ErrorSignal of ELMAH: raising an error logs it straight into the default ErrorLog.
using System;
using System.Web;

namespace Elmah
{
    public sealed class ErrorSignal
    {
        private readonly HttpContext _context;

        private ErrorSignal(HttpContext context)
        {
            _context = context;
        }

        public static ErrorSignal FromCurrentContext()
        {
            return new ErrorSignal(HttpContext.Current);
        }

        public void Raise(Exception e)
        {
            ErrorLog.GetDefault(_context).Log(new Error(e, _context));
        }
    }
}
