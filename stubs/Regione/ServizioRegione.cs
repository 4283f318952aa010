// Stand-in for the Tornerix regional services (SOAP registry, exemptions, NRE, clinical events, the
// health record service) and for their sign-in service, on http://127.0.0.1:PORT/. Every answer is
// computed from the request and assistiti.xml; the service is told by the request body, so every
// path answers every service, but /auth, /token and /logout. The record service and the assessment
// form need a bearer token that /token issued; any other request may carry one, and then it must be valid.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml.Linq;

namespace Regione
{
	public class Programma
	{
		/// <summary>
		/// Arguments: the port (8089) and the access token's lifetime in seconds (300).
		/// </summary>
		public static void Main(string[] args)
		{
			int porta = args.Length > 0 ? int.Parse(args[0]) : 8089;
			int durataToken = args.Length > 1 ? int.Parse(args[1]) : 300;
			new ServizioRegione(porta, durataToken).Avvia();
			Console.WriteLine("Regione in ascolto su http://127.0.0.1:" + porta + "/ (Ctrl+C per terminare)");
			Thread.Sleep(Timeout.Infinite);
		}
	}

	public class ServizioRegione
	{
		private static readonly XNamespace soapenv = "http://schemas.xmlsoap.org/soap/envelope/";
		private static readonly XNamespace v3 = "urn:hl7-org:v3";
		private static readonly XNamespace nre = "http://www.regione.tornerix.it.org/sisrt/nre";
		private static readonly XNamespace con = "http://www.regione.tornerix.it/sis/ConsultaFasciaReddito";
		private static readonly XNamespace generic = "http://regione.tornerix.it/sis/generic";
		private static readonly XNamespace tns = "http://regione.tornerix.it/rfc251/vaccinazioni";

		private class Sessione
		{
			public string Sid, Utente, Codice, AccessToken, RefreshToken, IdToken;
			public bool Attiva = true;
		}

		private readonly HttpListener listener = new HttpListener();
		private readonly XElement dati;
		private readonly int durataToken;
		private readonly List<Sessione> sessioni = new List<Sessione>();
		private readonly Dictionary<string, List<string>> nreAssegnati = new Dictionary<string, List<string>>();
		private readonly object blocco = new object();

		public ServizioRegione(int porta, int durataToken)
		{
			this.durataToken = durataToken;
			dati = XElement.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assistiti.xml"));
			listener.Prefixes.Add("http://127.0.0.1:" + porta + "/");
		}

		public string CartellaRicevuti
		{
			get
			{
				return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "received");
			}
		}

		public void Avvia()
		{
			listener.Start();
			new Thread(() =>
			{
				while (listener.IsListening)
				{
					HttpListenerContext contesto;
					try
					{
						contesto = listener.GetContext();
					}
					catch (HttpListenerException)
					{
						return;
					}
					ThreadPool.QueueUserWorkItem(_ => Gestisci(contesto));
				}
			}) { IsBackground = true }.Start();
		}

		public void Ferma()
		{
			listener.Stop();
		}

		private void Gestisci(HttpListenerContext contesto)
		{
			HttpListenerRequest richiesta = contesto.Request;
			string percorso = richiesta.Url.AbsolutePath.TrimEnd('/');
			string corpo = new StreamReader(richiesta.InputStream, Encoding.UTF8).ReadToEnd();
			int stato = 200;
			string tipo = "text/xml; charset=utf-8";
			string risposta;
			try
			{
				lock (blocco)
				{
					string autorizzazione = richiesta.Headers["Authorization"];
					if (richiesta.HttpMethod == "GET" && percorso.EndsWith("/auth"))
					{
						contesto.Response.Redirect(Autorizza(richiesta.QueryString));
						contesto.Response.Close();
						return;
					}
					if (richiesta.HttpMethod == "POST" && percorso.EndsWith("/token"))
					{
						tipo = "application/json";
						risposta = Token(HttpUtility.ParseQueryString(corpo), ref stato);
					}
					else if (richiesta.HttpMethod == "POST" && percorso.EndsWith("/logout"))
					{
						Sessione sessione = sessioni.FirstOrDefault(s => s.Attiva && s.IdToken == HttpUtility.ParseQueryString(corpo)["id_token_hint"]);
						stato = sessione == null ? 400 : 200;
						risposta = sessione == null ? "sessione sconosciuta" : "sessione " + sessione.Sid + " terminata";
						if (sessione != null)
						{
							sessione.Attiva = false;
						}
					}
					else if ((autorizzazione != null || richiesta.HttpMethod == "GET" || corpo.Contains("<SchedaTSE")) && SessioneDelToken(autorizzazione ?? "") == null)
					{
						stato = 401;
						risposta = "Token non valido";
					}
					else if (richiesta.HttpMethod == "GET")
					{
						risposta = Inadempienze(richiesta.QueryString["paziente"], ref stato);
					}
					else
					{
						risposta = Soap(corpo, ref stato);
					}
				}
			}
			catch (Exception ex)
			{
				stato = 500;
				risposta = Fault(ex.Message);
			}
			byte[] bytes = Encoding.UTF8.GetBytes(risposta);
			contesto.Response.StatusCode = stato;
			contesto.Response.ContentType = tipo;
			contesto.Response.ContentLength64 = bytes.Length;
			contesto.Response.OutputStream.Write(bytes, 0, bytes.Length);
			contesto.Response.Close();
		}

		#region Sign-in

		/// <summary>
		/// No sign-in page and no client check here: each call opens a session for the first medico
		/// in assistiti.xml at once and redirects to whatever redirect_uri it is given, ignoring
		/// client_id, scope and the other parameters. An OpenID Connect provider, by contrast,
		/// authenticates the user first and accepts only a redirect URI registered for the client.
		/// </summary>
		private string Autorizza(System.Collections.Specialized.NameValueCollection parametri)
		{
			Sessione sessione = new Sessione
			{
				Sid = Guid.NewGuid().ToString(),
				Utente = (string)dati.Elements("medico").First().Attribute("cf"),
				Codice = Guid.NewGuid().ToString("N")
			};
			sessioni.Add(sessione);
			return parametri["redirect_uri"] + "?code=" + sessione.Codice + "&state=" + HttpUtility.UrlEncode(parametri["state"]);
		}

		/// <summary>
		/// The token endpoint checks neither client credentials nor redirect_uri, whereas OAuth 2.0
		/// requires the redirect_uri to match the one sent with the authorization request. Any
		/// grant_type other than authorization_code or refresh_token ends as invalid_grant with
		/// 400, where OAuth 2.0 names that case unsupported_grant_type.
		/// </summary>
		private string Token(System.Collections.Specialized.NameValueCollection parametri, ref int stato)
		{
			Sessione sessione = null;
			if (parametri["grant_type"] == "authorization_code" && !string.IsNullOrEmpty(parametri["code"]))
			{
				sessione = sessioni.FirstOrDefault(s => s.Attiva && s.Codice == parametri["code"]);
				if (sessione != null)
				{
					sessione.Codice = null;
				}
			}
			else if (parametri["grant_type"] == "refresh_token" && !string.IsNullOrEmpty(parametri["refresh_token"]))
			{
				sessione = sessioni.FirstOrDefault(s => s.Attiva && s.RefreshToken == parametri["refresh_token"]);
			}
			if (sessione == null)
			{
				stato = 400;
				return "{\"error\":\"invalid_grant\"}";
			}
			long adesso = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			string claims = "{\"preferred_username\":\"" + sessione.Utente + "\",\"auth_type\":\"SPID\",\"auth_level\":\"2\",\"auth_time\":" + adesso
				+ ",\"sid\":\"" + sessione.Sid + "\",\"jti\":\"" + Guid.NewGuid() + "\",\"exp\":" + (adesso + durataToken) + "}";
			sessione.AccessToken = Base64Url("{\"alg\":\"none\",\"typ\":\"JWT\"}") + "." + Base64Url(claims) + ".";
			sessione.RefreshToken = Guid.NewGuid().ToString("N");
			sessione.IdToken = Base64Url("{\"alg\":\"none\",\"typ\":\"JWT\"}") + "." + Base64Url("{\"sid\":\"" + sessione.Sid + "\",\"jti\":\"" + Guid.NewGuid() + "\"}") + ".";
			return "{\"access_token\":\"" + sessione.AccessToken + "\",\"refresh_token\":\"" + sessione.RefreshToken + "\",\"id_token\":\"" + sessione.IdToken
				+ "\",\"token_type\":\"Bearer\",\"expires_in\":" + durataToken + "}";
		}

		private Sessione SessioneDelToken(string autorizzazione)
		{
			string token = autorizzazione.StartsWith("Bearer ") ? autorizzazione.Substring(7).Trim() : null;
			// The exp claim that Token writes is never checked. An access token is accepted until
			// Token issues a new one for the session or the session is logged out, unlike an OAuth
			// resource server, which refuses a token past its expiry.
			return sessioni.FirstOrDefault(s => s.Attiva && !string.IsNullOrEmpty(token) && s.AccessToken == token);
		}

		private static string Base64Url(string testo)
		{
			return Convert.ToBase64String(Encoding.UTF8.GetBytes(testo)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
		}

		#endregion

		#region Services

		private string Soap(string corpo, ref int stato)
		{
			XElement radice = XElement.Parse(corpo);
			XElement body = radice.Name == soapenv + "Envelope" ? radice.Element(soapenv + "Body") : null;
			XElement messaggio = body != null ? body.Elements().First() : radice;
			switch (messaggio.Name.LocalName)
			{
				case "PRPA_IN201305UV02":
					{
						string medico = (string)messaggio.Element(v3 + "sender").Descendants(v3 + "id").First().Attribute("extension");
						string statoPaziente = (string)Discendente(messaggio, "principalCareProvisionStatusCode").Descendants(v3 + "value").FirstOrDefault()?.Attribute("code");
						return Busta(Hl7("PRPA_IN201306UV02", dati.Elements("assistito")
							.Where(a => (string)a.Attribute("medico") == medico && (string)a.Attribute("stato") == statoPaziente)));
					}
				case "PRPA_IN101305UV02":
					{
						string cf = (string)Discendente(messaggio, "otherIDsScopingOrganization").Element(v3 + "value").Attribute("extension");
						string sesso = (string)Discendente(messaggio, "personAdministrativeGender")?.Element(v3 + "value").Attribute("code");
						return Busta(Hl7("PRPA_IN101306UV02", Persone().Where(p => (string)p.Attribute("cf") == cf && (sesso == null || (string)p.Attribute("sesso") == sesso))));
					}
				case "PRPA_IN101307UV02":
					{
						string id = (string)Discendente(messaggio, "identifiedPersonIdentifier").Element(v3 + "value").Attribute("extension");
						return Busta(Hl7("PRPA_IN101306UV02", Persone().Where(p => (string)p.Attribute("id") == id)));
					}
				case "ConsultaPosizioneTicketRequest":
					{
						string cf = Discendente(messaggio, "CodiceFiscale").Value;
						XElement assistito = Cerca("cf", cf);
						return Busta(new XElement(con + "ConsultaPosizioneTicketResponse",
							new XElement(con + "CodiceFiscale", cf),
							new XElement(con + "Esito", assistito == null ? "Assistito non trovato" : "OK"),
							assistito?.Elements("esenzione").Select(e => new XElement(con + "Esenzione",
								new XElement(con + "Codice", (string)e.Attribute("codice")),
								new XElement(con + "Descrizione", (string)e.Attribute("descrizione"))))));
					}
				case "RichiestaNreReq":
					{
						string cf = Discendente(messaggio, "CodiceFiscale").Value;
						XElement medico = Medico(cf);
						if (medico == null)
						{
							stato = 500;
							return Fault("Medico " + cf + " non abilitato alla richiesta di NRE");
						}
						string codice = NuovoNre(medico, Discendente(messaggio, "TipoRichiestaNre").Value);
						return Busta(new XElement(nre + "RichiestaNreRes", new XAttribute(XNamespace.Xmlns + "nre", nre),
							new XElement(nre + "IdMessaggio", Discendente(messaggio, "IdMessaggio").Value),
							new XElement(nre + "Esito", "OK"),
							new XElement(nre + "Nre", codice)));
					}
				case "QueryNreReqFNRE":
					{
						string cf = Discendente(messaggio, "CodiceFiscale").Value;
						if (Medico(cf) == null)
						{
							stato = 500;
							return Fault("Medico " + cf + " sconosciuto");
						}
						List<string> assegnati;
						nreAssegnati.TryGetValue(cf, out assegnati);
						return Busta(new XElement(nre + "QueryNreResFNRE", new XAttribute(XNamespace.Xmlns + "sisrt-nre", nre),
							(assegnati ?? new List<string>()).Select(n => new XElement(nre + "NreDisponibileAss", n))));
					}
				case "EventoClinico":
					return EventoClinico(messaggio, corpo, ref stato);
				case "SchedaTSE":
					{
						string cf = (string)messaggio.Element("cod_fiscale_assistito");
						if (Cerca("cf", cf) == null)
						{
							stato = 500;
							return Fault("Assistito " + cf + " sconosciuto");
						}
						return Ricevuta("Scheda di valutazione sanitaria", cf, null, Salva("SchedaTSE_" + cf, corpo));
					}
			}
			stato = 500;
			return Fault("Servizio sconosciuto: " + messaggio.Name.LocalName);
		}

		private string EventoClinico(XElement evento, string corpo, ref int stato)
		{
			string rfc = Discendente(evento, "RFC").Value;
			XElement contenuto = evento.Element(generic + "Corpo").Elements().FirstOrDefault();
			if (rfc == "133")
			{
				string cf = (string)contenuto?.Descendants(v3 + "patientRole").Elements(v3 + "id").FirstOrDefault(i => (string)i.Attribute("root") == "2.16.840.1.113883.2.9.4.3.2")?.Attribute("extension");
				if (Cerca("cf", cf) == null)
				{
					stato = 500;
					return Fault("Patient summary di un assistito sconosciuto: " + cf);
				}
				return Ricevuta("Patient summary", cf, null, Salva("RFC133_" + cf, corpo));
			}
			if (rfc == "194")
			{
				string paziente = Discendente(contenuto, "Paziente").Value;
				if (Cerca("id", paziente) == null)
				{
					stato = 500;
					return Fault("Flusso 59bis di un assistito sconosciuto: " + paziente);
				}
				string chiave = string.Join("-", Discendente(contenuto, "Ric_key").Elements().Select(e => e.Value));
				return Ricevuta("Flusso 59bis", paziente, chiave, Salva("RFC194_" + chiave, corpo));
			}
			if (rfc == "251")
			{
				string id = Discendente(contenuto, "Assistito").Value;
				XElement assistito = Cerca("id", id);
				if (assistito == null)
				{
					stato = 500;
					return Fault("Assistito " + id + " sconosciuto");
				}
				return Busta(new XElement(tns + "SISPCVacResponse", new XAttribute(XNamespace.Xmlns + "tns", tns),
					new XElement(tns + "Assistito", id),
					assistito.Elements("vaccinazione").Select(v => new XElement(tns + "Vaccinazione",
						new XElement(tns + "Data", (string)v.Attribute("data")),
						new XElement(tns + "Codice", (string)v.Attribute("codice")),
						new XElement(tns + "Descrizione", (string)v.Attribute("descrizione"))))));
			}
			stato = 500;
			return Fault("RFC " + rfc + " non gestita");
		}

		/// <summary>
		/// The health record service: the patient's (regional id) vaccination non-compliances.
		/// </summary>
		private string Inadempienze(string paziente, ref int stato)
		{
			XElement assistito = Cerca("id", paziente);
			if (assistito == null)
			{
				stato = 404;
				return "Assistito " + paziente + " sconosciuto";
			}
			return new XElement("Inadempienze", new XAttribute("paziente", paziente), assistito.Elements("inadempienza")).ToString();
		}

		/// <summary>
		/// Region (3), grouping (2), type (1), package (5 for type 2, else 4), then the doctor's own
		/// progressive number.
		/// </summary>
		private string NuovoNre(XElement medico, string tipoRichiesta)
		{
			string cf = (string)medico.Attribute("cf");
			if (!nreAssegnati.ContainsKey(cf))
			{
				nreAssegnati[cf] = new List<string>();
			}
			string tipo = tipoRichiesta.Substring(tipoRichiesta.Length - 1);
			string pacchetto = (dati.Elements("medico").ToList().IndexOf(medico) + 1).ToString().PadLeft(tipo == "2" ? 5 : 4, '0');
			string codice = "090" + "01" + tipo + pacchetto + (nreAssegnati[cf].Count + 1).ToString("D5");
			nreAssegnati[cf].Add(codice);
			return codice;
		}

		#endregion

		#region Helpers

		private IEnumerable<XElement> Persone()
		{
			return dati.Elements("assistito").Concat(dati.Elements("medico"));
		}

		private XElement Cerca(string attributo, string valore)
		{
			return Persone().FirstOrDefault(p => !string.IsNullOrEmpty(valore) && (string)p.Attribute(attributo) == valore);
		}

		private XElement Medico(string cf)
		{
			return dati.Elements("medico").FirstOrDefault(m => (string)m.Attribute("cf") == cf);
		}

		private static XElement Discendente(XElement elemento, string nome)
		{
			return elemento?.Descendants().FirstOrDefault(e => e.Name.LocalName == nome);
		}

		private static XElement Hl7(string interazione, IEnumerable<XElement> persone)
		{
			return new XElement(v3 + interazione, new XAttribute("ITSVersion", "XML_1.0"),
				new XElement(v3 + "interactionId", new XAttribute("root", "2.16.840.1.113883.1.6"), new XAttribute("extension", interazione)),
				new XElement(v3 + "controlActProcess", new XAttribute("classCode", "CACT"), new XAttribute("moodCode", "EVN"),
					persone.Select(p => new XElement(v3 + "subject", new XAttribute("typeCode", "SUBJ"),
						new XElement(v3 + "registrationEvent",
							new XElement(v3 + "statusCode", new XAttribute("code", (string)p.Attribute("stato") ?? "active")),
							new XElement(v3 + "subject1",
								new XElement(v3 + "identifiedPerson",
									new XElement(v3 + "id", new XAttribute("root", "2.16.840.1.113883.2.9.2.90.4.1"), new XAttribute("extension", (string)p.Attribute("id"))),
									new XElement(v3 + "id", new XAttribute("root", "2.16.840.1.113883.2.9.4.3.2"), new XAttribute("extension", (string)p.Attribute("cf"))),
									new XElement(v3 + "name", new XElement(v3 + "family", (string)p.Attribute("cognome")), new XElement(v3 + "given", (string)p.Attribute("nome"))),
									new XElement(v3 + "administrativeGenderCode", new XAttribute("code", (string)p.Attribute("sesso"))))))))));
		}

		private static string Busta(XElement contenuto)
		{
			return new XElement(soapenv + "Envelope", new XAttribute(XNamespace.Xmlns + "soapenv", soapenv), new XElement(soapenv + "Body", contenuto)).ToString();
		}

		private static string Fault(string messaggio)
		{
			return Busta(new XElement(soapenv + "Fault", new XElement("faultcode", "soapenv:Server"), new XElement("faultstring", messaggio)));
		}

		private string Salva(string nome, string corpo)
		{
			Directory.CreateDirectory(CartellaRicevuti);
			string file = nome + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".xml";
			File.WriteAllText(Path.Combine(CartellaRicevuti, file), corpo);
			return file;
		}

		private static string Ricevuta(string cosa, string paziente, string chiave, string file)
		{
			return Busta(new XElement(generic + "Ricevuta",
				new XElement(generic + "Esito", "OK"),
				new XElement(generic + "Ricevuto", cosa),
				new XElement(generic + "Paziente", paziente),
				chiave == null ? null : new XElement(generic + "Chiave", chiave),
				new XElement(generic + "File", file)));
		}

		#endregion
	}
}
