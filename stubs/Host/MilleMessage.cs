// Stand-in for the host maker's MilleMessage wizard window: it shows its text on the console.
using System;

namespace MilleMessage
{
	public enum MilleWizardType
	{
		Certificate
	}

	public class MilleWizard : IDisposable
	{
		private readonly string[] _moduli;

		public MilleWizard(MilleWizardType tipo, string[] moduli)
		{
			_moduli = moduli;
		}

		public void ShowUntilDisposed(string testo)
		{
			Console.WriteLine("[" + string.Join(",", _moduli) + "] " + testo);
		}

		public void Dispose()
		{
		}
	}
}
