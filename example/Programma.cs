// A short host example: it plays the practice software's part and no more. It creates CalreMex's
// classes once, registers ArpaHelper for notification events, catches the sign-in redirect, and
// calls the rest by name, one call a line from standard input: object member arguments...
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Serialization;
using Beans;
using CalreMex;
using LACN;
using Millennium.Millewin.Contract;

namespace Esempio
{
	public static class Programma
	{
		public static void Main()
		{
			ICalreMex calre = new TornerixManager();
			ArpaHelper arpa = new ArpaHelper();
			Utility.PdsNotificationHelper.Register(arpa.Notification);
			Dictionary<string, object> oggetti = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
			{
				{ "TornerixManager", calre },
				{ "ArpaHelper", arpa },
				{ "Tornerix59BisSender", new Tornerix59BisSender() },
				{ "HistoryManager", new HistoryManager(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "history.db")) }
			};
			AscoltaRedirect(arpa);

			Console.WriteLine("Oggetti: " + string.Join(", ", oggetti.Keys) + ". Una chiamata a riga: oggetto membro argomenti...");
			Console.Write("> ");
			string riga;
			while ((riga = Console.ReadLine()) != null)
			{
				List<string> parti = Regex.Matches(riga, "\"([^\"]*)\"|(\\S+)").Cast<Match>()
					.Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
				if (parti.Count >= 2)
				{
					try
					{
						Stampa(Esegui(oggetti[parti[0]], parti[1], parti.Skip(2).ToArray()));
					}
					catch (Exception ex)
					{
						Console.WriteLine("Errore: " + (ex is TargetInvocationException ? ex.InnerException : ex).Message);
					}
				}
				Console.Write("> ");
			}
		}

		/// <summary>
		/// As the host does: the redirected URL goes to ArpaHelper as TORNERIX_CALLBACK, and the page
		/// says whether sign-in went through.
		/// </summary>
		private static void AscoltaRedirect(ArpaHelper arpa)
		{
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add(new Uri(arpa.GetRedirectUri()).GetLeftPart(UriPartial.Authority) + "/");
			listener.Start();
			new Thread(() =>
			{
				while (true)
				{
					HttpListenerContext contesto = listener.GetContext();
					string esito;
					try
					{
						string url = Convert.ToBase64String(Encoding.UTF8.GetBytes(contesto.Request.Url.ToString()));
						arpa.Notification("TORNERIX_CALLBACK", "<arpa><url>" + url + "</url></arpa>", "");
						esito = string.IsNullOrEmpty(arpa.Notification("TORNERIX_TOKEN", "", "")) ? "Accesso non riuscito." : "Accesso eseguito.";
					}
					catch (Exception ex)
					{
						esito = "Accesso non riuscito: " + ex.Message;
					}
					Console.WriteLine(esito);
					byte[] pagina = Encoding.UTF8.GetBytes("<html><body><p>" + WebUtility.HtmlEncode(esito) + "</p></body></html>");
					contesto.Response.ContentType = "text/html; charset=utf-8";
					contesto.Response.OutputStream.Write(pagina, 0, pagina.Length);
					contesto.Response.Close();
				}
			}) { IsBackground = true }.Start();
		}

		/// <summary>
		/// Binds the member by name and argument count, as script clients do; the IMillewin that
		/// Tornerix59BisSender.send takes is the host's own and is not typed.
		/// </summary>
		private static object Esegui(object oggetto, string membro, string[] argomenti)
		{
			PropertyInfo proprieta = oggetto.GetType().GetProperty(membro, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
			if (proprieta != null)
			{
				if (argomenti.Length == 0)
				{
					return proprieta.GetValue(oggetto);
				}
				proprieta.SetValue(oggetto, Converti(argomenti[0], proprieta.PropertyType));
				return "OK";
			}
			MethodInfo metodo = oggetto.GetType().GetMethods().FirstOrDefault(m => m.Name.Equals(membro, StringComparison.OrdinalIgnoreCase)
				&& !m.GetParameters().Any(p => p.IsOut) && m.GetParameters().Count(p => p.ParameterType != typeof(IMillewin)) == argomenti.Length);
			if (metodo == null)
			{
				throw new MissingMemberException(oggetto.GetType().Name + " non ha " + membro + " con " + argomenti.Length + " argomenti");
			}
			Queue<string> coda = new Queue<string>(argomenti);
			object[] valori = metodo.GetParameters()
				.Select(p => p.ParameterType == typeof(IMillewin) ? new MillewinHost() : Converti(coda.Dequeue(), p.ParameterType)).ToArray();
			object risultato = metodo.Invoke(oggetto, valori);
			return metodo.ReturnType == typeof(void) ? "OK" : risultato;
		}

		/// <summary>
		/// null is null, an empty text is an open date; patients are read from an XML file of
		/// Assistito59Bis, a user from the doctor's fiscal code.
		/// </summary>
		private static object Converti(string testo, Type tipo)
		{
			Type tipoBase = Nullable.GetUnderlyingType(tipo) ?? tipo;
			if (testo == "null" || (testo == "" && tipoBase != tipo))
			{
				return null;
			}
			if (tipo == typeof(List<Assistito59Bis>))
			{
				using (Stream file = File.OpenRead(testo))
				{
					return new XmlSerializer(tipo).Deserialize(file);
				}
			}
			if (tipo == typeof(User))
			{
				return new User { CodiceFiscale = testo };
			}
			return tipoBase.IsEnum ? Enum.Parse(tipoBase, testo, true) : Convert.ChangeType(testo, tipoBase, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Text as it is, a list one item a line, an object as its properties.
		/// </summary>
		private static void Stampa(object risultato)
		{
			IEnumerable elenco = risultato as IEnumerable;
			foreach (object voce in risultato is string || elenco == null ? new[] { risultato } : elenco.Cast<object>())
			{
				bool semplice = voce == null || voce is string || voce.GetType().IsPrimitive;
				Console.WriteLine(semplice ? voce : string.Join(" ", voce.GetType().GetProperties().Select(p => p.Name + "=" + p.GetValue(voce))));
			}
		}
	}
}
