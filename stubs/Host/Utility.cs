// Stand-in for the host's Utility and MilleCommons helpers: yes/no settings, hex text, and the
// notification helper through which the host hands events to its registered handlers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Utility
{
	public static class GenericUtils
	{
		public static bool string2logic(string testo)
		{
			return new[] { "yes", "si", "s", "true", "1" }.Contains((testo ?? "").Trim().ToLowerInvariant());
		}
	}

	public static class PdsNotificationHelper
	{
		private static readonly List<Func<string, string, string, string>> gestori = new List<Func<string, string, string, string>>();

		/// <summary>
		/// The host's part: registers a handler of notification events (evento, datiXml, custom).
		/// </summary>
		public static void Register(Func<string, string, string, string> gestore)
		{
			lock (gestori)
			{
				gestori.Add(gestore);
			}
		}

		/// <summary>
		/// Hands the event to the handlers in order and returns the first non-empty result, "" when
		/// none answers within the timeout.
		/// </summary>
		public static string NotificaEvento(string evento, string datiXml, string custom, int timeoutMs)
		{
			Func<string, string, string, string>[] copia;
			lock (gestori)
			{
				copia = gestori.ToArray();
			}
			Task<string> task = Task.Run(() => copia.Select(g => g(evento, datiXml, custom)).FirstOrDefault(r => !string.IsNullOrEmpty(r)) ?? "");
			return task.Wait(timeoutMs) ? task.Result : "";
		}
	}
}

namespace Eu.Dedalus.MilleCommons.Beans.Beans
{
	public static class GenericExtensionMethods
	{
		public static string HexToString(this string hex)
		{
			byte[] bytes = new byte[hex.Length / 2];
			for (int i = 0; i < bytes.Length; i++)
			{
				bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
			}
			return Encoding.UTF8.GetString(bytes);
		}
	}
}
