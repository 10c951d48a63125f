/*
 * Holds the request id that the error page shows.
 */
using System;

namespace JalneTix.Models
{
    public class ErrorViewModel
    {
        public String RequestId { get; set; }
    }
}
