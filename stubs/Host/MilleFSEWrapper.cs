// Stand-in for the host maker's client of the regional health record service (MilleFSEWrapper):
// it asks the service at [mw_gate\TORNERIX] url_fse over HTTP with the bearer token.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using DAO.Millewin;
using Eu.Dedalus.MilleCommons.Utility;

namespace MilleFSEWrapper
{
	public class MilleFSEWrapper
	{
		private readonly string _modulo;
		private readonly string _cfMedico;
		private readonly string _regione;
		private readonly string _asl;

		public MilleFSEWrapper(string modulo, string cfMedico, string regione, string asl, object opzioni, object proxy)
		{
			_modulo = modulo;
			_cfMedico = cfMedico;
			_regione = regione;
			_asl = asl;
		}

		/// <summary>
		/// The patient's vaccination non-compliances as the service answers them; an HTTP error is
		/// thrown with the service's body.
		/// </summary>
		public string ImmunizationRetrieve(string userId, string medicoCur, string pazienteCur, Dictionary<string, object> logObject, string token)
		{
			DelegateLogHelper log = logObject["logHelper"] as DelegateLogHelper;
			string url = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(@"mw_gate\" + _modulo, "url_fse", "");
			string indirizzo = url + "?paziente=" + Uri.EscapeDataString(pazienteCur ?? "") + "&medico=" + Uri.EscapeDataString(medicoCur ?? "")
				+ "&cfMedico=" + Uri.EscapeDataString(_cfMedico ?? "") + "&utente=" + Uri.EscapeDataString(userId ?? "")
				+ "&regione=" + Uri.EscapeDataString(_regione ?? "") + "&asl=" + Uri.EscapeDataString(_asl ?? "");
			using (HttpClient client = new HttpClient())
			{
				HttpRequestMessage richiesta = new HttpRequestMessage(HttpMethod.Get, indirizzo);
				richiesta.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
				log?.Log("ImmunizationRetrieve " + indirizzo);
				HttpResponseMessage risposta = client.SendAsync(richiesta).Result;
				string corpo = risposta.Content.ReadAsStringAsync().Result;
				log?.Log("[" + (int)risposta.StatusCode + "] " + corpo);
				if (!risposta.IsSuccessStatusCode)
				{
					throw new HttpRequestException("[" + (int)risposta.StatusCode + "] " + corpo);
				}
				return corpo;
			}
		}
	}
}
