// Stand-in for the host maker's logging helpers: Millennium.Log's log4net repositories and
// MilleCommons' log delegate and web-response text.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using log4net;
using log4net.Config;
using log4net.Repository;

namespace Millennium.Log
{
	public static class LoggerManager
	{
		private static readonly object blocco = new object();

		/// <summary>
		/// Creates the repository when missing and (re)configures it from the file at every call.
		/// </summary>
		public static void AddToLogger(string repositoryName, FileInfo fileConfigurazione)
		{
			lock (blocco)
			{
				ILoggerRepository repository = LogManager.GetAllRepositories().FirstOrDefault(r => r.Name == repositoryName)
					?? LogManager.CreateRepository(repositoryName);
				repository.ResetConfiguration();
				XmlConfigurator.Configure(repository, fileConfigurazione);
			}
		}
	}
}

namespace Eu.Dedalus.MilleCommons.Utility
{
	public class DelegateLogHelper
	{
		private readonly Action<string, string> _logFunction;
		private readonly Func<string> _logFileFunction;

		public DelegateLogHelper(Action<string, string> logFunction, Func<string> logFileFunction)
		{
			_logFunction = logFunction;
			_logFileFunction = logFileFunction;
		}

		public void Log(string testo)
		{
			_logFunction(_logFileFunction(), testo);
		}
	}

	public static class WebResponseExtensions
	{
		/// <summary>
		/// The response's status line and headers as text, one header a line (indented when asked),
		/// only the named ones when names are given.
		/// </summary>
		public static string Serialize(this WebResponse response, bool indenta, string[] nomiHeader)
		{
			StringBuilder testo = new StringBuilder();
			HttpWebResponse risposta = response as HttpWebResponse;
			if (risposta != null)
			{
				testo.AppendLine((int)risposta.StatusCode + " " + risposta.StatusDescription);
			}
			foreach (string nome in response.Headers.AllKeys.Where(n => nomiHeader == null || nomiHeader.Contains(n)))
			{
				testo.AppendLine((indenta ? "  " : "") + nome + ": " + response.Headers[nome]);
			}
			return testo.ToString();
		}
	}
}
