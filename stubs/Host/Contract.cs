// Stand-in for the host practice software's contracts and data classes (Millennium.Millewin.Contract,
// Beans, LACN), with a host IMillewin that answers patients' private ids from millewin.ini ([medtrack]).
using System;
using System.Collections.Generic;
using Beans;
using LACN;
using DAO.Millewin;

namespace Millennium.Millewin.Contract
{
	public interface I59BisSender
	{
		void send(List<Assistito59Bis> assistiti, User user, IMillewin millewin);
	}

	public interface IMillewin
	{
		string GetIdPrivatoMedTrackPaziente(string modulo, string idEsa);
	}

	public class MillewinHost : IMillewin
	{
		public string GetIdPrivatoMedTrackPaziente(string modulo, string idEsa)
		{
			return PropertiesManager.LeggiValore("medtrack", idEsa) ?? "";
		}
	}
}

namespace Beans
{
	public class User
	{
		public string CodiceFiscale { get; set; }
	}
}

namespace LACN
{
	public class IdMw
	{
		public string IdEsa { get; set; }
	}

	public class Assistito59Bis
	{
		public IdMw IdMw { get; set; } = new IdMw();
		public string CodiceFiscale { get; set; }
		public List<Visita> Visite { get; set; } = new List<Visita>();
		public List<Ricovero> Ricoveri { get; set; } = new List<Ricovero>();
		public List<PPIP> Ppips { get; set; } = new List<PPIP>();
	}

	public enum Tipologia
	{
		VisitaAmbulatoriale,
		AccessoAmbulatoriale,
		TransitoAmbulatoriale,
		VisitaDomiciliare,
		AssistenzaDomiciliareIntegrata,
		AssistenzaDomiciliareProgrammata
	}

	public class Visita
	{
		public DateTime DataEffettuazione { get; set; }
		public Tipologia Tipologia { get; set; }
	}

	public class Ricovero
	{
		public DateTime DataEffettuazione { get; set; }
	}

	public class PPIP
	{
		public DateTime DataEffettuazione { get; set; }
		public string Codice { get; set; }
	}
}
