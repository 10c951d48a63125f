/*
 * Talks to the remote service through one HttpClient with synchronous Send calls, resolving
 * relative paths against the configured base address. Every data call goes through Call, which
 * first runs NhsoAuthen, so each request logs in again and carries a fresh bearer token.
 * NhsoAuthen posts the user and the MD5 hex of the password.
 */
using System;
using System.Data;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using JalneTix.Models;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalneTix.Services
{
    /// <summary>
    /// The NHSO drug-to-home web service over HTTP, at the address, user and password of the Nhso settings.
    /// </summary>
    public class NHSOWebService : INHSOWebService
    {
        private readonly IConfiguration _config;
        private readonly HttpClient _http;

        public NHSOWebService(IConfiguration config)
        {
            _config = config.GetSection("Nhso");
            // BaseUrl should end with a slash. Without it, a relative path such as "order"
            // replaces the last segment of the base path.
            _http = new HttpClient { BaseAddress = new Uri(_config["BaseUrl"]) };
        }

        public authen NhsoAuthen()
        {
            try
            {
                JObject login = new JObject { ["user"] = _config["User"], ["password"] = GenMD5(_config["Password"]) };
                HttpResponseMessage rs = _http.Send(new HttpRequestMessage(HttpMethod.Post, "authen") { Content = new StringContent(login.ToString(), Encoding.UTF8, "application/json") });
                // A refused login returns null rather than throwing. Only HttpRequestException is
                // caught, so other failures still throw.
                return rs.IsSuccessStatusCode ? JsonConvert.DeserializeObject<authen>(rs.Content.ReadAsStringAsync().Result) : null;
            }
            catch (HttpRequestException)
            {
                return null;
            }
        }

        public bool IsServerOnline()
        {
            try
            {
                // Any reply counts as online, whatever its status. Only a failed request gives
                // false.
                _http.Send(new HttpRequestMessage(HttpMethod.Get, ""));
                return true;
            }
            catch (HttpRequestException)
            {
                return false;
            }
        }

        public string GenMD5(String str)
        {
            return Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(str)));
        }

        /// <summary>
        /// The order's first row with its drug rows under "drug".
        /// </summary>
        public String SendOrder(DataTable order, DataTable drug)
        {
            // Only row 0 of order is sent, with its columns as top-level fields. An empty order
            // table throws here.
            JObject body = (JObject)JArray.FromObject(order)[0];
            body["drug"] = JArray.FromObject(drug);
            return Call(new HttpRequestMessage(HttpMethod.Post, "order") { Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json") });
        }

        public JObject CheckDispensing(String orderno)
        {
            return JObject.Parse(Call(new HttpRequestMessage(HttpMethod.Get, "order/" + Uri.EscapeDataString(orderno))));
        }

        public JObject GetAllOrderList()
        {
            return JObject.Parse(Call(new HttpRequestMessage(HttpMethod.Get, "orders")));
        }

        private String Call(HttpRequestMessage request)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", NhsoAuthen()?.token);
            // The body is returned whatever the status, so callers receive the service's error
            // JSON too.
            return _http.Send(request).Content.ReadAsStringAsync().Result;
        }
    }
}
