/*
 * Configures and starts the web app: MVC controllers with views, cookie sign-in, one shared
 * instance each of the database and NHSO services, and the default route. A request for a
 * protected page without a cookie is redirected to /Account/Login.
 */
using System.Globalization;
using JalneTix.Services;

// SendOrder parses the Buddhist-era prescription_date (dd/MM/yyyy + 543) with the current culture.
CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo("th-TH");

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllersWithViews();
builder.Services.AddAuthentication("Cookies").AddCookie("Cookies", o => o.LoginPath = "/Account/Login");
builder.Services.AddSingleton<IDbConnect, DbConnect>();
builder.Services.AddSingleton<INHSOWebService, NHSOWebService>();

var app = builder.Build();
app.UseExceptionHandler("/Home/Error");
app.UseAuthentication();
app.UseAuthorization();
app.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");
app.Run();
