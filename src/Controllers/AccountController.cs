/*
 * Shows the login form and, on a post, checks the name and password through IDbConnect. A match
 * signs the user in with a cookie carrying their user name and full name, then redirects home. A
 * miss shows the form again with an error message.
 */
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using JalneTix.Models;
using JalneTix.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;

namespace JalneTix.Controllers
{
    public class AccountController : Controller
    {
        private readonly IDbConnect _condb;

        public AccountController(IDbConnect condb)
        {
            _condb = condb;
        }

        public IActionResult Login()
        {
            return View();
        }

        [HttpPost]
        public async Task<IActionResult> Login(String username, String password)
        {
            HimUser user = _condb.CheckLogin(username, password);
            if (user == null)
            {
                ViewData["message"] = "Wrong user name or password.";
                return View();
            }
            // A non-null authentication type makes the identity count as authenticated; "Cookies"
            // is also the scheme name registered at startup.
            ClaimsIdentity identity = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, user.UserName), new Claim("fullname", user.FullName) }, "Cookies");
            await HttpContext.SignInAsync("Cookies", new ClaimsPrincipal(identity));
            return RedirectToAction("Index", "Home");
        }
    }
}
