/*
 * Runs an OpenID Connect sign-in for one user session, with Notification receiving host events and
 * driving each step. A login event builds an authorization URL that carries this instance's state
 * value and opens it in the user's default browser. A callback event decodes the returned URL,
 * checks that state, stores the code and exchanges it for tokens. A token event returns the
 * current access token, refreshing it once it has expired, and a logout event drops the stored
 * tokens and notifies the server. The state, code, tokens and issue time live in fields, so every
 * event must reach the same instance, login before callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Xml;
using System.Net.Http;
using System.Text.RegularExpressions;
using DAO.Millewin;
using log4net;
using Microsoft.Win32;
using Millennium.Log;
using Newtonsoft.Json.Linq;

namespace CalreMex
{
	public class ArpaHelper : IPdsNotification
	{
		/// <summary>
		/// UTC time of the last successful token response, from which IsTokenExpired measures
		/// expiry; it stays at DateTime.MinValue until the first success.
		/// </summary>
		private DateTime issuedAt;
		private ILog Logger;
		/// <summary>
		/// Finds the browser the current user chose for https links by reading its ProgId, then
		/// reads that ProgId's open command. It starts the executable with the url as the only
		/// argument, and any failure is only written to the console.
		/// </summary>
		public static void OpenDefaultBrowser(string url)
		{
			try
			{
				string progId = Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\Shell\Associations\UrlAssociations\https\UserChoice", "ProgId", null) as string;

				if (!string.IsNullOrEmpty(progId))
				{
					string command = Registry.GetValue($@"HKEY_CLASSES_ROOT\{progId}\shell\open\command", "", null) as string;

					if (!string.IsNullOrEmpty(command))
					{
						// For a command that starts with a quoted path, the match is that path
						// including its quotes; otherwise it is the text before the first space.
						// The rest of the command is dropped.
						string exePath = Regex.Match(command, @"^""([^""]+)""|^[^ ]+").Value;

						if (!string.IsNullOrEmpty(exePath))
						{
							System.Diagnostics.Process.Start(exePath, url);
						}
						else
						{
							Console.WriteLine("Non è stato possibile estrarre il percorso dell'eseguibile del browser.");
						}
					}
					else
					{
						Console.WriteLine("Non è stato possibile trovare il percorso del browser nel registro.");
					}
				}
				else
				{
					Console.WriteLine("Non è stato possibile trovare il ProgId del browser predefinito.");
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("Errore nell'aprire il browser predefinito: " + ex.Message);
			}
		}
		
		private string randomState = string.Empty;
		private string authorizationUrl = string.Empty;
		private string authorizationCode = string.Empty;
		private TokenResponse tokenResponse = new TokenResponse();
		public ArpaHelper()
		{
			// A fresh GUID for each instance, so a callback is accepted only by the instance that
			// built the matching authorization URL.
			randomState = string.Format("MWIN.{0}", Guid.NewGuid().ToString());

			string filename = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logCfg"), "TORNERIX.log.xml");

			// The logger configured here is the one LogTokenData writes the token claims to.
			LoggerManager.AddToLogger("TORNERIX_ARPA", new FileInfo(filename));
			Logger = LogManager.GetLogger("TORNERIX_ARPA", "TORNERIX_ARPA");
		}

		private string GetClientId()
		{
			return "<CLIENT_ID>";
		}

		public string GetRedirectUri()
		{
			// The same value must be sent again in the code exchange in GetToken, because the
			// server compares the two.
			return "http://127.0.0.1:10101/oauth/call";
		}

		public string Authorization()
		{
			string baseUrl = "https://auth.regione.tornerix.it/auth/realms/rt/protocol/openid-connect/auth";
			string sOverWriteUrl = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(@"mw_gate\TORNERIX", "url_arpa_auth", String.Empty);
			if (!String.IsNullOrEmpty(sOverWriteUrl))
			{
				baseUrl = sOverWriteUrl;
			}
			// The values are joined as they are, without URL encoding, so none of them may contain
			// characters that have a meaning in a query string.
			string[] parameters ={
				$"client_id={GetClientId()}",
				 "scope=openid",
				 "response_type=code",
				$"redirect_uri={GetRedirectUri()}",
				$"state={randomState}"
			};
			// Kept in a field as well as returned; Notification opens the returned copy in the
			// browser.
			authorizationUrl = baseUrl + "?" + string.Join("&", parameters);
			return authorizationUrl;
		}

		private void SetAuthorizationCode(string authCode)
		{
			authorizationCode = authCode;
		}

		public void Logout()
		{
			var DoSpid = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "ARPA_enable_SPID", "");

			// The stored tokens and code are forgotten first, whether or not the service is
			// reached, so a later token event starts from a new sign-in.
			var idToken = tokenResponse?.IdToken;
			tokenResponse = new TokenResponse();
			authorizationCode = string.Empty;

			// Without an id token there is nothing to send to the server, so only the local reset
			// above takes effect.
			if (string.IsNullOrEmpty(idToken))
			{
				return;
			}

			try
			{
				using var httpClient = new HttpClient();

				// Modifica l'URL base con quello passato via risorsa
				string baseUrl = "https://auth.regione.tornerix.it/auth/realms/rt/protocol/openid-connect/logout";
				string sOverWriteUrl = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(@"mw_gate\TORNERIX", "url_arpa_logout", String.Empty);
				if (!String.IsNullOrEmpty(sOverWriteUrl))
				{
					baseUrl = sOverWriteUrl;
				}
				var request = new HttpRequestMessage(HttpMethod.Post, baseUrl);

				// The id token is sent as the only form field, telling the server which session to
				// end.
				var requestBody = $"id_token_hint={idToken}";
				var content = new StringContent(requestBody, Encoding.UTF8, "application/x-www-form-urlencoded");

				request.Content = content;
				// The logged request masks the token value.
				DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogRequest(baseUrl + "\r\n\r\nid_token_hint=***", "TORNERIX", System.Reflection.MethodBase.GetCurrentMethod().Name, ".xml", false);
				using var response = httpClient.SendAsync(request).Result;

				if (response.IsSuccessStatusCode)
				{
					DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse($"Logout eseguito con successo.", "TORNERIX", System.Reflection.MethodBase.GetCurrentMethod().Name, ".xml", false);
				}
				else
				{
					DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse($"Errore durante il logout", "TORNERIX", System.Reflection.MethodBase.GetCurrentMethod().Name, ".xml", false);
				}
			}
			catch (Exception ex)
			{
				DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse(ex.Message, "TORNERIX", System.Reflection.MethodBase.GetCurrentMethod().Name, ".xml", false);
			}
		}



		private string GetToken()
		{
			// Only an empty setting or exactly "true" lets the token flow run. With "false", or
			// "True" because the comparison is case-sensitive, the method returns an empty string
			// at once.
			var DoSpid = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "ARPA_enable_SPID", "");
			if (!string.IsNullOrEmpty(DoSpid) && !DoSpid.Equals("true"))
			{
				return string.Empty;
			}

			var responseBody = string.Empty;
			try
			{
				// Modifica l'URL base con quello passato via risorsa
				string baseUrl = "https://auth.regione.tornerix.it/auth/realms/rt/protocol/openid-connect/token";
				string sOverWriteUrl = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(@"mw_gate\TORNERIX", "url_arpa_token", String.Empty);
				if (!String.IsNullOrEmpty(sOverWriteUrl))
				{
					baseUrl = sOverWriteUrl;
				}
				
				// There are three cases: a stored token that has expired is refreshed, a missing
				// token is obtained with the authorization code, and a stored token that has not
				// expired skips both branches and is returned as it is.
				using var httpClient = new HttpClient();

				// Se il token è già presente e scaduto
				if (!string.IsNullOrEmpty(tokenResponse?.AccessToken) && IsTokenExpired(tokenResponse))
				{
					Console.WriteLine("Token is expired. Refreshing...");

					// Request per ottenere un nuovo token dall'API
					var request = new HttpRequestMessage(HttpMethod.Post, baseUrl);

					var contentValues = new[]
					{
						new KeyValuePair<string, string>("client_id", this.GetClientId()),
						new KeyValuePair<string, string>("grant_type", "refresh_token"),
						new KeyValuePair<string, string>("refresh_token", tokenResponse.RefreshToken)
					};
					// The refresh token and client id are sent as a form body, the way the token
					// endpoint expects them.
					var content = new FormUrlEncodedContent(contentValues);

					request.Content = content;
					responseBody = httpClient.SendAsync(request).Result.Content.ReadAsStringAsync().Result;

					// The whole stored response is replaced, including the refresh token used for
					// the next refresh.
					tokenResponse = TokenResponse.FromJson(responseBody);

					if (tokenResponse.IsError)
					{
						Console.WriteLine(tokenResponse.Error);
					}
					else
					{
						Console.WriteLine("Access Token refreshed.");
						// Expiry is counted from the moment the reply is received, not from any
						// time in the token itself.
						issuedAt = DateTime.UtcNow;
					}
				}
				// Se il token è nullo
				else if (string.IsNullOrEmpty(tokenResponse?.AccessToken))
				{
					// Se il codice di autorizzazione è nullo
					// non è possibile proseguire
					if (string.IsNullOrWhiteSpace(authorizationCode))
					{
						return string.Empty;
					}

					// Request per ottenere il token dall'API
					var request = new HttpRequestMessage(HttpMethod.Post, baseUrl);

					var contentValues = new[]
					{
						new KeyValuePair<string, string>("client_id", this.GetClientId()),
						new KeyValuePair<string, string>("grant_type", "authorization_code"),
						new KeyValuePair<string, string>("code", authorizationCode),
						new KeyValuePair<string, string>("redirect_uri", this.GetRedirectUri())
					};
					var content = new FormUrlEncodedContent(contentValues);

					request.Content = content;
					responseBody = httpClient.SendAsync(request).Result.Content.ReadAsStringAsync().Result;

					// A body that is not JSON makes FromJson throw, and the catch below logs the
					// message and returns an empty string.
					tokenResponse = TokenResponse.FromJson(responseBody);

					if (tokenResponse.IsError)
					{
						DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse(tokenResponse.Error, "TORNERIX", System.Reflection.MethodBase.GetCurrentMethod().Name, ".xml", false);
					}
					else
					{
						issuedAt = DateTime.UtcNow;
					}
				}

				// On an error reply, tokenResponse is still replaced, so the value returned is
				// whatever access_token field the error body carried.
				return tokenResponse.AccessToken;
			}
			catch (Exception ex)
			{
				DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse(ex.Message, "TORNERIX", System.Reflection.MethodBase.GetCurrentMethod().Name, ".xml", false);
			}
			finally
			{
				// This also runs after the early return for a missing code. The raw body is logged
				// only on an error reply; otherwise a placeholder is logged so that no token text
				// reaches the log.
				DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse(tokenResponse != null && tokenResponse.IsError ? responseBody : "[token omesso]", "TORNERIX", System.Reflection.MethodBase.GetCurrentMethod().Name, ".xml", false);
			}
			// Reached only when the try block threw.
			return string.Empty;
		}

		public void LogTokenData(string accessToken)
		{
			if (string.IsNullOrEmpty(accessToken))
			{
				return;
			}

			try
			{
				// Parses the token only to read its claims. Any exception, including the one
				// thrown below, is swallowed, and then nothing is logged.
				var token = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler().ReadToken(accessToken) as System.IdentityModel.Tokens.Jwt.JwtSecurityToken;
				if (token == null)
				{
					throw new ArgumentException("Token non valido");
				}

				var cf = token.Claims.FirstOrDefault(c => c.Type == "preferred_username")?.Value;
				var auth_type = token.Claims.FirstOrDefault(c => c.Type == "auth_type")?.Value;
				var auth_level = token.Claims.FirstOrDefault(c => c.Type == "auth_level")?.Value;
				var auth_time = token.Claims.FirstOrDefault(c => c.Type == "auth_time")?.Value;
				var sid = token.Claims.FirstOrDefault(c => c.Type == "sid")?.Value;

				// A claim that is absent is written as null under its key.
				var json = System.Text.Json.JsonSerializer.Serialize(new Dictionary<string,object> { { "auth_time", auth_time }, { "fiscal_number", cf }, { "auth_type", auth_type },  { "auth_level", auth_level }, { "sid", sid } });
				this.Logger.Info(json);
			}
			catch (Exception ex2)
			{
			}
		}

		public bool IsTokenExpired(TokenResponse tokenResponse)
		{
			// Example: with ExpiresIn = 300, the token counts as expired 300 seconds after
			// issuedAt. With ExpiresIn = 0, it counts as expired at once, so the next token event
			// refreshes it.
			return DateTime.UtcNow >= issuedAt.AddSeconds(tokenResponse.ExpiresIn);
		}

		public string Notification(string evento, string datiXml, string custom)
		{
			string url = string.Empty;

			// A login event returns the authorization URL, a token event returns the access token,
			// and every other event, including an unknown one, returns an empty string.
			switch (evento)
			{
				case "TORNERIX_LOGIN":
					url = this.Authorization();
					OpenDefaultBrowser(url);
					break;
				case "TORNERIX_LOGOUT":
					this.Logout();
					break;
				case "TORNERIX_CALLBACK":
					{

						var doc = new XmlDocument();

						doc.LoadXml(datiXml);

						// The callback XML carries the full redirect URL Base64-encoded in
						// arpa/url, which is decoded as UTF-8 before its query is read.
						string returnUrl = doc.SelectSingleNode("//arpa/url")?.InnerText;
						if (!string.IsNullOrEmpty(returnUrl))
						{
							returnUrl = Encoding.UTF8.GetString(Convert.FromBase64String(returnUrl));
						}

						string body = doc.SelectSingleNode("//arpa/body")?.InnerText;

						var uri = new Uri(returnUrl);
						var queryString = HttpUtility.ParseQueryString(uri.Query);

						// Estrai i parametri specifici
						var authorizationCode = queryString["code"] ?? "";
						// state must equal this instance's randomState exactly. A missing state is
						// compared as an empty string and fails, so the code is never stored.
						var state = queryString["state"];

						var authCode = authorizationCode;

						// verifico che lo state ritornato dall'autenticazione sia corretto
						if (!(state ?? "").Equals(this.randomState))
						{
							throw new System.Exception($"Tentativo di Cross-Site Request Forgery, fallita verifica State.");
						}

						// A callback without a code, such as one for a denied sign-in, leaves the
						// stored code and tokens unchanged.
						if (!string.IsNullOrEmpty(authCode))
						{
							this.SetAuthorizationCode(authCode);
							// Exchanges the code straight away, so a later TORNERIX_TOKEN event
							// finds the access token already stored.
							this.GetToken();
						}
						break;
					}
				case "TORNERIX_TOKEN":
					return this.GetToken();
			}

			return url;
		}
	}

	public class TokenResponse
	{
		public string AccessToken { get; set; }

		public string IdToken { get; set; }
		public string RefreshToken { get; set; }
		public int ExpiresIn { get; set; }
		public string Error { get; set; }
		/// <summary>
		/// Set from the reply's "error" field; any non-empty value counts as an error, whatever the
		/// other fields hold.
		/// </summary>
		public bool IsError => !string.IsNullOrEmpty(this.Error);

		/// <summary>
		/// Maps the token endpoint's snake_case fields. A field that is missing becomes null, or 0
		/// for expires_in.
		/// </summary>
		public static TokenResponse FromJson(string json)
		{
			var parsedObject = JObject.Parse(json);

			return new TokenResponse
			{
				AccessToken = parsedObject.Value<string>("access_token"),
				RefreshToken = parsedObject.Value<string>("refresh_token"),
				IdToken = parsedObject.Value<string>("id_token"),
				ExpiresIn = parsedObject.Value<int>("expires_in"),
				Error = parsedObject.Value<string>("error")
			};
		}
	}
}
