/*
 * Declares a COM contract for late-bound callers: an IDispatch interface and a two-value enum used
 * by GetListaPazienti. Every method returns a string. Implementing classes decide how each call
 * works, so callers depend only on these signatures.
 */
using System.Runtime.InteropServices;
using Eu.Dedalus.MilleCommons.Beans;

namespace CalreMex
{
    /// <summary>
    /// With no explicit values, Scelto is 0 and Revocato is 1, which are the integers COM clients
    /// pass.
    /// </summary>
    public enum StatoPazienti
    {
        Scelto,
        Revocato
    }

    /// <summary>
    /// IDispatch-only binding resolves members by name at runtime, so renaming one breaks callers.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ICalreMex
    {
        bool Debug { get; set; }
        string Debugdir { get; set; }
        /// <summary>
        /// These two properties are getter-only, so COM clients can read them but cannot assign
        /// them.
        /// </summary>
        int ContaLettori { get; }
        bool CardPresent { get; }

        string GetCertificate(string cfMedico, bool askPin);
        string GetListaPazienti(string cfMedico, string dataInizio, string dataFine, StatoPazienti stato, string url, bool askPin, int timeout, string proxyServer, string proxyUser, string proxyPassword, string token);
        string GetAnagraficaPaziente(string cfMedico, string cfPaziente, string sessoPaziente, string url, bool askPin, int timeout, string proxyServer, string proxyUser, string proxyPassword, string token);
        /// <summary>
        /// Unlike the patient lookups around it, this method takes no token.
        /// </summary>
        string GetAnagraficaPazienteById(string cfMedico, string idPaziente, string url, bool askPin, int timeout, string proxyServer, string proxyUser, string proxyPassword);
        string GetEsenzioniPaziente(string cfMedico, string cfPaziente, string url, bool askPin, int timeout, string proxyServer, string proxyUser, string proxyPassword, string token);
        string GetNre(string cfMedico, string tipo, string url, bool askPin, int timeout, string proxyServer, string proxyUser, string proxyPassword, string token);
        string InviaPatientSummary(string cfMedico, string patsumXml, string url, bool askPin, int timeout, string proxyServer, string proxyUser, string proxyPassword);
        string GetLibrettoVaccinalePaziente(string cfMedico, string idMedico, string idPaziente, string url, bool askPin, int timeout, string proxyServer, string proxyUser, string proxyPassword);
        /// <summary>
        /// Takes none of the url, askPin, timeout or proxy arguments that the methods above share.
        /// </summary>
        string GetInadempienzePaziente(string sMedicoUserID, string sMedicoCF, string sMedicoCUR, string sPazienteCF, string sPazienteCur, string sRegioneCode, string sASLCode);
        string InviaSchedaValutazioneSanitaria(string xml);
    }
}
