/*
 * Holds six string properties, from CodRegione to UltimoNrePacchetto, each a plain get/set over
 * its own field with no checks or defaults, so every value starts null. Nothing ties
 * PrimoNrePacchetto to UltimoNrePacchetto: the class does not check that both are set or that they
 * come in any order.
 */
namespace CalreMex
{
	public class NrePacchetto
	{

		#region Costruttori
		public NrePacchetto()
		{
		}
		#endregion

		#region Properties
		private string _codRegione;
		public string CodRegione
		{
			get
			{
				return _codRegione;
			}
			set
			{
				_codRegione = value;
			}
		}

		private string _codRagPacchetto;
		public string CodRagPacchetto
		{
			get
			{
				return _codRagPacchetto;
			}
			set
			{
				_codRagPacchetto = value;
			}
		}

		private string _identificativoPacchetto;
		public string IdentificativoPacchetto
		{
			get
			{
				return _identificativoPacchetto;
			}
			set
			{
				_identificativoPacchetto = value;
			}
		}

		private string _codPacchetto;
		public string CodPacchetto
		{
			get
			{
				return _codPacchetto;
			}
			set
			{
				_codPacchetto = value;
			}
		}

		private string _primoNrePacchetto;
		public string PrimoNrePacchetto
		{
			get
			{
				return _primoNrePacchetto;
			}
			set
			{
				_primoNrePacchetto = value;
			}
		}

		private string _ultimoNrePacchetto;
		public string UltimoNrePacchetto
		{
			get
			{
				return _ultimoNrePacchetto;
			}
			set
			{
				_ultimoNrePacchetto = value;
			}
		}

		#endregion


	}    //	end of NrePacchetto
}
