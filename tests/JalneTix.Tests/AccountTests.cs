/*
 * Drives login, logout and a few plain pages over HTTP through the shared "app" fixture, so all
 * three test classes run against one app and one database. Tests that are not about the login
 * itself sign in through the fixture.
 */
using System.Net;
using Xunit;

namespace JalneTix.Tests
{
    [Collection("app")]
    public class AccountTests
    {
        private readonly App _app;

        public AccountTests(App app)
        {
            _app = app;
        }

        [Fact]
        public async Task SignInWithRightPasswordReachesIndexAndWrongOneStaysOnForm()
        {
            String user = App.Id();
            _app.Sql("INSERT INTO hos.users VALUES (@0, 'right', 'Somchai Jaidee')", user);
            HttpClient client = _app.Client();

            HttpResponseMessage wrong = await client.PostAsync("/Account/Login", App.Form(("username", user), ("password", "wrong")));
            Assert.Equal(HttpStatusCode.OK, wrong.StatusCode);
            Assert.Contains("Wrong user name or password", await wrong.Content.ReadAsStringAsync());
            // Before a correct login, a protected page still redirects to the login path, so the
            // failed attempt set no cookie.
            Assert.Equal("/Account/Login", (await client.GetAsync("/Home/Index")).Headers.Location.AbsolutePath);

            HttpResponseMessage right = await client.PostAsync("/Account/Login", App.Form(("username", user), ("password", "right")));
            // A good login redirects to Home/Index, which the default route shortens to "/".
            Assert.Equal("/", right.Headers.Location.OriginalString);
            Assert.Contains("FindOrderOpd", await client.GetStringAsync("/Home/Index"));
        }

        [Fact]
        public async Task LogoutEndsTheSession()
        {
            HttpClient client = await _app.SignIn();
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/Home/About")).StatusCode);

            // Logout redirects to the login page, and the next request for About is redirected as
            // well, so the cookie no longer authenticates.
            Assert.Equal("/Account/Login", (await client.GetAsync("/Home/Logout")).Headers.Location.OriginalString);
            Assert.Equal("/Account/Login", (await client.GetAsync("/Home/About")).Headers.Location.AbsolutePath);
        }

        /// <summary>
        /// Each page is fetched while signed in and must contain the given text.
        /// </summary>
        [Theory]
        [InlineData("/Home/About", "About")]
        [InlineData("/Home/Privacy", "Privacy")]
        [InlineData("/Home/SendSuccess", "The order was sent.")]
        public async Task StaticPagesShow(String path, String text)
        {
            HttpClient client = await _app.SignIn();
            Assert.Contains(text, await client.GetStringAsync(path));
        }
    }
}
