/*
 * Contract for the remote order service: NhsoAuthen, IsServerOnline, GenMD5, sending an order's
 * header and drug tables, dispensing checks and the order list.
 */
using System;
using System.Data;
using JalneTix.Models;
using Newtonsoft.Json.Linq;

namespace JalneTix.Services
{
    
    public interface INHSOWebService
    {
         authen NhsoAuthen();
         bool IsServerOnline();
         string GenMD5(String str);
         String SendOrder(DataTable order, DataTable drug);
         JObject CheckDispensing(String orderno);
         JObject GetAllOrderList();
    }
    
}
