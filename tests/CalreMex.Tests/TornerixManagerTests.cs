/*
 * Runs TornerixManager's ICalreMex operations against the local regional service at Ambiente.Url.
 * The constructor resets millewin.ini before every test. Card presence follows carta_inserita in
 * that file, so tests rewrite it to simulate a missing card. Sent requests are checked by
 * decrypting the manager's request log for each doctor and service. Some operations work with the
 * card certificate and a PIN, others with the regional access token that Ambiente.Accedi obtains.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Millennium.Security;
using Xunit;

namespace CalreMex.Tests
{
	/// <summary>
	/// The ICalreMex jobs, through TornerixManager against the regional stand-in.
	/// </summary>
	public class TornerixManagerTests
	{
		private const string Medico = Ambiente.Medico;
		private const string Paziente = "RSSMRA70A01H501U";
		private readonly string Url = Ambiente.Url;
		private readonly ICalreMex calre = new TornerixManager();

		public TornerixManagerTests()
		{
			Ambiente.Impostazioni("", "");
		}

		[Fact]
		public void LettoriECarta()
		{
			// With the sample settings, two readers and an inserted card are reported. Switching
			// carta_inserita to no must alone make CardPresent false.
			Assert.Equal(2, calre.ContaLettori);
			Assert.True(calre.CardPresent);
			Ambiente.Impostazioni("carta_inserita=si", "carta_inserita=no");
			Assert.False(calre.CardPresent);
		}

		[Fact]
		public void GetCertificateSalvaSerialeEPinPerLaVoltaDopo()
		{
			string cf = "BNCLCU75B02D612K";
			// Stored certificate and PIN are cleared first, so the call with true has to show the
			// PIN dialog, which ConPin answers.
			Ambiente.PulisciCarta(cf);
			string carta = Ambiente.ConPin("12345", () => calre.GetCertificate(cf, true));
			CardData letta = new TornerixManager().Deserialize(carta);
			// The returned text deserializes to the certificate's serial number and the PIN that
			// was typed.
			Assert.Equal(CertificateManager.GetCertificateWithGui().GetSerialNumberString(), letta.Id);
			Assert.Equal("12345", letta.Pin);
			// A new manager with false returns the same text without any dialog, from what the
			// first call saved.
			Assert.Equal(carta, new TornerixManager().GetCertificate(cf, false));
			((TornerixManager)calre).ClearCertificate(cf);
			// ClearCertificate alone does not lose it: with the PIN file still there, the same
			// text comes back.
			Assert.Equal(carta, calre.GetCertificate(cf, false));
		}

		[Fact]
		public void GetListaPazientiPerStato()
		{
			// An empty date leaves that end of the range open. The Scelto and Revocato lists must
			// be disjoint for these two patients.
			string scelti = calre.GetListaPazienti(Medico, "", "2026-12-31", StatoPazienti.Scelto, Url, false, 10000, null, null, null, null);
			string revocati = calre.GetListaPazienti(Medico, "2020-01-01", "", StatoPazienti.Revocato, Url, false, 10000, null, null, null, null);
			Assert.Contains(Paziente, scelti);
			Assert.DoesNotContain("CLMLSN60D10L219P", scelti);
			Assert.Contains("CLMLSN60D10L219P", revocati);
			Assert.DoesNotContain(Paziente, revocati);
			// The Scelto request, sent first, with an open start.
			string richiesta = Ambiente.Richieste(Medico, "LISTAPAZIENTI").Reverse<string>().ElementAt(1);
			// The open start is sent as nullFlavor NI, and the end date goes without dashes.
			Assert.Contains("<low nullFlavor=\"NI\" />", richiesta);
			Assert.Contains("<high value=\"20261231\" />", richiesta);
		}

		[Fact]
		public void AnagraficaPerCodiceFiscaleEPerId()
		{
			// The lookup also matches on sex: the same fiscal code with F returns no ASS10001
			// record.
			Assert.Contains("extension=\"ASS10001\"", calre.GetAnagraficaPaziente(Medico, Paziente, "M", Url, false, 10000, null, null, null, null));
			Assert.DoesNotContain("ASS10001", calre.GetAnagraficaPaziente(Medico, Paziente, "F", Url, false, 10000, null, null, null, null));
			Assert.Contains(Paziente, calre.GetAnagraficaPazienteById(Medico, "ASS10001", Url, false, 10000, null, null, null));
		}

		[Fact]
		public void AnagraficaConTokenSenzaCarta()
		{
			// A token from Accedi is enough with no card inserted. A token the service never
			// issued gives an HttpException with 401 and the service's message.
			string token = Ambiente.Accedi();
			Ambiente.Impostazioni("carta_inserita=si", "carta_inserita=no");
			Assert.Contains("ASS10001", calre.GetAnagraficaPaziente(Medico, Paziente, null, Url, false, 10000, null, null, null, token));
			HttpException errore = Assert.Throws<HttpException>(() => calre.GetAnagraficaPaziente(Medico, Paziente, null, Url, false, 10000, null, null, null, "non-emesso"));
			Assert.Equal(401, errore.GetHttpCode());
			Assert.Equal("Token non valido", errore.Message);
		}

		[Fact]
		public void EsenzioniENreAssegnati()
		{
			Assert.Contains("<Codice>048</Codice>", calre.GetEsenzioniPaziente(Medico, Paziente, Url, false, 10000, null, null, null, null));
			// The five package fields joined rebuild a full NRE, for example 090+01+1+0001+00001 =
			// 090011000100001. The NRE just issued must match an entry of the assigned list.
			string nre = Regex.Match(calre.GetNre(Medico, "", null, false, 10000, null, null, null, null), "<nre:Nre>(.*)</nre:Nre>").Groups[1].Value;
			Assert.Contains(new TornerixManager().GetListaNreAssegnati(Medico, null, false, 10000, null, null, null, false, null, null, null),
				p => p.CodRegione + p.CodRagPacchetto + p.IdentificativoPacchetto + p.CodPacchetto + p.PrimoNrePacchetto == nre);
			// For a doctor the service does not enable, the SOAP fault comes back as the returned
			// text, not as an exception.
			Assert.Contains("<faultstring>Medico RCCSRA92E50A944Q non abilitato", calre.GetNre("RCCSRA92E50A944Q", "L0", null, false, 10000, null, null, null, null));
		}

		[Fact]
		public void PatientSummaryELibrettoVaccinale()
		{
			// A minimal clinical document that carries only the patient's fiscal code.
			string patsum = "<?xml version=\"1.0\"?><ClinicalDocument xmlns=\"urn:hl7-org:v3\"><recordTarget><patientRole><id root=\"2.16.840.1.113883.2.9.4.3.2\" extension=\"" + Paziente + "\"/></patientRole></recordTarget></ClinicalDocument>";
			string ricevuta = calre.InviaPatientSummary(Medico, patsum, Url, false, 10000, null, null, null);
			Assert.Contains("<Paziente>" + Paziente + "</Paziente>", ricevuta);
			// The receipt names the file the service stored, and that file must carry RFC 133.
			Assert.Contains("<RFC>133</RFC>", File.ReadAllText(Path.Combine(Ambiente.Regione.CartellaRicevuti, Regex.Match(ricevuta, "<File>(.*)</File>").Groups[1].Value)));
			Assert.Contains("COVID-19", calre.GetLibrettoVaccinalePaziente(Medico, "MMG00001", "ASS10001", Url, false, 10000, null, null, null));
		}

		[Fact]
		public void InadempienzeESchedaConAccessoRegionale()
		{
			Ambiente.Accedi();
			// The user goes in as the hex of its UTF-8 bytes, the form GetInadempienzePaziente
			// takes.
			string utente = BitConverter.ToString(Encoding.UTF8.GetBytes("utente.mmg")).Replace("-", "");
			// These two calls take no token argument. They rely on the sign-in that Accedi just
			// made current in Ambiente.Arpa.
			Assert.Contains("Antitetanica", calre.GetInadempienzePaziente(utente, Medico, "MMG00001", Paziente, "ASS10001", "090", "201"));
			string ricevuta = calre.InviaSchedaValutazioneSanitaria("<SchedaTSE><tipo>1</tipo><cod_fiscale_assistito>" + Paziente + "</cod_fiscale_assistito></SchedaTSE>");
			string inviata = File.ReadAllText(Path.Combine(Ambiente.Regione.CartellaRicevuti, Regex.Match(ricevuta, "<File>(.*)</File>").Groups[1].Value));
			// The sent body must list cod_fiscale_assistito before tipo, although the input has
			// them the other way round.
			Assert.Matches("<soapenv:Body>\\s*<SchedaTSE[^>]*>\\s*<cod_fiscale_assistito>" + Paziente + "</cod_fiscale_assistito>\\s*<tipo>1</tipo>", inviata);
			// A root other than SchedaTSE is rejected.
			Assert.ThrowsAny<InvalidOperationException>(() => calre.InviaSchedaValutazioneSanitaria("<Scheda><tipo>1</tipo></Scheda>"));
		}

		[Fact]
		public void CodiceFiscaleCartaEPinMancanti()
		{
			Assert.Equal("Nessun Codice Fiscale Specificato", Assert.ThrowsAny<Exception>(() => calre.GetCertificate("", false)).Message);
			Ambiente.PulisciCarta("FRRGLI85C45F205Z");
			// With stored certificate and PIN cleared, the PIN typed at the dialog is refused with
			// PinException.
			Assert.Throws<PinException>(() => Ambiente.ConPin("99999", () => calre.GetCertificate("FRRGLI85C45F205Z", true)));
			Ambiente.Impostazioni("carta_inserita=si", "carta_inserita=no");
			// With carta_inserita=no, a card-based call fails with this message.
			Assert.Equal("Nessuna carta inserita!", Assert.ThrowsAny<Exception>(() => calre.GetEsenzioniPaziente(Medico, Paziente, Url, false, 10000, null, null, null, null)).Message);
		}

		[Fact]
		public void RispostaForzataSenzaRete()
		{
			string forzata = Path.Combine(Ambiente.Base, "debug", "forced", "Tornerix_GetEsenzioniPaziente.xml");
			Directory.CreateDirectory(Path.GetDirectoryName(forzata));
			File.WriteAllText(forzata, "<forzata/>");
			try
			{
				// Port 1 with a 1000 ms timeout gives no answer. The result can come only from the
				// forced file named after the operation. The finally block deletes it so later
				// tests reach the service.
				Assert.Equal("<forzata/>", calre.GetEsenzioniPaziente(Medico, Paziente, "http://127.0.0.1:1/", false, 1000, null, null, null, null));
			}
			finally
			{
				File.Delete(forzata);
			}
		}

		[Fact]
		public void SpacchettaPacchettiCompletiEParziali()
		{
			// {0} is CodRagPacchetto and {1} is CodPacchetto. The third package fills both with
			// empty text.
			string pacchetto = "<sisrt-nre:CodRegione>090</sisrt-nre:CodRegione><sisrt-nre:CodRagPacchetto>{0}</sisrt-nre:CodRagPacchetto>"
				+ "<sisrt-nre:IdentificativoPacchetto>1</sisrt-nre:IdentificativoPacchetto><sisrt-nre:CodPacchetto>{1}</sisrt-nre:CodPacchetto>";
			string risposta = "<env:Envelope xmlns:env=\"http://schemas.xmlsoap.org/soap/envelope/\"><env:Body><sisrt-nre:QueryNreResTNRE xmlns:sisrt-nre=\"http://www.regione.tornerix.it.org/sisrt/nre\"><sisrt-nre:Pacchetti>"
				+ "<sisrt-nre:Pacchetto><sisrt-nre:PacchettoCompletoNre>" + string.Format(pacchetto, "01", "0001")
				+ "<sisrt-nre:PrimoNrePacchetto>090011000100001</sisrt-nre:PrimoNrePacchetto><sisrt-nre:UltimoNrePacchetto>090011000100050</sisrt-nre:UltimoNrePacchetto></sisrt-nre:PacchettoCompletoNre></sisrt-nre:Pacchetto>"
				+ "<sisrt-nre:Pacchetto><sisrt-nre:PacchettoParzialeNre>" + string.Format(pacchetto, "01", "0002")
				+ "<sisrt-nre:ElencoNrePacchetto><sisrt-nre:Nre>090011000200007</sisrt-nre:Nre><sisrt-nre:Nre>090011000200009</sisrt-nre:Nre></sisrt-nre:ElencoNrePacchetto></sisrt-nre:PacchettoParzialeNre></sisrt-nre:Pacchetto>"
				+ "<sisrt-nre:Pacchetto><sisrt-nre:PacchettoParzialeNre>" + string.Format(pacchetto, "", "")
				+ "<sisrt-nre:ElencoNrePacchetto><sisrt-nre:Nre>090011000300001</sisrt-nre:Nre></sisrt-nre:ElencoNrePacchetto></sisrt-nre:PacchettoParzialeNre></sisrt-nre:Pacchetto>"
				+ "</sisrt-nre:Pacchetti></sisrt-nre:QueryNreResTNRE></env:Body></env:Envelope>";
			var pacchetti = new TornerixManager().InternalUnpackListaNreAssegnati(risposta);
			// The complete package gives one range from the last five digits of its first and last
			// NRE, 00001-00050. The partial one gives one single-NRE entry per listed Nre, 00007
			// and 00009. The package with empty codes yields nothing.
			Assert.Equal(new[] { "090 01 1 0001 00001-00050", "090 01 1 0002 00007-00007", "090 01 1 0002 00009-00009" },
				pacchetti.Select(p => p.CodRegione + " " + p.CodRagPacchetto + " " + p.IdentificativoPacchetto + " " + p.CodPacchetto + " " + p.PrimoNrePacchetto + "-" + p.UltimoNrePacchetto));
		}
	}
}
