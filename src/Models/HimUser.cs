/*
 * Holds the user name and full name returned by a successful login check.
 */
using System;

namespace JalneTix.Models
{
    public class HimUser
    {
        public String UserName { get; set; }
        public String FullName { get; set; }
    }
}
