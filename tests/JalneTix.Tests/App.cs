using System.Data;
using System.Text.RegularExpressions;
using JalneTix.Services;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MySql.Data.MySqlClient;
using Xunit;

namespace JalneTix.Tests
{
    /// <summary>
    /// The program as it starts, over the MariaDB and NHSO stand-in that the README's test command starts.
    /// </summary>
    public class App : WebApplicationFactory<Program>
    {
        public IDbConnect Db => Services.GetRequiredService<IDbConnect>();
        public INHSOWebService Nhso => Services.GetRequiredService<INHSOWebService>();

        public static String Id() => Guid.NewGuid().ToString("N")[..10];

        public DataSet Sql(String sql, params object[] values)
        {
            return MySqlHelper.ExecuteDataset(Services.GetRequiredService<IConfiguration>().GetConnectionString("hos"), sql, values.Select((v, i) => new MySqlParameter("@" + i, v)).ToArray());
        }

        public HttpClient Client() => CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

        /// <summary>
        /// A client signed in as a new user row whose full name is fullname.
        /// </summary>
        public async Task<HttpClient> SignIn(String fullname = "Test User")
        {
            String user = Id();
            Sql("INSERT INTO hos.users VALUES (@0, 'secret', @1)", user, fullname);
            HttpClient client = Client();
            await client.PostAsync("/Account/Login", Form(("username", user), ("password", "secret")));
            return client;
        }

        /// <summary>
        /// An order of the opd or pcu source on regdate, a drug line a code, each priced 10, for a patient with cardid.
        /// </summary>
        public void Order(String source, String hn, String orderno, String regdate, String cardid, params String[] drugs)
        {
            Sql($"INSERT INTO {source}.{source} (regdate, hn, frequency, fullname, pcucode) VALUES (@0, @1, 1, 'Somsri Rakdee', '11111')", regdate, hn);
            Sql($"INSERT INTO {source}.order_{source} (regdate, hn, frequency, orderno) VALUES (@0, @1, 1, @2)", regdate, hn, orderno);
            foreach (String drug in drugs)
            {
                Sql($"INSERT INTO {source}.drug_order_{source} (regdate, hn, frequency, orderno, codedrug, namedrug, item_usage, amount, price) VALUES (@0, @1, 1, @2, @3, 'Paracetamol', 'once a day', 1, 10)", regdate, hn, orderno, drug);
            }
            Sql("INSERT IGNORE INTO pt.pt (hn, cardid, ptfname, ptlname) VALUES (@0, @1, 'Somsri', 'Rakdee')", hn, cardid);
        }

        /// <summary>
        /// A form post with the anti-forgery token of the client's Setting page, as the program's own forms send it.
        /// </summary>
        public static async Task<HttpResponseMessage> Post(HttpClient client, String url, params (String, String)[] fields)
        {
            String token = Regex.Match(await client.GetStringAsync("/Home/Setting"), "__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)").Groups[1].Value;
            return await client.PostAsync(url, Form(fields.Append(("__RequestVerificationToken", token)).ToArray()));
        }

        public static FormUrlEncodedContent Form(params (String, String)[] fields)
        {
            return new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<String, String>(f.Item1, f.Item2)));
        }
    }

    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<App> { }
}
