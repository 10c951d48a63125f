/*
 * Holds one drug store's id, name, contact details and address parts. Every property is a settable
 * string with no validation.
 */
using System;

namespace JalneTix.Models
{
    public class StoreDrug
    {
        public String StoreId { get; set; }
        public String StoreName { get; set; }
        public String Address { get; set; }
        public String Email { get; set; }
        public String Phone { get; set; }
        public String Tambon { get; set; }
        public String Amphur { get; set; }
        public String Province { get; set; }
        public String ZipCode { get; set; }
        public String UserContact { get; set; }
    }
}
