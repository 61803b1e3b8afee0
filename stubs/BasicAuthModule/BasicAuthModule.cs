// Stand-in for IIS Windows sign-in (not on this machine): an IHttpModule that accepts HTTP Basic credentials
// matching the appSettings SignInUser / SignInPassword of the site's Web.config and sets HttpContext.User.
// It rejects nothing itself: [Authorize] answers 401 to anyone else, and this module adds the Basic challenge to every 401.
using System;
using System.Configuration;
using System.Security.Principal;
using System.Text;
using System.Web;

namespace BasicAuthModule
{
    public class BasicAuthModule : IHttpModule
    {
        public void Init(HttpApplication app)
        {
            app.AuthenticateRequest += (s, e) => Authenticate(((HttpApplication)s).Context);
            app.EndRequest += (s, e) =>
            {
                HttpResponse response = ((HttpApplication)s).Context.Response;
                if (response.StatusCode == 401)
                    response.AddHeader("WWW-Authenticate", "Basic realm=\"DorveLia\"");
            };
        }

        static void Authenticate(HttpContext context)
        {
            string strHeader = context.Request.Headers["Authorization"];
            string strUser = ConfigurationManager.AppSettings["SignInUser"];
            string strPassword = ConfigurationManager.AppSettings["SignInPassword"];
            context.User = new GenericPrincipal(new GenericIdentity(""), new string[0]);
            if (string.IsNullOrEmpty(strUser) || strHeader == null || !strHeader.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                return;
            string strPair;
            try { strPair = Encoding.UTF8.GetString(Convert.FromBase64String(strHeader.Substring(6).Trim())); }
            catch (FormatException) { return; }
            if (strPair == strUser + ":" + strPassword)
                context.User = new GenericPrincipal(new GenericIdentity(strUser, "Basic"), new string[0]);
        }

        public void Dispose() { }
    }
}
