// Stand-in for the host practice software's DAO.Millewin library: its settings (read from
// millewin.ini), its debug request/response log, its forced-response files and its log helpers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DAO.Millewin
{
	public class ManagerProxy
	{
		private static readonly ManagerProxy _instance = new ManagerProxy();

		public static ManagerProxy getInstance()
		{
			return _instance;
		}

		public PropertiesManager PropertiesManager { get; } = new PropertiesManager();
		public DebugLogManager DebugLogManager { get; } = new DebugLogManager();
		public DebugMessageManager DebugMessageManager { get; } = new DebugMessageManager();

		/// <summary>
		/// The debug folder of the base directory, where request/response logs and forced responses live.
		/// </summary>
		internal static string CartellaDebug
		{
			get
			{
				return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "debug");
			}
		}
	}

	/// <summary>
	/// The host's settings: millewin.ini in the base directory, read at every call, sections and keys
	/// compared without case.
	/// </summary>
	public class PropertiesManager
	{
		public object getResourceForRegion(string sezione, string chiave, object predefinito)
		{
			return LeggiValore(sezione, chiave) ?? predefinito;
		}

		public object getResourceForNation(string sezione, string chiave)
		{
			return LeggiValore(sezione, chiave);
		}

		internal static string LeggiValore(string sezione, string chiave)
		{
			string fileIni = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "millewin.ini");
			if (!File.Exists(fileIni))
			{
				return null;
			}
			string sezioneCorrente = null;
			foreach (string riga in File.ReadAllLines(fileIni).Select(r => r.Trim()))
			{
				if (riga.StartsWith("[") && riga.EndsWith("]"))
				{
					sezioneCorrente = riga.Substring(1, riga.Length - 2);
				}
				else if (string.Equals(sezioneCorrente, sezione, StringComparison.OrdinalIgnoreCase) && riga.Contains("=") && !riga.StartsWith(";"))
				{
					int uguale = riga.IndexOf('=');
					if (string.Equals(riga.Substring(0, uguale).Trim(), chiave, StringComparison.OrdinalIgnoreCase))
					{
						return riga.Substring(uguale + 1).Trim();
					}
				}
			}
			return null;
		}
	}

	/// <summary>
	/// Writes each request and response to debug/module_method_request|response.ext; with sovrascrivi
	/// false the text is appended.
	/// </summary>
	public class DebugLogManager
	{
		public void LogRequest(string testo, string modulo, string metodo, string estensione, bool sovrascrivi = true)
		{
			Scrivi(testo, modulo + "_" + metodo + "_request" + estensione, sovrascrivi);
		}

		public void LogResponse(string testo, string modulo, string metodo, string estensione, bool sovrascrivi = true)
		{
			Scrivi(testo, modulo + "_" + metodo + "_response" + estensione, sovrascrivi);
		}

		private static void Scrivi(string testo, string nomeFile, bool sovrascrivi)
		{
			Directory.CreateDirectory(ManagerProxy.CartellaDebug);
			string percorso = Path.Combine(ManagerProxy.CartellaDebug, nomeFile);
			if (sovrascrivi)
			{
				File.WriteAllText(percorso, testo);
			}
			else
			{
				File.AppendAllText(percorso, testo + Environment.NewLine);
			}
		}
	}

	/// <summary>
	/// A forced response is a file debug/forced/module_method.xml (debug/forced/module.xml for an
	/// empty method): when present, its content stands in for the service's answer.
	/// </summary>
	public class DebugMessageManager
	{
		public string GetForcedExchangeFile(string modulo, string metodo)
		{
			string nome = string.Join("_", new[] { modulo, metodo }.Where(p => !string.IsNullOrEmpty(p))) + ".xml";
			string percorso = Path.Combine(Path.Combine(ManagerProxy.CartellaDebug, "forced"), nome);
			return File.Exists(percorso) ? File.ReadAllText(percorso) : null;
		}
	}

	/// <summary>
	/// Log functions in the host's style: one appends a line to a file, the other names the file
	/// (log/name.log in the base directory).
	/// </summary>
	public static class DaoTools
	{
		public static Action<string, string> GetLogFunction(string nome)
		{
			return (file, testo) =>
			{
				Directory.CreateDirectory(Path.GetDirectoryName(file));
				File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + nome + "] " + testo + Environment.NewLine);
			};
		}

		public static Func<string> GetLogFileFunction(string nome)
		{
			return () => Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log"), nome + ".log");
		}
	}
}
