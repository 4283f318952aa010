/*
 * Checks the 59bis flow through Tornerix59BisSender.send. The constructor points the
 * url_anagrafiche and url_flussi59bis registry values under HKLM at the local regional service,
 * and writes a forced InviaFlussi59Bis response. Dispose puts back the values read when the
 * instance was built, and deletes those that did not exist. Messages are checked by decrypting the
 * FLUSSI59BIS request log and keeping only the entries this send added.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Beans;
using LACN;
using Microsoft.Win32;
using Millennium.Millewin.Contract;
using Xunit;

namespace CalreMex.Tests
{
	/// <summary>
	/// 59bis records through Tornerix59BisSender.send: the registry service is the stand-in (set in
	/// the registry, as the host does), the final send goes to the stand-in too, or answers from the
	/// host's forced response.
	/// </summary>
	public class Tornerix59BisSenderTests : IDisposable
	{
		private const string Percorso = @"SOFTWARE\Millennium-Dedalus\mw_gate\TORNERIX";
		private static readonly string[] Indirizzi = { "url_anagrafiche", "url_flussi59bis" };
		/// <summary>
		/// This runs at field initialisation, before the constructor overwrites the values, so
		/// Dispose can restore the machine's own ones. xunit builds a new instance per test, so
		/// they are captured and restored around every test.
		/// </summary>
		private readonly object[] precedenti = Indirizzi.Select(nome => Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + Percorso, nome, null)).ToArray();

		public Tornerix59BisSenderTests()
		{
			Ambiente.Impostazioni("", "");
			Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + Percorso, "url_anagrafiche", Ambiente.Url + "anagrafica");
			Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + Percorso, "url_flussi59bis", Ambiente.Url + "flussi59bis");
			Directory.CreateDirectory(Path.Combine(Ambiente.Base, "debug", "forced"));
			// With this file present, the final send answers with this receipt instead of reaching
			// the service. The test that needs real delivery deletes it.
			File.WriteAllText(Path.Combine(Ambiente.Base, "debug", "forced", "Tornerix_InviaFlussi59Bis.xml"), "<Ricevuta/>");
		}

		public void Dispose()
		{
			using (RegistryKey chiave = Registry.LocalMachine.CreateSubKey(Percorso))
			{
				for (int i = 0; i < Indirizzi.Length; i++)
				{
					if (precedenti[i] == null)
					{
						chiave.DeleteValue(Indirizzi[i], false);
					}
					else
					{
						chiave.SetValue(Indirizzi[i], precedenti[i]);
					}
				}
			}
		}

		/// <summary>
		/// Sends and returns the messages the sender built, as the FLUSSI59BIS request log holds them.
		/// </summary>
		private static List<string> Invia(string cfMedico, params Assistito59Bis[] pazienti)
		{
			// The log file keeps growing across tests and runs. Counting first and then calling
			// Skip(prima) returns only this send's messages.
			int prima = Ambiente.Richieste(cfMedico, "FLUSSI59BIS").Count;
			new Tornerix59BisSender().send(pazienti.ToList(), new User { CodiceFiscale = cfMedico }, new MillewinHost());
			return Ambiente.Richieste(cfMedico, "FLUSSI59BIS").Skip(prima).ToList();
		}

		[Fact]
		public void UnMessaggioPerVisitaRicoveroEPpip()
		{
			DateTime giorno = new DateTime(2026, 11, 3, 9, 0, 0);
			Assistito59Bis paziente = new Assistito59Bis { CodiceFiscale = "RSSMRA70A01H501U" };
			// One visit per Tipologia value, each an hour after the previous one. Together with
			// one stay and two PPIP codes, this yields the messages checked below.
			paziente.Visite.AddRange(Enum.GetValues(typeof(Tipologia)).Cast<Tipologia>().Select((t, i) => new Visita { DataEffettuazione = giorno.AddHours(i), Tipologia = t }));
			paziente.Ricoveri.Add(new Ricovero { DataEffettuazione = giorno });
			paziente.Ppips.Add(new PPIP { DataEffettuazione = giorno, Codice = "0000001" });
			paziente.Ppips.Add(new PPIP { DataEffettuazione = giorno, Codice = "0000019" });

			File.Delete(Path.Combine(Ambiente.Base, "debug", "forced", "Tornerix_InviaFlussi59Bis.xml"));
			// Without the forced file, the send reaches the service. Its received folder must then
			// grow by exactly one RFC194 file for each logged message.
			int ricevuti = Directory.CreateDirectory(Ambiente.Regione.CartellaRicevuti).GetFiles("RFC194_*").Length;
			List<string> inviati = Invia(Ambiente.Medico, paziente);
			Assert.Equal(ricevuti + inviati.Count, Directory.GetFiles(Ambiente.Regione.CartellaRicevuti, "RFC194_*").Length);
			// Every message must carry its own Progressivo.
			Assert.Equal(inviati.Count, inviati.Select(m => Regex.Match(m, "<sisrtacn:Progressivo>(\\d+)<").Groups[1].Value).Distinct().Count());
			// The sequence is fixed. A change in the order in which send builds messages, or in
			// the code each item gets, breaks this check.
			Assert.Equal(new[] { "103421", "103415", "103415", "103422", "103414", "103413", "103417", "102109" },
				inviati.Select(m => Regex.Match(m, "<sisrtacn:(?:VISITE|ACCESSI|PPIP)>(\\d+)").Groups[1].Value));
			// Only fiscal codes are passed in. The doctor's and patient's regional ids in each
			// message therefore come from lookups against the service.
			Assert.All(inviati, m => Assert.Contains("<sisrtacn:MedicoInviante>MMG00001</sisrtacn:MedicoInviante><sisrtacn:Progressivo>", m));
			Assert.All(inviati, m => Assert.Contains("<sisrtacn:Paziente>ASS10001</sisrtacn:Paziente>", m));
		}

		[Fact]
		public void IdPrivatoDelGestionaleEMedicoSconosciuto()
		{
			// Adds ESA77=PRIV77 under [medtrack] in millewin.ini. A patient whose IdEsa is ESA77
			// is then sent with PRIV77 as its id.
			Ambiente.Impostazioni("[medtrack]", "[medtrack]\nESA77=PRIV77");
			Assistito59Bis paziente = new Assistito59Bis { CodiceFiscale = "NNNNNN00N00N000N", IdMw = new IdMw { IdEsa = "ESA77" } };
			paziente.Ricoveri.Add(new Ricovero { DataEffettuazione = DateTime.Today });
			// This patient has no fiscal code. Single() requires that it produces no message.
			Assistito59Bis senzaCodice = new Assistito59Bis();
			senzaCodice.Ricoveri.Add(new Ricovero { DataEffettuazione = DateTime.Today });
			Assert.Contains("<sisrtacn:Paziente>PRIV77</sisrtacn:Paziente>", Invia(Ambiente.Medico, paziente, senzaCodice).Single());

			// ConPin types a PIN if the card dialog opens, so the test cannot hang on it. A doctor
			// the service cannot resolve fails with this exact message.
			Exception errore = Assert.ThrowsAny<Exception>(() => Ambiente.ConPin("12345", () => Invia("XXXXXX00X00X000X")));
			Assert.Equal("Impossibile determinare l'id regionale del medico", errore.Message);
		}
	}
}
