/*
 * Checks the store settings pages, the order search, the order pages and the report through a
 * signed-in client of the shared "app" fixture. Rows are inserted with App.Sql or App.Order, and
 * results are read back from the HTML or through the app's IDbConnect. Each page that changes data
 * is first called with GET, to show that GET changes nothing, and then with POST.
 */
using Xunit;

namespace JalneTix.Tests
{
    [Collection("app")]
    public class PagesTests
    {
        private readonly App _app;

        public PagesTests(App app)
        {
            _app = app;
        }

        [Fact]
        public async Task SaveStoreAddsAStoreThatSettingLists()
        {
            HttpClient client = await _app.SignIn();
            String code = App.Id();

            await client.GetAsync("/Home/SaveStore?StoreName=Other&StoreId=" + code);
            Assert.Null(_app.Db.GetDurgStoreName(code));
            // The store name contains an apostrophe, and it must come back from the database
            // unchanged.
            await App.Post(client, "/Home/SaveStore", ("StoreId", code), ("StoreName", "O'Neil Pharmacy"), ("Province", "Bangkok"));

            Assert.Equal("O'Neil Pharmacy", _app.Db.GetDurgStoreName(code));
            String page = await client.GetStringAsync("/Home/Setting");
            // On the Setting page, Razor HTML-encodes the apostrophe as &#x27;.
            Assert.Contains("O&#x27;Neil Pharmacy", page);
            // Setting puts each store's code in a hidden storeId field, which is the name
            // DeleteStore reads.
            Assert.Contains("<input type=\"hidden\" name=\"storeId\" value=\"" + code + "\" />", page);
        }

        [Fact]
        public async Task DeleteStoreRemovesTheStore()
        {
            HttpClient client = await _app.SignIn();
            String code = App.Id();
            _app.Sql("INSERT INTO hos.drug_store (code, name) VALUES (@0, 'Gone Pharmacy')", code);

            await client.GetAsync("/Home/DeleteStore?storeId=" + code);
            // The store must still exist after the GET.
            Assert.Equal("Gone Pharmacy", _app.Db.GetDurgStoreName(code));
            await App.Post(client, "/Home/DeleteStore", ("storeId", code));

            Assert.Null(_app.Db.GetDurgStoreName(code));
            Assert.DoesNotContain(code, await client.GetStringAsync("/Home/Setting"));
        }

        [Fact]
        public async Task FindOrderOpdShowsOpdAndPcuOrdersOfTheDateButNotHnStartingWithX()
        {
            HttpClient client = await _app.SignIn();
            // The hn starting with x must be left out of the search even though its order has the
            // same date.
            String opd = App.Id(), pcu = App.Id(), x = "x" + App.Id();
            _app.Order("opd", opd, "O" + opd, "2021-03-07", "1234567890123", "A1", "A2");
            _app.Order("pcu", pcu, "P" + pcu, "2021-03-07", "1234567890123", "B1");
            _app.Order("opd", x, "X" + x, "2021-03-07", "1234567890123", "C1");

            String page = await client.GetStringAsync("/Home/FindOrderOpd?orderdate=2021-03-07");

            // OPD orders link to OrderInfo and PCU orders link to OrderInfo2, with & in the links
            // encoded as &amp;.
            Assert.Contains("/Home/OrderInfo?hn=" + opd + "&amp;orderno=O" + opd, page);
            // The page must show the value 20.00, with two decimal places.
            Assert.Contains("<td>20.00</td>", page);
            Assert.Contains("/Home/OrderInfo2?hn=" + pcu + "&amp;orderno=P" + pcu, page);
            Assert.DoesNotContain(x, page);
        }

        [Fact]
        public async Task OrderPagesShowDrugLinesOfBothSourcesAndOnlyActiveStores()
        {
            HttpClient client = await _app.SignIn();
            String hn = App.Id(), active = App.Id(), inactive = App.Id();
            // The same hn and orderno get one drug from each source, and both order pages must
            // list both drugs.
            _app.Order("opd", hn, "N" + hn, "2021-03-08", "1234567890123", "OPDDRUG");
            _app.Order("pcu", hn, "N" + hn, "2021-03-08", "1234567890123", "PCUDRUG");
            _app.Sql("INSERT INTO hos.drug_store (code, name) VALUES (@0, 'Open Pharmacy')", active);
            // A store with active set to '0' must not be offered, while the one inserted without
            // an active value must appear as an option.
            _app.Sql("INSERT INTO hos.drug_store (code, name, active) VALUES (@0, 'Closed Pharmacy', '0')", inactive);

            String page = await client.GetStringAsync("/Home/OrderInfo?hn=" + hn + "&orderno=N" + hn);
            String page2 = await client.GetStringAsync("/Home/OrderInfo2?hn=" + hn + "&orderno=N" + hn);

            foreach (String p in new[] { page, page2 })
            {
                Assert.Contains("<td>OPDDRUG</td>", p);
                Assert.Contains("<td>PCUDRUG</td>", p);
                Assert.Contains("<option value=\"" + active + "\">", p);
                Assert.DoesNotContain(inactive, p);
            }
            // Only OrderInfo2 shows the frequency text, adds a drugcode field for each drug and
            // posts to SendOrder2.
            Assert.DoesNotContain("once a day", page);
            Assert.Contains("once a day", page2);
            Assert.Contains("name=\"drugcode\" value=\"PCUDRUG\"", page2);
            Assert.Contains("/Home/SendOrder2", page2);
        }

        [Fact]
        public async Task ReportIncludesBothEndDates()
        {
            HttpClient client = await _app.SignIn();
            String first = App.Id(), last = App.Id(), after = App.Id();
            // Rows are dated on both ends of the range and one day after it. The report includes
            // both end dates, so only the third hn must be absent.
            _app.Sql("INSERT INTO hos_hist.drug_tohome_logs (date_send, hn, orderno) VALUES ('2021-01-10', @0, 'R1'), ('2021-01-12', @1, 'R2'), ('2021-01-13', @2, 'R3')", first, last, after);

            String page = await client.GetStringAsync("/Home/Report?startdate=2021-01-10&enddate=2021-01-12");

            Assert.Contains(first, page);
            Assert.Contains(last, page);
            Assert.DoesNotContain(after, page);
        }
    }
}
