// Stand-in for the host maker's Millennium.Security library and its smartcard device layer: the PIN
// dialog, the certificate picker, text encryption and a smartcard described by millewin.ini
// ([smartcard] lettori, carta_inserita, pin).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using DAO.Millewin;

namespace Millennium.Security
{
	public class frmPIN : Form
	{
		private readonly TextBox txtPin = new TextBox { UseSystemPasswordChar = true, Left = 12, Top = 12, Width = 200 };

		public frmPIN()
		{
			Text = "PIN";
			ClientSize = new System.Drawing.Size(224, 76);
			Button btnOk = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 12, Top = 42 };
			Button btnAnnulla = new Button { Text = "Annulla", DialogResult = DialogResult.Cancel, Left = 112, Top = 42 };
			Controls.AddRange(new Control[] { txtPin, btnOk, btnAnnulla });
			AcceptButton = btnOk;
			CancelButton = btnAnnulla;
		}

		public string PIN
		{
			get
			{
				return txtPin.Text;
			}
		}
	}

	public class PinException : Exception
	{
		public PinException(string message, Exception inner) : base(message, inner)
		{
		}
	}

	public static class CertificateManager
	{
		/// <summary>
		/// The first certificate in CurrentUser\My, null when the store has none. The store is named as
		/// TornerixManager names it, "my": Mono keeps stores in folders and tells names apart by case.
		/// </summary>
		public static X509Certificate2 GetCertificateWithGui()
		{
			X509Store store = new X509Store("my", StoreLocation.CurrentUser);
			store.Open(OpenFlags.ReadOnly);
			try
			{
				return store.Certificates.Cast<X509Certificate2>().FirstOrDefault();
			}
			finally
			{
				store.Close();
			}
		}

		/// <summary>
		/// The card checks the PIN: one that differs from the card's PIN in the settings is refused.
		/// </summary>
		public static void SetPinForPrivateKey(this X509Certificate2 certificato, string pin)
		{
			if (pin != PropertiesManager.LeggiValore("smartcard", "pin"))
			{
				throw new CryptographicException("PIN errato per la carta");
			}
		}
	}

	public static class Crypto
	{
		public static string EncryptText(string testo)
		{
			return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(testo), null, DataProtectionScope.CurrentUser));
		}
	}
}

namespace Millennium.Security.SmartcardLibrary
{
	public class SmartcardManager
	{
		public static SmartcardManager GetManager()
		{
			return new SmartcardManager();
		}

		/// <summary>
		/// The readers named in the settings ([smartcard] lettori, separated by ';').
		/// </summary>
		public List<string> ListReaders()
		{
			return (PropertiesManager.LeggiValore("smartcard", "lettori") ?? "")
				.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).ToList();
		}

		public bool isAnySmartCardInserted()
		{
			return ListReaders().Count > 0 && Utility.GenericUtils.string2logic(PropertiesManager.LeggiValore("smartcard", "carta_inserita"));
		}
	}
}
