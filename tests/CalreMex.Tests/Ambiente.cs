using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Millennium.Security;
using Regione;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalreMex.Tests
{
	/// <summary>
	/// What every test stands on, set up once: the regional stand-in on a free loopback port (access
	/// tokens living 2 seconds), the host's settings pointing at it, a test certificate in
	/// CurrentUser\My, and the host's notification handler handing events to the current ArpaHelper.
	/// </summary>
	public static class Ambiente
	{
		public const string Medico = "TSTMDC80A01H501X";
		public static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;
		public static readonly string Url;
		public static readonly ServizioRegione Regione;
		private static readonly X509Certificate2 Certificato = new X509Certificate2(Convert.FromBase64String("MIICFDCCAX2gAwIBAgIUEYkNYK9STmaydvMNOhRCLlHYGE4wDQYJKoZIhvcNAQELBQAwGzEZMBcGA1UEAwwQVFNUTURDODBBMDFINTAxWDAgFw0yNjEyMTMxNDIzNDlaGA8yMTI2MTExOTE0MjM0OVowGzEZMBcGA1UEAwwQVFNUTURDODBBMDFINTAxWDCBnzANBgkqhkiG9w0BAQEFAAOBjQAwgYkCgYEA8+CsCtZVnLRHf4mHxOxsFHWCcEzmU5+54nS8vO3bDBUWkke3y7D1OV53s9QmKtOJ5lQKvQz32Ww4a5G/c4OTsXmxSze+qSJzqOAQ9rBXLMr+fwjb63mpsk4uFN8ezmWwZW728T7lxs8ngzPe9XLhQGve02rVdn6g5HUNACuqMqsCAwEAAaNTMFEwHQYDVR0OBBYEFKyzntqOnlBJdzjUVfcdH5ClrVsVMB8GA1UdIwQYMBaAFKyzntqOnlBJdzjUVfcdH5ClrVsVMA8GA1UdEwEB/wQFMAMBAf8wDQYJKoZIhvcNAQELBQADgYEAvlVPBd23HDRV0e95qnBjG4fE65qo9n66WDO7xExdUqqi0nHF8BJm3jXaLKsae5GTS6CcPYBqyNsnJHdtaMO/rQ9wd6jSaqqeTlsGYjfrMJ+OK5tMeHvk88ufGpE9OCbMNY8zoNtEpUXOVdAyn1zZ/RzJPJcrTVn+5dXOmetMtvc="));
		public static ArpaHelper Arpa;

		static Ambiente()
		{
			// Under Mono in xunit's test domain, the system.data section loses App.config's provider
			// after the first sign-in; read the providers now, while they are whole (they are kept).
			DbProviderFactories.GetFactoryClasses();
			TcpListener libero = new TcpListener(IPAddress.Loopback, 0);
			libero.Start();
			int porta = ((IPEndPoint)libero.LocalEndpoint).Port;
			libero.Stop();
			Url = "http://127.0.0.1:" + porta + "/";
			Regione = new ServizioRegione(porta, 2);
			Regione.Avvia();
			Impostazioni("", "");
			X509Store store = new X509Store("my", StoreLocation.CurrentUser);
			store.Open(OpenFlags.ReadWrite);
			store.Add(Certificato);
			store.Close();
			Utility.PdsNotificationHelper.Register((evento, dati, custom) => Arpa?.Notification(evento, dati, custom));
		}

		/// <summary>
		/// Writes the host's settings: the sample pointed at the stand-in, with one text replaced.
		/// </summary>
		public static void Impostazioni(string da, string a)
		{
			string testo = File.ReadAllText(Path.Combine(Base, "millewin.sample.ini")).Replace("http://127.0.0.1:8089/", Url);
			File.WriteAllText(Path.Combine(Base, "millewin.ini"), da == "" ? testo : testo.Replace(da, a));
		}

		/// <summary>
		/// Plays the user at the PIN dialog: types the PIN and presses OK once the dialog shows.
		/// </summary>
		public static T ConPin<T>(string pin, Func<T> azione)
		{
			using (Timer timer = new Timer { Interval = 100 })
			{
				timer.Tick += (s, e) =>
				{
					frmPIN dialogo = Application.OpenForms.OfType<frmPIN>().FirstOrDefault();
					if (dialogo != null)
					{
						timer.Stop();
						dialogo.Controls.OfType<TextBox>().First().Text = pin;
						((Button)dialogo.AcceptButton).PerformClick();
					}
				};
				timer.Start();
				return azione();
			}
		}

		/// <summary>
		/// Plays the browser: signs a new ArpaHelper in through LOGIN and the stand-in's redirect to
		/// CALLBACK, and makes it the current one.
		/// </summary>
		public static string Accedi()
		{
			Arpa = new ArpaHelper();
			Arpa.Notification("TORNERIX_CALLBACK", Callback(Redirect(Arpa.Notification("TORNERIX_LOGIN", "", ""))), "");
			return Arpa.Notification("TORNERIX_TOKEN", "", "");
		}

		/// <summary>
		/// Where the sign-in service sends the browser back, with its code and the state.
		/// </summary>
		public static string Redirect(string login)
		{
			HttpWebRequest richiesta = (HttpWebRequest)WebRequest.Create(login);
			richiesta.AllowAutoRedirect = false;
			using (WebResponse risposta = richiesta.GetResponse())
			{
				return risposta.Headers["Location"];
			}
		}

		public static string Callback(string url)
		{
			return "<arpa><url>" + Convert.ToBase64String(Encoding.UTF8.GetBytes(url)) + "</url></arpa>";
		}

		/// <summary>
		/// The requests that TornerixManager logged, encrypted, for a doctor and service.
		/// </summary>
		public static List<string> Richieste(string cfMedico, string servizio)
		{
			string file = Path.Combine(Base, "log", "TORNERIX", cfMedico + "_" + servizio + ".log");
			return !File.Exists(file) ? new List<string>() : Regex.Matches(File.ReadAllText(file), "REQUEST\n(.+)\n").Cast<Match>()
				.Select(m => Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(m.Groups[1].Value), null, DataProtectionScope.CurrentUser))).ToList();
		}

		public static void PulisciCarta(string cfMedico)
		{
			TornerixManager tm = new TornerixManager();
			tm.ClearCertificate(cfMedico);
			tm.ClearPinFromFile(cfMedico);
		}
	}
}
