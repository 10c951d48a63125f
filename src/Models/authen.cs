using System;

namespace JalneTix.Models
{
    /// <summary>
    /// What the NHSO service answers to a sign-in.
    /// </summary>
    public class authen
    {
        public String token { get; set; }
    }
}
