/*
 * Identity given to requests whose authentication header passes the key check.
 */
using Nancy.Security;

using System.Collections.Generic;

namespace Sony.Norraro.AdminAPI.Config
{
    public class NorraroUserIdentity : IUserIdentity
    {
        public string UserName { get; set; }
        /// <summary>
        /// Claims is never set by the startup code, so it stays null.
        /// </summary>
        public IEnumerable<string> Claims { get; set; }
    }
}
