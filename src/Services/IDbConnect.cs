/*
 * Data access contract for raw SQL reads into a DataTable, SQL writes, login checks and store-name
 * lookup by code.
 */
using System;
using System.Data;
using JalneTix.Models;

namespace JalneTix.Services
{
    public interface IDbConnect
    {
        DataTable GetData(String cmd);
        void ExcuteSQL(String cmd);
        HimUser CheckLogin(string username, string password);
        String GetDurgStoreName(String storeCode);
    }
    
}
