/*
 * Drives ArpaHelper's sign-in through its Notification events against the ServizioRegione that
 * Ambiente started. LOGIN gives the authorization URL. Ambiente.Redirect reads, without following
 * it, the Location that sends the browser back. CALLBACK receives that address wrapped by
 * Ambiente.Callback, and TOKEN reads the access token. Each outcome is judged by the HTTP status
 * the service's record endpoint gives that token. The constructor rewrites millewin.ini first, so
 * a test that changed it leaves no trace.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Web;
using Xunit;

namespace CalreMex.Tests
{
	/// <summary>
	/// The regional sign-in through ArpaHelper.Notification, against the stand-in's sign-in service.
	/// </summary>
	public class ArpaHelperTests
	{
		public ArpaHelperTests()
		{
			Ambiente.Impostazioni("", "");
		}

		/// <summary>
		/// The status the stand-in's record service gives a request with this bearer token.
		/// </summary>
		private static HttpStatusCode Chiedi(string token)
		{
			// A new HttpClient is used per call and the call blocks on Result. The patient id is
			// one the endpoint serves, so only the token decides between OK and Unauthorized.
			HttpRequestMessage richiesta = new HttpRequestMessage(HttpMethod.Get, Ambiente.Url + "fse?paziente=ASS10001");
			richiesta.Headers.Add("Authorization", "Bearer " + token);
			return new HttpClient().SendAsync(richiesta).Result.StatusCode;
		}

		[Fact]
		public void AccessoTokenEUscita()
		{
			ArpaHelper arpa = new ArpaHelper();
			string login = arpa.Notification("TORNERIX_LOGIN", "", "");
			var parametri = HttpUtility.ParseQueryString(new Uri(login).Query);
			// The login URL must carry the configured client id and this helper's own redirect
			// URI. The MWIN. state prefix is what CALLBACK later checks.
			Assert.Equal(new[] { "<CLIENT_ID>", arpa.GetRedirectUri() }, new[] { parametri["client_id"], parametri["redirect_uri"] });
			Assert.StartsWith("MWIN.", parametri["state"]);

			arpa.Notification("TORNERIX_CALLBACK", Ambiente.Callback(Ambiente.Redirect(login)), "");
			string token = arpa.Notification("TORNERIX_TOKEN", "", "");
			Assert.Equal(HttpStatusCode.OK, Chiedi(token));
			arpa.LogTokenData(token);
			Assert.Contains(Directory.GetFiles(Path.Combine(Ambiente.Base, "log", "TORNERIX")),
				f => File.ReadAllText(f).Contains("\"fiscal_number\":\"" + Ambiente.Medico + "\",\"auth_type\":\"SPID\""));

			// After LOGOUT the service refuses the same token and TOKEN returns empty. Logout
			// therefore revokes the token on the service, not only locally.
			arpa.Notification("TORNERIX_LOGOUT", "", "");
			Assert.Equal(HttpStatusCode.Unauthorized, Chiedi(token));
			Assert.True(string.IsNullOrEmpty(arpa.Notification("TORNERIX_TOKEN", "", "")));
		}

		[Fact]
		public void StatoDiversoCodiceRifiutatoETokenScaduto()
		{
			ArpaHelper arpa = new ArpaHelper();
			string redirect = Ambiente.Redirect(arpa.Notification("TORNERIX_LOGIN", "", ""));
			// A changed state makes CALLBACK throw. An unknown code is taken without an exception
			// and only leaves no token.
			Exception errore = Assert.ThrowsAny<Exception>(() => arpa.Notification("TORNERIX_CALLBACK", Ambiente.Callback(redirect.Replace("state=MWIN.", "state=ALTRO.")), ""));
			Assert.Contains("State", errore.Message);
			arpa.Notification("TORNERIX_CALLBACK", Ambiente.Callback(redirect.Replace("code=", "code=sconosciuto")), "");
			Assert.True(string.IsNullOrEmpty(arpa.Notification("TORNERIX_TOKEN", "", "")));

			string token = Ambiente.Accedi();
			// Ambiente gives tokens a 2-second life, so after 2.5 s the token has expired. TOKEN
			// must then return a new one that the service accepts.
			Thread.Sleep(2500);
			string rinnovato = Ambiente.Arpa.Notification("TORNERIX_TOKEN", "", "");
			Assert.NotEqual(token, rinnovato);
			Assert.Equal(HttpStatusCode.OK, Chiedi(rinnovato));
		}
	}
}
