/*
 * Exercises the order-sending pages and NHSOWebService against the NHSO address configured for the
 * shared app. Orders are created per test with App.Order, and an order whose pid is null is the
 * one the service refuses. Results are checked in three places: the redirect or JSON the page
 * returns, the rows in hos_hist.drug_tohome_logs, and the order list the service itself reports.
 */
using System.Data;
using System.Net;
using JalneTix.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JalneTix.Tests
{
    [Collection("app")]
    public class NhsoTests
    {
        private readonly App _app;
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own store code and
        /// store row.
        /// </summary>
        private readonly String _store = App.Id();

        public NhsoTests(App app)
        {
            _app = app;
            _app.Sql("INSERT INTO hos.drug_store (code, name) VALUES (@0, 'Good Health Pharmacy')", _store);
        }

        private DataTable Logs(String orderno)
        {
            return _app.Sql("SELECT * FROM hos_hist.drug_tohome_logs WHERE orderno = @0", orderno).Tables[0];
        }

        /// <summary>
        /// Builds a service from in-memory settings alone, so a test can point it at another
        /// address or give it another password without changing the app's configuration.
        /// </summary>
        private static NHSOWebService Service(String baseUrl, String password)
        {
            return new NHSOWebService(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<String, String> { ["Nhso:BaseUrl"] = baseUrl, ["Nhso:User"] = "jalnetix", ["Nhso:Password"] = password }).Build());
        }

        [Fact]
        public async Task SendOrderSendsAllDrugsAndLogsTheOrderOrGoesBackWhenRefused()
        {
            HttpClient client = await _app.SignIn("Malee Sukjai");
            String hn = App.Id(), refused = App.Id();
            // The pid is given with dashes; the service's list later shows it with the dashes
            // removed.
            _app.Order("opd", hn, "S" + hn, "2021-03-05", "1-2345-67890-12-3", "D1", "D2");
            // The null pid makes the service refuse this order.
            _app.Order("opd", refused, "S" + refused, "2021-03-05", null, "D1");

            // A GET to SendOrder sends nothing, so no log row exists until the POST below.
            await client.GetAsync($"/Home/SendOrder?hn={hn}&orderno=S{hn}&storecode={_store}");
            Assert.Empty(Logs("S" + hn).Rows);

            HttpResponseMessage sent = await App.Post(client, "/Home/SendOrder", ("hn", hn), ("orderno", "S" + hn), ("storecode", _store));

            Assert.Equal("/Home/SendSuccess", sent.Headers.Location.OriginalString);
            DataRow log = Logs("S" + hn).Rows[0];
            // The log stores the prescription date as a date, frequency 1, the store name looked
            // up from storecode, and the name given to SignIn as the sender.
            Assert.Equal(new DateTime(2021, 3, 5), log["regdate"]);
            Assert.Equal(1, log["frequency"]);
            Assert.Equal("Good Health Pharmacy", log["store_name"]);
            Assert.Equal("Malee Sukjai", log["send_by"]);
            // The service's own list must hold the order with both drug rows.
            JToken order = _app.Nhso.GetAllOrderList()["data"].Single(o => (String)o["prescription_no"] == "S" + hn);
            Assert.Equal("1234567890123", (String)order["pid"]);
            Assert.Equal(2, order["drug"].Count());

            HttpResponseMessage back = await App.Post(client, "/Home/SendOrder", ("hn", refused), ("orderno", "S" + refused), ("storecode", _store));

            // A refused send redirects back to that order's page with its hn and orderno, and
            // writes no log.
            Assert.Equal($"/Home/OrderInfo?hn={refused}&orderno=S{refused}", back.Headers.Location.OriginalString);
            Assert.Empty(Logs("S" + refused).Rows);
        }

        [Fact]
        public async Task SendOrder2SendsOnlyCheckedDrugsThatReportOnCloudListsOrTellsTheRefusal()
        {
            HttpClient client = await _app.SignIn();
            String hn = App.Id(), refused = App.Id(), chosen = App.Id(), left = App.Id();
            _app.Order("pcu", hn, "T" + hn, "2021-03-05", "1234567890123", chosen, left);
            _app.Order("pcu", refused, "T" + refused, "2021-03-05", null, chosen);

            // Only codes posted as drugcode are sent, so the second drug must not reach the
            // service.
            HttpResponseMessage sent = await client.PostAsync("/Home/SendOrder2", App.Form(("hn", hn), ("orderno", "T" + hn), ("storecode", _store), ("drugcode", chosen)));

            // SendOrder2 answers with JSON instead of a redirect. A refusal joins the service's
            // status and message with a colon, as in 400:pid is missing.
            Assert.Equal("{\"status\":\"OK\"}", await sent.Content.ReadAsStringAsync());
            Assert.Single(Logs("T" + hn).Rows);
            // ReportOnCloud must list the order with the chosen drug only.
            String cloud = await client.GetStringAsync("/Home/ReportOnCloud");
            Assert.Contains("<td>T" + hn + "</td>", cloud);
            Assert.Contains(chosen, cloud);
            Assert.DoesNotContain(left, cloud);

            HttpResponseMessage back = await client.PostAsync("/Home/SendOrder2", App.Form(("hn", refused), ("orderno", "T" + refused), ("storecode", _store), ("drugcode", chosen)));

            Assert.Equal("{\"status\":\"ERROR\",\"message\":\"400:pid is missing\"}", await back.Content.ReadAsStringAsync());
            Assert.Empty(Logs("T" + refused).Rows);
        }

        [Fact]
        public async Task IndexMarksOnlyDispensedOrders()
        {
            HttpClient client = await _app.SignIn();
            String dispensed = App.Id(), waiting = App.Id();
            foreach (String hn in new[] { dispensed, waiting })
            {
                _app.Order("opd", hn, "U" + hn, "2021-03-05", "1234567890123", "D1");
                await App.Post(client, "/Home/SendOrder", ("hn", hn), ("orderno", "U" + hn), ("storecode", _store));
            }
            String nhso = _app.Services.GetRequiredService<IConfiguration>()["Nhso:BaseUrl"];
            // Marks one order as dispensed directly on the service. The base address ends with a
            // slash, so the path is simply appended.
            await new HttpClient().PostAsync(nhso + "dispense/U" + dispensed, null);

            // Opening Index is what leads to the dispensed flag being updated in the log.
            await client.GetAsync("/Home/Index");

            // The update lands later, so the loop polls up to 50 times at 200 ms, about ten
            // seconds, until the flag reads "1".
            for (int i = 0; i < 50 && (String)Logs("U" + dispensed).Rows[0]["dispensing"] == "0"; i++)
            {
                await Task.Delay(200);
            }
            Assert.Equal("1", Logs("U" + dispensed).Rows[0]["dispensing"]);
            // The order not marked on the service must keep "0".
            Assert.Equal("0", Logs("U" + waiting).Rows[0]["dispensing"]);
        }

        [Fact]
        public async Task GetAuthenReturnsTheTokenAndAWrongPasswordGetsNull()
        {
            HttpClient client = await _app.SignIn();

            JObject authen = JObject.Parse(await client.GetStringAsync("/Home/GetAuthen"));

            // GetAuthen passes on the service's reply, whose token has 32 characters.
            Assert.Equal(32, ((String)authen["token"]).Length);
            // With a wrong password the service refuses, and NhsoAuthen returns null instead of
            // throwing.
            Assert.Null(Service(_app.Services.GetRequiredService<IConfiguration>()["Nhso:BaseUrl"], "wrong").NhsoAuthen());
        }

        [Fact]
        public void ServerIsOnlineOnlyWhileItAnswersAndGenMD5IsHex()
        {
            Assert.True(_app.Nhso.IsServerOnline());
            // The test expects nothing to answer at this local address, so the request fails and
            // the result is false.
            Assert.False(Service("http://127.0.0.1:9/", "jalnetix").IsServerOnline());
            // GenMD5 must give a fixed 32-character lowercase hex string for "abc".
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", _app.Nhso.GenMD5("abc"));
        }

        [Fact]
        public async Task AnExceptionShowsTheErrorPageWithItsRequestId()
        {
            HttpClient client = await _app.SignIn();

            // No order matches these values, so the send throws. The exception handler then
            // answers 500 with the error page and its request id.
            HttpResponseMessage error = await App.Post(client, "/Home/SendOrder", ("hn", "none"), ("orderno", "none"), ("storecode", _store));

            Assert.Equal(HttpStatusCode.InternalServerError, error.StatusCode);
            Assert.Matches("Request ID: <code>[^<]+</code>", await error.Content.ReadAsStringAsync());
        }
    }
}
