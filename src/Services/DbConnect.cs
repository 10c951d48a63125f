/*
 * Runs MySQL commands against the "hos" connection string through MySqlHelper's static methods.
 * These take the connection string rather than an open connection. The login check and the
 * store-name lookup pass their values as parameters, while GetData and ExcuteSQL run the command
 * text they are given.
 */
using System;
using System.Data;
using JalneTix.Models;
using Microsoft.Extensions.Configuration;
using MySql.Data.MySqlClient;

namespace JalneTix.Services
{
    /// <summary>
    /// Opens a connection for each call, so it can be used after the request that asked for it.
    /// </summary>
    public class DbConnect : IDbConnect
    {
        private readonly String _connectionString;

        public DbConnect(IConfiguration config)
        {
            _connectionString = config.GetConnectionString("hos");
        }

        public DataTable GetData(String cmd)
        {
            // Only the first table of the result is returned, and any further result sets are
            // dropped.
            return MySqlHelper.ExecuteDataset(_connectionString, cmd).Tables[0];
        }

        public void ExcuteSQL(String cmd)
        {
            MySqlHelper.ExecuteNonQuery(_connectionString, cmd);
        }

        public HimUser CheckLogin(string username, string password)
        {
            DataRow rs = MySqlHelper.ExecuteDataRow(_connectionString, "SELECT username, fullname FROM hos.users WHERE username = @username AND password = @password", new MySqlParameter("@username", username), new MySqlParameter("@password", password));
            // No matching row gives null, which makes Login show its message. A database null in a
            // column becomes an empty string through ToString.
            return rs == null ? null : new HimUser { UserName = rs["username"].ToString(), FullName = rs["fullname"].ToString() };
        }

        public String GetDurgStoreName(String storeCode)
        {
            // When no store has the code, the scalar is null and so is the result. The store tests
            // use this to check that a store is absent.
            return MySqlHelper.ExecuteScalar(_connectionString, "SELECT name FROM hos.drug_store WHERE code = @code", new MySqlParameter("@code", storeCode))?.ToString();
        }
    }
}
