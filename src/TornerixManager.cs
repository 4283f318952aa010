/*
 * Builds XML requests for a set of regional health web services, wraps each in a SOAP envelope and
 * posts it over HTTPS, returning the raw response text or, for the assigned-NRE list, entries
 * parsed from it. Most public service methods follow the same order: assemble the envelope from a
 * private InternalGetCmd builder, pick the caller's URL or a default, write the request to an
 * encrypted per-doctor log, get a client certificate through GetCertificate unless a bearer token
 * is given, call InternalSend, then log the response or the error. GetCertificate fills two
 * instance fields, the certificate and its CardData, which later calls reuse until
 * ClearCertificate empties them. The certificate serial and a DPAPI-protected PIN are also kept in
 * per-fiscal-code files under PDS\TORNERIX in the application folder. InternalSend turns HTTP
 * error replies into HttpException carrying the status code and the response body.
 */
namespace CalreMex
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Security;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Web;
    using System.Windows.Forms;
    using System.Xml;
    using DAO.Millewin;
    using Eu.Dedalus.MilleCommons.Utility;
    using log4net;
    using MilleMessage;
    using Millennium.Log;
    using Millennium.Security;
    using Millennium.Security.SmartcardLibrary;
    using Newtonsoft.Json;
    using System.IO;
    using System.Xml.Serialization;

    /// <summary>
    /// Implements ICalreMex. One instance carries the certificate and card data chosen by
    /// GetCertificate, so service calls made on the same instance share one certificate and one PIN
    /// until ClearCertificate empties them.
    /// </summary>
    public class TornerixManager : ICalreMex
    {
        /// <summary>
        /// Writes one request entry and one response entry to the debug log manager under the
        /// service name, each as labelled sections. The request and response objects are dumped
        /// with JsonConvert, so the header sections hold whatever their public properties serialize
        /// to. Any exception, from serialization or from the log manager, is swallowed so that
        /// logging can't turn a finished exchange into a failure.
        /// </summary>
        private static void LogFull(HttpWebRequest request, HttpWebResponse response, string sRequestBody, string sResponseBody, string serviceName)
        {
            string sLogInfo = "";

            try
            {
                sLogInfo = string.Format("[URL]\r\n{0}\r\n[ContentType]\r\n{1}\r\n[Header]\r\n{2}\r\n[Body]\r\n{3}",
                                         request.RequestUri,
                                         request.ContentType,
                                         JsonConvert.SerializeObject(request),
                                         sRequestBody);

                ManagerProxy.getInstance().DebugLogManager.LogRequest(sLogInfo, "Tornerix", serviceName, ".xml");

                sLogInfo = "[Encoding]\r\n" + response.ContentEncoding +
                           "\r\n[CharacterSet]\r\n" + response.CharacterSet +
                           "\r\n[ContentType]\r\n" + response.ContentType +
                           "\r\n[Header]\r\n" + JsonConvert.SerializeObject(response) +
                           "\r\n[Body]\r\n" + sResponseBody;

                ManagerProxy.getInstance().DebugLogManager.LogResponse(sLogInfo, "Tornerix", serviceName, ".xml");
            }
            catch (System.Exception )
            {
            }
        }



        /// <summary>
        /// Class-wide log4net logger for debug traces; the per-message exchange records go through
        /// InternalLogMessage to a separate named logger instead.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(typeof(TornerixManager));
        /// <summary>
        /// Default endpoints. The service methods use their url argument when it is non-empty and
        /// the matching constant otherwise, except the NRE calls, which read the regional setting
        /// url_nre and fall back to URL_NRE.
        /// </summary>
        public const string URL_LISTAPAZIENTI = "https://apit.sanita.tornerix.it/C06/queryMMG_RFC87/v1";
        public const string URL_ANAGRAFICA = "https://apit.sanita.tornerix.it/C06/PRPA_AR101304MMG/v1";
        public const string URL_ESENZIONI = "https://apit.sanita.tornerix.it/C06/InterrogazioneEsenzioniReddito-T/v1";
        public const string URL_NRE = "https://apit.sanita.tornerix.it/C06/InvioEventiGestioneNreMMG-T/v1";
        public const string URL_PATSUM = "https://wse-med.rete.tornerix.it/aps/patsum";
        public const string URL_FLUSSI59BIS = "https://wse-med-test.rete.tornerix.it/aps/acnFruitore";
        public const string URL_BILANCISALUTE = "https://wse-med.rete.tornerix.it/aps/bhaoFruitore";
        public const string URL_VACCINI_SERVIZIO = "https://apimed.regione.tornerix.it/RFC251-EventoClinicoReqResPort/v1";

        /// <summary>
        /// Cached result of GetCertificate; null means the next GetCertificate call runs its full
        /// lookup. It can still be null after a lookup when SetCardData supplied an Id that isn't
        /// in the store.
        /// </summary>
        private X509Certificate2 certificate;
        private SmartcardManager scm;
        /// <summary>
        /// Card data, certificate serial plus PIN, either preset by SetCardData or built by
        /// GetCertificate; when set and no certificate is cached, it takes priority over the serial
        /// file.
        /// </summary>
        private CardData _cardData;
        private Object thisLock = new Object();

        public TornerixManager()
        {
            // The smart card manager serves the reader count, the presence check and the card
            // check InternalSend makes before attaching a certificate.
            scm = SmartcardManager.GetManager();
        }

        /// <summary>
        /// Number of readers the smart card manager lists, whether or not a card is in them.
        /// </summary>
        public int ContaLettori
        {
            get
            {
                return scm.ListReaders().Count;
            }
        }

        /// <summary>
        /// True when any reader holds a card; InternalVerifyCard turns the same check into an
        /// exception.
        /// </summary>
        public bool CardPresent
        {
            get
            {
                return scm.isAnySmartCardInserted();
            }
        }

        /// <summary>
        /// Wraps a caller-supplied clinical document in an EventoClinico request header for
        /// interaction RFC 133, with a fresh GUID as message id and the current local time, to the
        /// second and without offset, as the date. The document text is inserted verbatim into
        /// Corpo, so it must already be well-formed XML carrying its own namespaces.
        /// </summary>
        private StringBuilder InternalGetCmdPatientSummary(string patsumXml)
        {
            DateTime oggi = DateTime.Now;
            string guid = Guid.NewGuid().ToString();
            string data = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");

            StringBuilder cmd = new StringBuilder();
            cmd.AppendLine("<EventoClinico xmlns=\"http://regione.tornerix.it/sis/generic\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"http://regione.tornerix.it/sis/generic Evento_20090910.xsd\" versione=\"98.6\">");
            cmd.AppendLine(" <IntestazioneRichiesta>");
            cmd.AppendLine("<QIdMessaggio>");
            cmd.AppendLine("<Dominio estensione=\"LAB123456789\" radice=\"2.16.2883.11.223.99\" />");
            cmd.AppendLine("<Id>" + guid + "</Id>");
            cmd.AppendLine("</QIdMessaggio>");
            cmd.AppendLine("<TipoComunicazione>P</TipoComunicazione>");
            cmd.AppendLine("<Data>" + data + "</Data>");
            cmd.AppendLine("<Interazione>");
            cmd.AppendLine("<RFC>133</RFC>");
            cmd.AppendLine("<Versione>1</Versione>");
            cmd.AppendLine("<Scenario>2</Scenario>");
            cmd.AppendLine("</Interazione>");
            cmd.AppendLine("<ModalitaRisposta>I</ModalitaRisposta>");
            cmd.AppendLine("<ModalitaAck>S</ModalitaAck>");
            cmd.AppendLine("</IntestazioneRichiesta>");
            cmd.AppendLine("<Corpo>");

            // Only the exact declaration text <?xml version="1.0"?> is removed; a declaration with
            // an encoding or standalone attribute, or with other quoting, doesn't match and stays
            // inside Corpo.
            cmd.Append(patsumXml.Replace("<?xml version=\"1.0\"?>", ""));

            cmd.AppendLine("</Corpo>");
            cmd.AppendLine("</EventoClinico>");

            return cmd;
        }

        /// <summary>
        /// Builds the NRE request body with nre-prefixed elements and no namespace declaration, so
        /// it is well-formed only inside GetNre's envelope, which binds the nre prefix. The date
        /// part is today and the time is fixed at noon; tipo goes in as given, with GetNre
        /// supplying L0 when it is empty.
        /// </summary>
        private StringBuilder InternalGetCmdNre(string cfMedico, string tipo)
        {
            DateTime oggi = DateTime.Now;
            string guid = System.Guid.NewGuid().ToString();

            StringBuilder cmd = new StringBuilder();
            cmd.Append("<nre:RichiestaNreReq>");
            cmd.Append("<nre:IdMessaggio>" + guid + "</nre:IdMessaggio>");
            cmd.Append("<nre:Data>" + oggi.ToString("yyyy-MM-dd") + "T12:00:00</nre:Data>");
            cmd.Append("<nre:CodiceFiscale>" + cfMedico + "</nre:CodiceFiscale>");
            cmd.Append("<nre:TipoRichiestaNre>" + tipo + "</nre:TipoRichiestaNre>");
            cmd.Append("</nre:RichiestaNreReq>");

            return cmd;
        }

        /// <summary>
        /// Builds an HL7 v3 PRPA_IN201305UV02 query for the patients linked to a doctor, identified
        /// by the fiscal code placed in the sender device id. Creation and effective times are both
        /// the current local time as yyyyMMddHHmmss, while the message, control act and query ids
        /// are fixed strings, so every request carries the same identifiers.
        /// </summary>
        private StringBuilder InternalGetCmdListaPazienti(string cfMedico, DateTime? dataInizio, DateTime? dataFine, StatoPazienti stato)
        {
            DateTime oggi = DateTime.Now;

            StringBuilder cmd = new StringBuilder();
            cmd.AppendLine("<PRPA_IN201305UV02 ITSVersion=\"XML_1.0\" xsi:schemaLocation=\"urn:hl7-org:v3 ../../xsd/processable/multicacheschemas/PRPA_IN201305UV02.xsd\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"urn:hl7-org:v3\">");
            cmd.AppendLine("<id root=\"2.16.840.1.113883.2.9.3.16.4.3\" extension=\"IDMSG\" displayable=\"true\" assigningAuthorityName=\"Azienda\" />");
            cmd.AppendLine("<creationTime value=\"" + oggi.ToString("yyyyMMddHHmmss") + "\" />");
            cmd.AppendLine("<interactionId root=\"2.16.840.1.113883.1.6\" extension=\"PRPA_IN201305UV02\" />");
            cmd.AppendLine("<processingCode code=\"P\" />");
            cmd.AppendLine("<processingModeCode code=\"I\" />");
            cmd.AppendLine("<acceptAckCode code=\"AL\" />");
            cmd.AppendLine("<receiver typeCode=\"RCV\">");
            cmd.AppendLine("<device classCode=\"DEV\" determinerCode=\"INSTANCE\">");
            cmd.AppendLine("<id root=\"2.16.840.1.113883.2.9.3.12.4.5\" extension=\"MAC\" displayable=\"true\" assigningAuthorityName=\"DEDALUS\" />");
            cmd.AppendLine("</device>");
            cmd.AppendLine("</receiver>");
            cmd.AppendLine("<sender typeCode=\"SND\">");
            cmd.AppendLine("<device classCode=\"DEV\" determinerCode=\"INSTANCE\">");
            cmd.AppendLine("<id assigningAuthorityName=\"DEDALUS\" root=\"2.16.840.1.113883.2.9.3.12.4.5\" extension=\"" + cfMedico + "\" />");
            cmd.AppendLine("</device>");
            cmd.AppendLine("</sender>");
            cmd.AppendLine("<controlActProcess moodCode=\"EVN\" classCode=\"CACT\">");
            cmd.AppendLine("<id displayable=\"true\" assigningAuthorityName=\"DEDALUS\" root=\"2.16.840.1.113883.2.9.2.90.3.1.4.6\" extension=\"ID_CACT\" />");
            cmd.AppendLine("<code codeSystemName=\"HL7TriggerEventCode\" codeSystem=\"2.16.840.1.113883.1.6\" code=\"EVENTCODE\" />");
            cmd.AppendLine("<effectiveTime value=\"" + oggi.ToString("yyyyMMddHHmmss") + "\" />");
            cmd.AppendLine("<queryByParameter>");
            cmd.AppendLine("<queryId root=\"2.16.840.1.113883.2.9.3.12.4.6\" assigningAuthorityName=\"DEDALUS\" extension=\"C632A452-99CB-4C0A-85FA-39554C34AFA5\" />");
            cmd.AppendLine("<statusCode code=\"new\" />");
            cmd.AppendLine("<parameterList>");
            cmd.AppendLine("<principalCareProvisionInterval>");
            cmd.AppendLine("<value>");
            // A missing bound is written with nullFlavor NI instead of a value, so two nulls give
            // an interval open at both ends. A set date keeps only its day: a value at 15:30 is
            // sent as yyyyMMdd with the time dropped.
            if (!dataInizio.HasValue)
            {
                cmd.AppendLine("<low nullFlavor=\"NI\" />");
            }
            else
            {
                cmd.AppendLine("<low value=\"" + dataInizio.Value.ToString("yyyyMMdd") + "\" />");
            }
            if (!dataFine.HasValue)
            {
                cmd.AppendLine("<high nullFlavor=\"NI\" />");
            }
            else
            {
                cmd.AppendLine("<high value=\"" + dataFine.Value.ToString("yyyyMMdd") + "\" />");
            }
            cmd.AppendLine("</value>");
            cmd.AppendLine("<semanticsText />");
            cmd.AppendLine("</principalCareProvisionInterval>");
            cmd.AppendLine("<principalCareProvisionStatusCode>");
            // Scelto maps to RoleStatus active and Revocato to terminated; any other StatoPazienti
            // value writes no value element, leaving the status parameter with only its empty
            // semanticsText, so no status filter is encoded.
            switch (stato)
            {
                case StatoPazienti.Scelto:
                    cmd.AppendLine("<value codeSystem=\"2.16.840.1.113883.5.1068\" codeSystemName=\"RoleStatus\" code=\"active\" />");
                    break;
                case StatoPazienti.Revocato:
                    cmd.AppendLine("<value codeSystem=\"2.16.840.1.113883.5.1068\" codeSystemName=\"RoleStatus\" code=\"terminated\" />");
                    break;
                default:
                    break;
            }
            cmd.AppendLine("<semanticsText />");
            cmd.AppendLine("</principalCareProvisionStatusCode>");
            cmd.AppendLine("</parameterList>");
            cmd.AppendLine("</queryByParameter>");
            cmd.AppendLine("</controlActProcess>");
            cmd.AppendLine("</PRPA_IN201305UV02>");

            return cmd;
        }

        /// <summary>
        /// Builds an HL7 v3 PRPA_IN101307UV02 query that looks a person up by a regional
        /// identifier. Message, control act and query ids are three separate fresh GUIDs and
        /// creation time is the current local time, while the effective time is a fixed constant
        /// that doesn't follow the clock. Elements are appended without line breaks.
        /// </summary>
        private StringBuilder InternalGetCmdAnagraficaPazienteById(string idPaziente)
        {
            DateTime oggi = DateTime.Now;
            string guid1 = Guid.NewGuid().ToString();
            string guid2 = Guid.NewGuid().ToString();
            string guid3 = Guid.NewGuid().ToString();

            StringBuilder cmd = new StringBuilder();
            cmd.Append("<PRPA_IN101307UV02 ITSVersion=\"XML_1.0\" xsi:schemaLocation=\"urn:hl7-org:v3   ../../processable/multicacheschemas/PRPA_IN101307UV02.xsd\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"urn:hl7-org:v3\" >");
            cmd.Append("<id root=\"2.16.840.1.113883.2.9.99.4.3\" extension=\"" + guid1 + "\" displayable=\"true\" assigningAuthorityName=\"Azienda\" />");
            cmd.Append("<creationTime value=\"" + oggi.ToString("yyyyMMddHHmmss") + "\"/>");
            cmd.Append("<interactionId root=\"2.16.840.1.113883.1.6\" extension=\"PRPA_IN101307UV02\" />");
            cmd.Append("<processingCode code = \"P\" />");
            cmd.Append("<processingModeCode code=\"T\" />");
            cmd.Append("<acceptAckCode code=\"AL\" />");
            cmd.Append("<receiver typeCode=\"RCV\" >");
            cmd.Append("<device determinerCode=\"INSTANCE\" classCode=\"DEV\" >");
            cmd.Append("<id root=\"2.16.840.1.113883.2.9.3.12.4.5\" assigningAuthorityName=\"DEDALUS\" extension=\"MAC\"/>");
            cmd.Append("</device>");
            cmd.Append("</receiver>");
            cmd.Append("<sender typeCode=\"SND\" >");
            cmd.Append("<device determinerCode=\"INSTANCE\" classCode=\"DEV\" >");
            cmd.Append("<id root=\"2.16.840.1.113883.2.9.3.12.4.5\" assigningAuthorityName=\"DEDALUS\" extension=\"MAC\"/>");
            cmd.Append("</device>");
            cmd.Append("</sender>");
            cmd.Append("<controlActProcess classCode=\"CACT\" moodCode=\"EVN\" >");
            cmd.Append("<id root=\"2.16.840.1.113883.2.9.99.4.6\" extension=\"" + guid2 + "\" assigningAuthorityName=\"DEDALUS\" displayable=\"true\" />");
            cmd.Append("<code code=\"PRPA_TE101307UV02\" codeSystem=\"2.16.840.1.113883.5.1\" codeSystemName=\"HL7TriggerEventCode\" />");
            cmd.Append("<effectiveTime value=\"99990101010000\" />");
            cmd.Append("<queryByParameter>");
            cmd.Append("<queryId root=\"2.16.840.1.113883.2.9.99.4.3.1\" extension=\"" + guid3 + "\" assigningAuthorityName=\"Azienda\" displayable=\"true\" />");
            cmd.Append("<statusCode code=\"active\" />");
            cmd.Append("<parameterList>");
            cmd.Append("<identifiedPersonIdentifier>");
            cmd.Append("<value root=\"2.16.840.1.113883.2.9.2.90.4.1\" extension=\"" + idPaziente + "\" assigningAuthorityName=\"Regione Tornerix\" />");
            cmd.Append("<semanticsText />");
            cmd.Append("</identifiedPersonIdentifier>");
            cmd.Append("</parameterList>");
            cmd.Append("</queryByParameter>");
            cmd.Append("</controlActProcess>");
            cmd.Append("</PRPA_IN101307UV02>");

            return cmd;
        }

        /// <summary>
        /// Builds an HL7 v3 PRPA_IN101305UV02 demographics query keyed on the patient's fiscal
        /// code, with initialQuantity 10 and an active person-status filter. In token mode
        /// InternalSend picks the SOAPAction by finding PRPA_IN101305UV02 in the text, which the
        /// root element supplies.
        /// </summary>
        private StringBuilder InternalGetCmdAnagraficaPaziente(string cfPaziente, string sessoPaziente)
        {
            DateTime oggi = DateTime.Now;

            StringBuilder cmd = new StringBuilder();

            String guid1 = Guid.NewGuid().ToString();
            String guid2 = Guid.NewGuid().ToString();
            String guid3 = Guid.NewGuid().ToString();
            cmd.Append("<PRPA_IN101305UV02 ITSVersion=\"XML_1.0\" xsi:schemaLocation=\"urn:hl7-org:v3   ../../processable/multicacheschemas/PRPA_IN101305UV02.xsd\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"urn:hl7-org:v3\" >");
            cmd.Append("<id root=\"2.16.840.1.113883.2.9.2.90.3.1.4.3\" extension=\"" + guid1 + "\" displayable=\"true\" assigningAuthorityName=\"Azienda\"/>");
            cmd.Append("<creationTime value=\"" + oggi.ToString("yyyyMMddHHmmss") + "\"/>");
            cmd.Append("<interactionId root=\"2.16.840.1.113883.1.6\" extension=\"PRPA_IN201305UV\"/>");
            cmd.Append("<processingCode code=\"P\"/>");
            cmd.Append("<processingModeCode code=\"T\"/>");
            cmd.Append("<acceptAckCode code=\"AL\"/>");
            cmd.Append("<receiver typeCode=\"RCV\">");
            cmd.Append("<device classCode=\"DEV\" determinerCode=\"INSTANCE\">");
            cmd.Append("<id root=\"2.16.840.1.113883.2.9.3.12.4.5\" assigningAuthorityName=\"DEDALUS\" extension=\"MAC\"/>");
            cmd.Append("</device>");
            cmd.Append("</receiver>");
            cmd.Append("<sender typeCode=\"SND\">");
            cmd.Append("<device classCode=\"DEV\" determinerCode=\"INSTANCE\">");
            cmd.Append("<id root=\"2.16.840.1.113883.2.9.3.12.4.5\" assigningAuthorityName=\"DEDALUS\" extension=\"MAC\"/>");
            cmd.Append("</device>");
            cmd.Append("</sender>");
            cmd.Append("<controlActProcess classCode=\"CACT\" moodCode=\"EVN\">");
            cmd.Append("<id root=\"2.16.840.1.113883.2.9.2.90.3.1.4.6\" extension=\"" + guid2 + "\" assigningAuthorityName=\"DEDALUS\" displayable=\"true\"/>");
            cmd.Append("<code code=\"PRPA_TE201305UV\" codeSystem=\"2.16.840.1.113883.1.6\" codeSystemName=\"HL7TriggerEventCode\"/>");
            cmd.Append("<effectiveTime value=\"99990101010000\"/>");
            cmd.Append("<queryByParameter>");
            cmd.Append("<queryId root=\"2.16.840.1.113883.2.9.3.12.4.6\" assigningAuthorityName=\"DEDALUS\" extension=\"" + guid3 + "\"/>");
            cmd.Append("<statusCode code=\"active\"/>");
            cmd.Append("<initialQuantity value=\"10\"/>");
            cmd.Append("<parameterList>");
            cmd.Append("<identifiedPersonStatusCode>");
            cmd.Append("<value code=\"active\"/>");
            cmd.Append("<semanticsText/>");
            cmd.Append("</identifiedPersonStatusCode>");
            cmd.Append("<otherIDsScopingOrganization>");
            cmd.Append("<value root=\"2.16.840.1.113883.2.9.4.3.2\" assigningAuthorityName=\"Ministero delle Finanze\" displayable=\"true\" extension=\"" + cfPaziente + "\"/>");
            cmd.Append("<semanticsText />");
            cmd.Append("</otherIDsScopingOrganization>");
            // The gender filter is optional: null or empty sessoPaziente leaves the element out,
            // and any other text is sent as the code without checking it against the code system.
            if (!String.IsNullOrEmpty(sessoPaziente))
            {
                cmd.Append("<personAdministrativeGender>");
                cmd.Append("<value codeSystem=\"2.16.840.1.113883.5.1\" codeSystemName=\"HL7 AdministrativeGender\" code=\"" + sessoPaziente + "\"/>");
                cmd.Append("<semanticsText />");
                cmd.Append("</personAdministrativeGender>");
            }
            cmd.Append("</parameterList>");
            cmd.Append("</queryByParameter>");
            cmd.Append("</controlActProcess>");
            cmd.Append("</PRPA_IN101305UV02>");

            return cmd;
        }

        /// <summary>
        /// Builds the ticket-position request: the doctor's fiscal code as the requesting domain
        /// extension, a fresh GUID as id, the patient's fiscal code, a fixed prescription code and
        /// today's date at noon. The con prefix is bound only by GetEsenzioniPaziente's envelope.
        /// </summary>
        private StringBuilder InternalGetCmdEsenzioniPaziente(string cfMedico, string cfPaziente)
        {
            DateTime oggi = DateTime.Now;
            String guid1 = Guid.NewGuid().ToString();

            StringBuilder cmd = new StringBuilder();
            cmd.Append("<con:ConsultaPosizioneTicketRequest>");
            cmd.Append("<con:RequestQId>");
            cmd.Append("<con:Dominio radice=\"2.16.840.1.113883.2.9.4.3.2\" estensione=\"" + cfMedico + "\"/>");
            cmd.Append("<con:Id>" + guid1 + "</con:Id>");
            cmd.Append("</con:RequestQId>");
            cmd.Append("<con:CodiceFiscale>" + cfPaziente + "</con:CodiceFiscale>");
            cmd.Append("<con:CodiceRicetta>000000000000000</con:CodiceRicetta>");
            cmd.Append("<con:DataRichiesta>" + oggi.ToString("yyyy-MM-dd") + "T12:00:00</con:DataRichiesta>");
            cmd.Append("</con:ConsultaPosizioneTicketRequest>");

            return cmd;
        }

        /// <summary>
        /// Stores a certificate serial number as the only content of &lt;cfMedico&gt;_aut.tmp,
        /// replacing any earlier file, so InternalLoadSerialFromFile can find the same certificate
        /// next time without asking the user.
        /// </summary>
        private void InternalSaveSerialToFile(string cfMedico, string serialNumber)
        {
            // The folder sits under the application base directory and is created on first use;
            // CreateDirectory also makes the PDS parent when it is missing.
            string foldPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PDS\\TORNERIX\\");
            if (!System.IO.Directory.Exists(foldPath))
            {
                System.IO.Directory.CreateDirectory(foldPath);
            }

            using (var outfile = new StreamWriter(Path.Combine(foldPath, cfMedico + "_aut.tmp")))
            {
                outfile.Write(serialNumber);
            }
        }

        /// <summary>
        /// Shows the modal PIN form and returns its PIN only when the user confirms with OK; cancel
        /// or close returns null, which InternalVerifyPin treats as no PIN chosen.
        /// </summary>
        private string InternalChoosePin()
        {
            var pinForm = new Millennium.Security.frmPIN();
            if (pinForm.ShowDialog() == DialogResult.OK)
                return pinForm.PIN;
            return null;
        }

        /// <summary>
        /// Asks the user for a certificate. The national setting
        /// TORNERIX_mostra_mille_message_certificati equal to exactly "no" skips the wizard; any
        /// other value, a missing one included, first shows the certificate wizard until it is
        /// disposed. Either way the certificate comes from CertificateManager's picker, and null
        /// means the user picked none.
        /// </summary>
        private X509Certificate2 InternalChooseCertificate()
        {
            X509Certificate2 certificato;

            if ("no".Equals((string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("mw_gate", "TORNERIX_mostra_mille_message_certificati")))
            {
                certificato = CertificateManager.GetCertificateWithGui(); //Via manuale
            }
            else
            {
                using (var wizard = new MilleWizard(MilleWizardType.Certificate, new String[] { "TORNERIX" }))
                {
                    wizard.ShowUntilDisposed("Seleziona certificato...");
                    certificato = CertificateManager.GetCertificateWithGui();
                }
            }

            return certificato;
        }

        /// <summary>
        /// Finds the certificate whose serial was saved for this doctor. With no file the serial
        /// stays null and the store lookup is still attempted; LoadCertificate returns null for a
        /// failed or empty lookup, which sends GetCertificate on to the interactive choice.
        /// </summary>
        private X509Certificate2 InternalLoadSerialFromFile(string cfMedico)
        {
            string sernum = null;

            string fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.Combine("PDS\\TORNERIX\\", cfMedico + "_aut.tmp"));
            if (System.IO.File.Exists(fileName))
            {
                using (var inFile = new StreamReader(fileName))
                {
                    sernum = inFile.ReadToEnd();
                }
            }

            return LoadCertificate(sernum);
        }

        /// <summary>
        /// Parses a QueryNreResTNRE SOAP response into NRE entries. Each complete package gives one
        /// entry with its first and last NRE; each partial package gives one entry per listed NRE,
        /// with first and last equal. A missing required child makes SelectSingleNode return null,
        /// and the resulting exception is shown and rethrown, so the caller gets no partial list.
        /// </summary>
        public List<NrePacchetto> InternalUnpackListaNreAssegnati(string response)
        {
            List<NrePacchetto> pacchetti = new List<NrePacchetto>();

            try
            {
                XmlDocument x = new XmlDocument();
                x.LoadXml(response);

                // The prefixes are bound to the namespace URIs the XPath expects; elements in any
                // other namespace URI don't match and are skipped without error.
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(x.NameTable);
                nsmgr.AddNamespace("env", "http://schemas.xmlsoap.org/soap/envelope/");
                nsmgr.AddNamespace("sisrt", "http://www.regione.tornerix.it.org/sisrt/generic");
                nsmgr.AddNamespace("sisrt-nre", "http://www.regione.tornerix.it.org/sisrt/nre");
                nsmgr.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");

                XmlNodeList completi = x.SelectNodes("//env:Envelope/env:Body/sisrt-nre:QueryNreResTNRE/sisrt-nre:Pacchetti/sisrt-nre:Pacchetto/sisrt-nre:PacchettoCompletoNre", nsmgr);
                XmlNodeList parziali = x.SelectNodes("//env:Envelope/env:Body/sisrt-nre:QueryNreResTNRE/sisrt-nre:Pacchetti/sisrt-nre:Pacchetto/sisrt-nre:PacchettoParzialeNre", nsmgr);

                foreach (XmlNode c in completi)
                {
                    NrePacchetto pacchettoCompleto = new NrePacchetto();
                    pacchettoCompleto.CodRegione = c.SelectSingleNode("sisrt-nre:CodRegione", nsmgr).InnerText;
                    pacchettoCompleto.CodRagPacchetto = c.SelectSingleNode("sisrt-nre:CodRagPacchetto", nsmgr).InnerText;
                    pacchettoCompleto.IdentificativoPacchetto = c.SelectSingleNode("sisrt-nre:IdentificativoPacchetto", nsmgr).InnerText;
                    pacchettoCompleto.CodPacchetto = c.SelectSingleNode("sisrt-nre:CodPacchetto", nsmgr).InnerText;

                    // The four package codes joined form the prefix of each full NRE, and Replace
                    // strips it to leave the sequence part: codes joining to 123451 turn
                    // 1234510001 into 0001.
                    string infoPacchetto = pacchettoCompleto.CodRegione + pacchettoCompleto.CodRagPacchetto + pacchettoCompleto.IdentificativoPacchetto + pacchettoCompleto.CodPacchetto;
                    pacchettoCompleto.PrimoNrePacchetto = c.SelectSingleNode("sisrt-nre:PrimoNrePacchetto", nsmgr).InnerText.Replace(infoPacchetto, "");
                    pacchettoCompleto.UltimoNrePacchetto = c.SelectSingleNode("sisrt-nre:UltimoNrePacchetto", nsmgr).InnerText.Replace(infoPacchetto, "");

                    pacchetti.Add(pacchettoCompleto);
                }

                foreach (XmlNode p in parziali)
                {
                    string pacchettoCodRegione = p.SelectSingleNode("sisrt-nre:CodRegione", nsmgr).InnerText;
                    string pacchettoCodRag = p.SelectSingleNode("sisrt-nre:CodRagPacchetto", nsmgr).InnerText;
                    string pacchettoIdentificativo = p.SelectSingleNode("sisrt-nre:IdentificativoPacchetto", nsmgr).InnerText;
                    string pacchettoCodPacchetto = p.SelectSingleNode("sisrt-nre:CodPacchetto", nsmgr).InnerText;

                    // Partial packages with an empty CodPacchetto or CodRagPacchetto are skipped
                    // entirely, with none of their NREs added.
                    if (!String.IsNullOrEmpty(pacchettoCodPacchetto) && !String.IsNullOrEmpty(pacchettoCodRag))
                    {
                        XmlNodeList elementi = p.SelectNodes("sisrt-nre:ElencoNrePacchetto/sisrt-nre:Nre", nsmgr);
                        foreach (XmlNode e in elementi)
                        {
                            NrePacchetto nreParziale = new NrePacchetto();
                            nreParziale.CodRegione = pacchettoCodRegione;
                            nreParziale.CodRagPacchetto = pacchettoCodRag;
                            nreParziale.IdentificativoPacchetto = pacchettoIdentificativo;
                            nreParziale.CodPacchetto = pacchettoCodPacchetto;

                            string infoPacchetto = pacchettoCodRegione + pacchettoCodRag + pacchettoIdentificativo + pacchettoCodPacchetto;
                            nreParziale.PrimoNrePacchetto = e.InnerText.Replace(infoPacchetto, "");
                            nreParziale.UltimoNrePacchetto = e.InnerText.Replace(infoPacchetto, "");

                            pacchetti.Add(nreParziale);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is shown to the user here and then rethrown unchanged, so callers see
                // both the dialog and the exception.
                MessageBox.Show("Errore: " + ex.Message);
                throw;
            }

            return pacchetti;
        }

        /// <summary>
        /// Parses a QueryNreResFNRE response in which each available NRE arrives as one code,
        /// splitting the code by fixed positions into region, grouping, identifier and package.
        /// GetListaNreAssegnati uses this parser for its result.
        /// </summary>
        public List<NrePacchetto> InternalUnpackNreSingoliAssegnati(string response)
        {
            List<NrePacchetto> pacchetti = new List<NrePacchetto>();

            try
            {
                XmlDocument x = new XmlDocument();
                x.LoadXml(response);

                XmlNamespaceManager nsmgr = new XmlNamespaceManager(x.NameTable);
                nsmgr.AddNamespace("env", "http://schemas.xmlsoap.org/soap/envelope/");
                nsmgr.AddNamespace("sisrt", "http://www.regione.tornerix.it.org/sisrt/generic");
                nsmgr.AddNamespace("sisrt-nre", "http://www.regione.tornerix.it.org/sisrt/nre");
                nsmgr.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");

                XmlNodeList nreDisponibili = x.SelectNodes("//env:Envelope/env:Body/sisrt-nre:QueryNreResFNRE", nsmgr);

                foreach (XmlNode q in nreDisponibili)
                {
                    foreach (XmlNode e in q.ChildNodes)
                    {
                        // Name is the qualified name, prefix included, so Contains matches the
                        // element whatever prefix the response uses, and also any child whose name
                        // merely contains this text.
                        if (e.Name.Contains("NreDisponibileAss"))
                        {
                            string codice = e.InnerText;

                            NrePacchetto nreSingolo = new NrePacchetto();
                            // Fixed layout: three characters of region, two of grouping, one
                            // identifier, then a package code of five characters when the
                            // identifier is 2 and four otherwise. For 123452678901234 this gives
                            // 123, 45, 2, 67890 and leaves 1234; for 123451678901234 it gives 123,
                            // 45, 1, 6789 and leaves 01234. A code shorter than ten characters, or
                            // eleven with identifier 2, makes Substring throw
                            // ArgumentOutOfRangeException.
                            nreSingolo.CodRegione = codice.Substring(0, 3);
                            nreSingolo.CodRagPacchetto = codice.Substring(3, 2);
                            nreSingolo.IdentificativoPacchetto = codice.Substring(5, 1);
                            if (nreSingolo.IdentificativoPacchetto.Equals("2"))
                            {
                                nreSingolo.CodPacchetto = codice.Substring(6, 5);
                            }
                            else
                            {
                                nreSingolo.CodPacchetto = codice.Substring(6, 4);
                            }

                            string infoPacchetto = nreSingolo.CodRegione + nreSingolo.CodRagPacchetto + nreSingolo.IdentificativoPacchetto + nreSingolo.CodPacchetto;
                            nreSingolo.PrimoNrePacchetto = codice.Replace(infoPacchetto, "");
                            nreSingolo.UltimoNrePacchetto = codice.Replace(infoPacchetto, "");

                            pacchetti.Add(nreSingolo);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Errore: " + ex.Message);
                throw;
            }

            return pacchetti;
        }

        /// <summary>
        /// Throws when no reader holds a card. InternalSend calls it for every request carrying a
        /// certificate, so certificate-based calls fail before any network traffic when the card is
        /// out.
        /// </summary>
        private void InternalVerifyCard()
        {
            if (!scm.isAnySmartCardInserted())
            {
                throw new Exception("Nessuna carta inserita!");
            }
        }

        /// <summary>
        /// Returns the PIN already in the card data when it is non-empty. Otherwise, with askPin it
        /// asks the user and, on cancel, deletes the saved PIN file and throws PinException;
        /// without askPin it returns null and no PIN is set on the certificate.
        /// </summary>
        private string InternalVerifyPin(CardData cd, bool askPin, string cfMedico)
        {
            if (!string.IsNullOrEmpty(cd.Pin))
            {
                //Ritorno Pin Memorizzato in Memoria
                return cd.Pin;
            }
            else
            {
                string pin = null;
                if (askPin)
                {
                    pin = InternalChoosePin();
                    if (pin == null)
                    {
                        // Clearing the file on cancel means a later call without askPin finds no
                        // saved PIN instead of reusing the old one.
                        ClearPinFromFile(cfMedico);
                        throw new Millennium.Security.PinException("Nessun Pin Scelto", new Exception("Nessun Pin Scelto"));
                    }
                }

                return pin;
            }
        }

        /// <summary>
        /// Appends one exchange record through the named log4net logger TORNERIX: the type label on
        /// one line and the value, optionally passed through Crypto.EncryptText, on the next.
        /// Callers encrypt request and response bodies and pass error messages in clear. Failures
        /// of the write itself are swallowed.
        /// </summary>
        private void InternalLogMessage(string cfMedico, string name, string type, string value, bool encrypt)
        {
            string prefix = cfMedico + "_" + name;

            // The prefix, for example <cfMedico>_NRE, goes into log4net's per-thread context under
            // fileprefix, where the logger configuration can use it; it stays set on this thread
            // until the next call overwrites it.
            log4net.ThreadContext.Properties["fileprefix"] = prefix;

            string logConfigFile = System.IO.Path.Combine(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logCfg"), "TORNERIX.log.xml");
            // The TORNERIX log configuration is added again on every message.
            LoggerManager.AddToLogger("TORNERIX", new System.IO.FileInfo(logConfigFile));
            ILog Logger = log4net.LogManager.GetLogger("TORNERIX", "TORNERIX");

            try
            {
                string toSave = type + "\n" + (encrypt ? Crypto.EncryptText(value) : value) + "\n";
                Logger.Info(toSave);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the patient fiscal code from a CDA clinical document: the extension attribute of
        /// the patientRole id whose root matches the fiscal-code root. Returns null when no such id
        /// exists; a matching id without an extension attribute throws NullReferenceException.
        /// </summary>
        private string InternalPatSumGetCFPaziente(string patsumXml)
        {
            XmlDocument x = new XmlDocument();
            x.LoadXml(patsumXml);

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(x.NameTable);
            nsmgr.AddNamespace("r", "urn:hl7-org:v3");

            XmlNode nCF = x.SelectSingleNode("//r:ClinicalDocument/r:recordTarget/r:patientRole/r:id[@root='2.16.840.1.113883.2.9.4.3.2']", nsmgr);
            if (nCF != null)
            {
                return nCF.Attributes["extension"].InnerText;
            }

            return null;
        }

        /// <summary>
        /// Loads the certificate by the serial in cd.Id and, when cd.Pin is non-empty, sets it as
        /// the private key PIN. Any failure in setting the PIN is rethrown as PinException with the
        /// message Pin Errato!, which GetCertificate lets propagate. A certificate that isn't found
        /// gives null without any PIN check.
        /// </summary>
        private X509Certificate2 LoadCertificate(CardData cd)
        {
            X509Certificate2 cert = LoadCertificate(cd.Id);

            if (cert != null)
            {
                try
                {
                    if (!string.IsNullOrEmpty(cd.Pin))
                    {
                        cert.SetPinForPrivateKey(cd.Pin);
                    }
                }
                catch (Exception ex)
                {
                    throw new Millennium.Security.PinException("Pin Errato!", ex);
                }
            }

            return cert;
        }

        /// <summary>
        /// Searches the current user's personal store by serial number and returns the first match;
        /// validOnly false means expired or otherwise invalid certificates are returned too. Every
        /// exception, such as a store that can't be opened or a failed search, is swallowed and
        /// yields null.
        /// </summary>
        private X509Certificate2 LoadCertificate(string id)
        {
            X509Certificate2 cert = null;

            try
            {
                X509Store store = new X509Store("my", StoreLocation.CurrentUser);
                store.Open(OpenFlags.OpenExistingOnly);

                X509Certificate2Collection certificati = store.Certificates.Find(X509FindType.FindBySerialNumber, id, false);
                if (certificati.Count > 0)
                {
                    X509Certificate2Enumerator e = certificati.GetEnumerator();
                    e.MoveNext();
                    cert = e.Current;
                }

                store.Close();
            }
            catch
            {

            }

            return cert;
        }

        /// <summary>
        /// Reads CardData back from XML text produced by Serialize; XML that doesn't match makes
        /// XmlSerializer throw InvalidOperationException.
        /// </summary>
        public CardData Deserialize(string fileData)
        {
            MemoryStream mem = new MemoryStream(System.Text.Encoding.ASCII.GetBytes(fileData));
            XmlSerializer serial = new XmlSerializer(typeof(CardData));
            return (CardData)serial.Deserialize(mem);
        }

        /// <summary>
        /// Writes the card data to a memory stream with XmlSerializer, rewinds it so the reader
        /// starts at the beginning, and reads it back as text; GetCertificate(string, bool) returns
        /// this text.
        /// </summary>
        public string Serialize(CardData data)
        {
            MemoryStream mem = new MemoryStream();
            XmlSerializer serial = new XmlSerializer(data.GetType());
            serial.Serialize(mem, data);
            mem.Position = 0;
            return new StreamReader(mem).ReadToEnd();
        }

        /// <summary>
        /// Posts one message and returns the response body as text. A forced exchange file
        /// short-circuits everything; otherwise TLS settings, headers, content type, proxy and
        /// client certificate are set before the body is written, and the body is written before
        /// GetResponse. HTTP error replies become System.Web.HttpException with the status code and
        /// body; failures with no response become a plain Exception with the WebException's
        /// message.
        /// </summary>
        public string InternalSend(
            X509Certificate certificate,
            string message,
            string url,
            string proxyServer,
            string proxyUser,
            string proxyPassword,
            int timeout,
            bool debug,
            string debugDir,
            string sMethodName,
            string contentType = null,
            List<string> headers = null,
            string token = "")
        {
            if (string.IsNullOrEmpty(sMethodName))
                sMethodName = "InternalSend";

            // When the debug message manager has a forced exchange for this service and method
            // name, that text is returned at once: no card check, no network call and no LogFull
            // entry.
            string forcedResponse = ManagerProxy.getInstance().DebugMessageManager.GetForcedExchangeFile("Tornerix", sMethodName);
            if (!String.IsNullOrEmpty(forcedResponse))
            {
                return forcedResponse;
            }

            if (debug)
            {
                // With debug on, the outgoing message goes to the class logger before sending.
                Logger.Debug(message);
            }

            // Both settings are static on ServicePointManager and so apply to every later
            // HttpWebRequest in the process, not just this one. The callback accepts a server
            // certificate only when the platform reports no SSL policy errors, and only TLS 1.2
            // and 1.3 are offered.
            ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);

            Stream stream;

            // Each extra header is a single "Name: value" string; WebHeaderCollection.Add rejects
            // a string without a colon with ArgumentException.
            if (headers != null)
            {
                foreach (string header in headers)
                {
                    request.Headers.Add(header);
                }
            }

            // With a bearer token, SOAPAction is chosen by searching the message text for known
            // message names. Messages matching none of them, like the NRE requests, get no
            // SOAPAction from here and rely on the caller's header list.
            if (!string.IsNullOrEmpty(token))
            {
                request.Headers.Add("Authorization", "Bearer " + token);
                if (message.Contains("PRPA_IN201305UV02"))
                {
                    request.Headers.Add("SOAPAction", "urn:hl7-org:v3:PRPA_IN201305UV02");
                }
                if (message.Contains("PRPA_IN101305UV02"))
                {
                    request.Headers.Add("SOAPAction", "urn:hl7-org:v3:PRPA_IN101305UV02");
                }
                if (message.Contains("RCMR_IN000002UV02"))
                {
                    request.Headers.Add("SOAPAction", "urn:hl7-org:v3:RCMR_IN000002UV02");
                }
                if (message.Contains("RCMR_IN000023UV02"))
                {
                    request.Headers.Add("SOAPAction", "urn:hl7-org:v3:RCMR_IN000023UV02");
                }
                if (message.Contains("ConsultaPosizioneTicketRequest"))
                {
                    request.Headers.Add("SOAPAction", "urn:hl7-org:v3:ConsultaPosizioneTicketRequest");
                }
                if (message.Contains("MCCI_MT000200UV01"))
                {
                    request.Headers.Add("SOAPAction", "urn:hl7-org:v3:MCCI_MT000200UV01");
                }
            }
            else if (message.Contains("RCMR_IN000002UV02"))
            {
                // Without a token, only messages containing RCMR_IN000002UV02 get an explicit
                // empty SOAPAction from here; the others rely on the caller's header list.
                request.Headers.Add("SOAPAction", "");
            }

            // KeepAlive off makes each call use its own connection. Timeout is in milliseconds and
            // applies to both GetRequestStream and GetResponse.
            request.KeepAlive = false;
            request.Timeout = timeout;
            request.Method = "POST";
            // The SOAP 1.2 media type is the default; callers passing null or an empty string keep
            // it, as the certificate branches of the patient list, demographics and exemptions
            // calls do by passing "".
            request.ContentType = "application/soap+xml; charset=utf-8";
            if (!string.IsNullOrEmpty(contentType))
            {
                request.ContentType = contentType;
            }

            #region proxy

            if (!string.IsNullOrEmpty(proxyServer))
            {
                // The second argument bypasses the proxy for local addresses; credentials are
                // attached only when a proxy user name is given.
                WebProxy proxy = new WebProxy(proxyServer, true);
                if (!string.IsNullOrEmpty(proxyUser))
                {
                    proxy.Credentials = new NetworkCredential(proxyUser, proxyPassword);
                }
                request.Proxy = proxy;
            }

            #endregion

            if (certificate != null)
            {
                // A certificate means the card has to be present, so a missing card throws before
                // the connection is opened and before the certificate is attached.
                InternalVerifyCard();
                request.ClientCertificates.Add(certificate);
            }

            // StreamWriter uses UTF-8 by default and WriteLine adds a trailing line break to the
            // body; disposing the writer closes the request stream, which has to happen before
            // GetResponse.
            stream = request.GetRequestStream();
            using (var sw = new StreamWriter(stream))
            {
                sw.WriteLine(message);
                sw.Close();
            }
            try
            {
                // HttpWebRequest raises WebException for error statuses such as 4xx and 5xx, so
                // the status check below only meets other non-200 replies that arrive without an
                // exception, for example 202.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    try { stream?.Close(); }
                    catch { }

                    if (response == null)
                        throw new Exception("Nessuna risposta dal Server");
                    if (response.StatusCode != HttpStatusCode.OK)
                        throw new Exception(response.StatusDescription);

                    // The body is decoded with the charset taken from the response headers,
                    // falling back to UTF-8, then logged and returned.
                    Encoding encoding = GetEncodingFromResponse(response);

                    using (StreamReader personal = new StreamReader(response.GetResponseStream(), encoding))
                    {
                        string res = personal.ReadToEnd();
                        LogFull(request, response, message, res, sMethodName);
                        return res;
                    }
                }
            }
            catch (WebException e)
            {
                try { stream?.Close(); }
                catch { }

                // A WebException with a response is an HTTP error reply. Its body and headers are
                // optionally dumped to fixed files, the body is read with StreamReader's default
                // UTF-8, logged through LogFull and rethrown as HttpException so callers can
                // branch on the code, as GetNre and GetLibrettoVaccinalePaziente do for 500.
                if (e.Response != null)
                {
                    using (WebResponse response = e.Response)
                    {
                        string dataResponse = response.Serialize(false, null);
                        // Fixed names under the temp subfolder of the base directory, overwritten
                        // by each failure; WriteAllText doesn't create folders, so the temp folder
                        // has to exist when the debug setting is on.
                        string dataResponseFileName = System.IO.Path.Combine(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "temp"), "ReponseKO.xml");
                        string headersResponse = response.Headers.ToString().Replace("\r\n\r\n", "\r\n");
                        string headersResponseFileName = System.IO.Path.Combine(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "temp"), "ReponseKOHeaders.xml");
                        string debugSetting = "no";
                        if (ManagerProxy.getInstance() != null && ManagerProxy.getInstance().PropertiesManager != null)
                        {
                            debugSetting = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "debug", "");
                            if (string.IsNullOrEmpty(debugSetting))
                                debugSetting = "no";
                        }

                        // The dumps are written only when the regional mw_gate debug setting reads
                        // as true; a missing setting or a missing properties manager counts as no.
                        if (Utility.GenericUtils.string2logic(debugSetting))
                        {
                            System.IO.File.WriteAllText(dataResponseFileName, dataResponse);
                            System.IO.File.WriteAllText(headersResponseFileName, headersResponse);
                        }

                        string res = null;

                        using (Stream dataStream = response.GetResponseStream())
                        {
                            res = new StreamReader(dataStream).ReadToEnd();
                        }

                        HttpWebResponse realResponse = (HttpWebResponse)response;
                        LogFull(request, realResponse, message, res, sMethodName);
                        if (realResponse == null)
                            throw new Exception(res);
                        else
                            throw new System.Web.HttpException((int)realResponse.StatusCode, res);
                    }
                }
                else
                {
                    // No response, as with a timeout, a DNS failure or a refused connection,
                    // becomes a plain Exception with only the message, so callers log it in their
                    // general catch rather than the HTTP one.
                    throw new Exception(e.Message);
                }
            }
            catch (Exception)
            {
                try { stream?.Close(); }
                catch { }
                throw;
            }
        }

        /// <summary>
        /// Picks the text encoding for a response body by trying, in order, the response
        /// CharacterSet, a charset parameter inside Content-Type and the Content-Encoding header,
        /// then falls back to UTF-8. Names that Encoding.GetEncoding doesn't know throw
        /// ArgumentException, which just moves on to the next source.
        /// </summary>
        private Encoding GetEncodingFromResponse(HttpWebResponse oResponse)
        {
            var debugBuilder = new StringBuilder();

            Encoding encoding = null;

            string sCharset = oResponse.CharacterSet;
            string sContentType = oResponse.ContentType;
            string sContentEncoding = oResponse.ContentEncoding;

            debugBuilder.AppendLine("CharacterSet:" + sCharset);
            debugBuilder.AppendLine("ContentType:" + sContentType);
            debugBuilder.AppendLine("ContentEncoding:" + sContentEncoding);

            // Character Set della risposta
            if (!string.IsNullOrEmpty(sCharset))
            {
                try
                {
                    encoding = Encoding.GetEncoding(sCharset);
                }
                catch (ArgumentException)
                {
                    encoding = null;
                }
            }

            // Charset indicato nel Content Type
            if (encoding == null)
            {
                // Content-Type is split on semicolons and the first part starting with charset=,
                // case ignored, is used. For text/xml; Charset=ISO-8859-1 the part
                // Charset=ISO-8859-1 is trimmed, its first eight characters are cut, and
                // ISO-8859-1 is looked up.
                if (!string.IsNullOrEmpty(sContentType))
                {
                    string sContentTypeCharSet = sContentType
                        .Split(';')
                        .FirstOrDefault(oContentTypePart => oContentTypePart
                            .Trim()
                            .StartsWith("charset=", StringComparison.OrdinalIgnoreCase));
                    if (sContentTypeCharSet != null)
                    {
                        string sCleanContentTypeCharSet = sContentTypeCharSet
                            .Trim()
                            .Substring("charset=".Length)
                            .Trim();
                        try
                        {
                            encoding = Encoding.GetEncoding(sCleanContentTypeCharSet);
                        }
                        catch (ArgumentException)
                        {
                            encoding = null;
                        }
                    }
                    else
                    {
                        encoding = null;
                    }
                }
                else
                {
                    encoding = null;
                }
            }

            // Content Encoding della risposta
            if ((encoding == null) && (!string.IsNullOrEmpty(sContentEncoding)))
            {
                // Content-Encoding normally names a compression such as gzip rather than a
                // charset; GetEncoding rejects such names and the UTF-8 fallback applies.
                try
                {
                    encoding = Encoding.GetEncoding(sContentEncoding);
                }
                catch (ArgumentException)
                {
                    encoding = null;
                }
            }

            if (encoding == null)
            {
                encoding = Encoding.UTF8;
            }

            // The three header values and the chosen encoding name and code page are written as a
            // response entry to the debug log manager on every call.
            debugBuilder.AppendLine(string.Format("Encoding:{0} / {1}", encoding.EncodingName, encoding.CodePage));

            var debugFileName = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log"), "GetEncodingFromResponse.log");
            ManagerProxy.getInstance().DebugLogManager.LogResponse(debugBuilder.ToString(), "Tornerix", "GetEncodingFromResponse", ".xml");

            return encoding;
        }

        /// <summary>
        /// Queries the patients linked to a doctor within an optional care interval and status,
        /// returning the raw response XML. With a token no certificate is requested and the body
        /// goes as text/xml in UTF-8; without one, GetCertificate supplies the client certificate
        /// and InternalSend's default content type applies.
        /// </summary>
        public string GetListaPazienti(string cfMedico, DateTime? dataInizio, DateTime? dataFine, StatoPazienti stato, string url, bool askPin, int timeout, string proxyServer, string proxyUser, string proxyPassword, bool debug, string debugDir, string servicename, string token)
        {
            var methodName = "GetListaPazienti";
            StringBuilder envelope = new StringBuilder();
            envelope.AppendLine("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:urn=\"urn:hl7-org:v3\">");
            envelope.AppendLine("<soapenv:Header/>");
            envelope.AppendLine("<soapenv:Body>");
            envelope.Append(InternalGetCmdListaPazienti(cfMedico, dataInizio, dataFine, stato));
            envelope.AppendLine("</soapenv:Body>");
            envelope.AppendLine("</soapenv:Envelope>");

            string sUrl = URL_LISTAPAZIENTI;
            if (!string.IsNullOrEmpty(url))
            {
                sUrl = url;
            }

            var sMessage = envelope.ToString();
            var sLogMessage = sMessage;

            // The request is logged before any certificate prompt or network call, so a request
            // that fails later still leaves its record.
            InternalLogMessage(cfMedico, "LISTAPAZIENTI", "REQUEST", sLogMessage, true);

            try
            {
                CardData cardDataUsed = null;
                var certificate = string.IsNullOrEmpty(token) ? GetCertificate(cfMedico, askPin, out cardDataUsed) : null;
                string contentType = string.IsNullOrEmpty(token) ? "" : "text/xml; charset=utf-8";
                var sResponse = InternalSend(certificate, sMessage, sUrl, proxyServer, proxyUser, proxyPassword, timeout, debug, debugDir, methodName, contentType, null, token);

                sLogMessage = sResponse;
                InternalLogMessage(cfMedico, "LISTAPAZIENTI", "RESPONSE", sLogMessage, true);

                return sResponse;
            }
            catch (System.Web.HttpException e)
            {
                // HTTP errors are logged unencrypted with the status code in brackets, for example
                // [500] followed by the response body, and then rethrown with their original stack
                // trace.
                sLogMessage = "[" + e.GetHttpCode().ToString() + "] " + e.Message;
                InternalLogMessage(cfMedico, "LISTAPAZIENTI", "RESPONSE", sLogMessage, false);
                throw;
            }
            catch (Exception e)
            {
                sLogMessage = e.Message;
                InternalLogMessage(cfMedico, "LISTAPAZIENTI", "RESPONSE", sLogMessage, false);
                throw;
            }
        }

        /// <summary>
        /// Returns the client certificate for a doctor, trying in order the cached certificate,
        /// card data preset by SetCardData, the serial saved in the doctor's file, and finally an
        /// interactive choice. For the last two, the PIN comes from the saved file when askPin is
        /// false or from a dialog when it is true; the certificate is then reloaded with that PIN,
        /// serial and PIN are saved back to disk and both are cached.
        /// </summary>
        public X509Certificate2 GetCertificate(string cfMedico, bool askPin, out CardData carddata)
        {
            if (string.IsNullOrEmpty(cfMedico))
            {
                // An empty fiscal code is refused even when a certificate is already cached.
                throw new Exception("Nessun Codice Fiscale Specificato");
            }

            // Once a certificate is cached, every later call returns it and ignores askPin and
            // cfMedico, until ClearCertificate resets this field.
            if (this.certificate != null)
            {
                carddata = _cardData;
                return this.certificate;
            }

            // One fixed fiscal code turns off the PIN prompt, so for it the PIN can only come from
            // the saved file.
            if (cfMedico.Equals("TSTMDC80A01H501X"))
            {
                askPin = false;
            }

            X509Certificate2 cert = null;

            // Preset card data is used as is, without reading or writing any file. A serial not
            // found in the store caches null, so the next call repeats this branch instead of
            // falling back to the files.
            if (_cardData != null)
            {
                cert = LoadCertificate(_cardData);
                this.certificate = cert;

                carddata = _cardData;
                return this.certificate;
            }

            cert = InternalLoadSerialFromFile(cfMedico);

            var res = cert == null ? "nullo" : "non nullo";
            Logger.Debug("Certificato letto da seriale: " +  res);

            // No saved serial, or a serial whose certificate is gone from the store, leads to the
            // interactive choice; choosing nothing throws.
            if (cert == null)
            {
                cert = InternalChooseCertificate();
                if (cert == null)
                {
                    Logger.Debug("InternalChooseCertificate(): Nessun Certificato Scelto");
                    throw new Exception("Nessun Certificato Scelto");
                }
            }

            CardData cd = new CardData();
            cd.Id = cert.GetSerialNumberString();

            // With askPin false a PIN saved earlier is reused; with askPin true Pin stays null
            // here, so InternalVerifyPin shows the dialog every time this path runs.
            if (!askPin)
                cd.Pin = InternalLoadPinFromFile(cfMedico);

            cd.Pin = InternalVerifyPin(cd, askPin, cfMedico);

            Logger.Debug("CardData letto da seriale");
            Logger.Debug("cd.Id = " + cd.Id);
            // Only whether a PIN is present is logged, as three asterisks, not its value.
            Logger.Debug("cd.Pin = " + (string.IsNullOrEmpty(cd.Pin) ? "" : "***"));

            // The reload applies the PIN to the private key; a wrong PIN throws PinException here,
            // before anything is saved or cached, so the next call starts the lookup again.
            cert = LoadCertificate(cd);
            // Serial and PIN are saved for later sessions; a null PIN, as with askPin false and no
            // saved file, writes an empty PIN file.
            InternalSaveSerialToFile(cfMedico, cd.Id);
            InternalSavePinToFile(cfMedico, cd.Pin);
            this.certificate = cert;
            this._cardData = cd;

            carddata = _cardData;
            return this.certificate;
        }

        /// <summary>
        /// Reads the doctor's saved PIN and undoes the Base64 and DPAPI current-user protection. An
        /// empty file gives an empty string, which InternalVerifyPin treats as no PIN. Text that
        /// isn't valid Base64 or can't be unprotected by this user is returned exactly as read.
        /// </summary>
        private string InternalLoadPinFromFile(string cfMedico)
        {
            string fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.Combine("PDS\\TORNERIX\\", cfMedico + "_data.tmp"));

            if (!System.IO.File.Exists(fileName))
            {
                return null;
            }

            string toRet = null;
            using (var inFile = new StreamReader(fileName))
            {
                toRet = inFile.ReadToEnd();
            }

            if (!string.IsNullOrEmpty(toRet))
            {
                try
                {
                    toRet = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(toRet), null, DataProtectionScope.CurrentUser));
                }
                catch (FormatException)
                {
                }
                catch (CryptographicException)
                {
                }
            }

            return toRet;
        }

        /// <summary>
        /// Saves the PIN as Base64 of its DPAPI-protected UTF-8 bytes, scoped to the current
        /// Windows user, so only that user's profile can unprotect it; a null or empty PIN is
        /// written as is, leaving an empty file. Any earlier file is replaced.
        /// </summary>
        private void InternalSavePinToFile(string cfMedico, string pin)
        {
            string foldPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PDS\\TORNERIX\\");
            if (!System.IO.Directory.Exists(foldPath))
            {
                System.IO.Directory.CreateDirectory(foldPath);
            }

            using (var outfile = new StreamWriter(Path.Combine(foldPath, cfMedico + "_data.tmp")))
            {
                outfile.Write(string.IsNullOrEmpty(pin)
                    ? pin
                    : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(pin), null, DataProtectionScope.CurrentUser)));
            }
        }

        /// <summary>
        /// Looks a person up by regional identifier. It takes no token, so it uses the certificate
        /// path every time, with InternalSend's default SOAP 1.2 content type.
        /// </summary>
        public string GetAnagraficaPazienteById(string cfMedico, string idPaziente, string url, bool askPin, int timeout, string proxyServer, string proxyUser, string proxyPassword, bool debug, string debugDir, string servicename)
        {
            var methodName = "GetAnagraficaPazienteById";
            StringBuilder envelope = new StringBuilder();
            envelope.AppendLine("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:urn=\"urn:hl7-org:v3\">");
            envelope.AppendLine("<soapenv:Header/>");
            envelope.AppendLine("<soapenv:Body>");
            envelope.Append(InternalGetCmdAnagraficaPazienteById(idPaziente));
            envelope.AppendLine("</soapenv:Body>");
            envelope.AppendLine("</soapenv:Envelope>");

            string sUrl = URL_ANAGRAFICA;
            if (!string.IsNullOrEmpty(url))
            {
                sUrl = url;
            }

            var sMessage = envelope.ToString();
            var sLogMessage = sMessage;

            InternalLogMessage(cfMedico, "ANAGRAFICAPAZIENTE", "REQUEST", sLogMessage, true);

            try
            {
                CardData cd = null;
                var response = InternalSend(GetCertificate(cfMedico, askPin, out cd), sMessage, sUrl, proxyServer, proxyUser, proxyPassword, timeout, debug, debugDir, methodName, null, null, "");

                sLogMessage = response;
                InternalLogMessage(cfMedico, "ANAGRAFICAPAZIENTE", "RESPONSE", sLogMessage, true);

                return response;
            }
            catch (System.Web.HttpException e)
            {
                sLogMessage = "[" + e.GetHttpCode().ToString() + "] " + e.Message;
                InternalLogMessage(cfMedico, "ANAGRAFICAPAZIENTE", "RESPONSE", sLogMessage, false);
                throw;
            }
            catch (Exception e)
            {
                sLogMessage = e.Message;
                InternalLogMessage(cfMedico, "ANAGRAFICAPAZIENTE", "RESPONSE", sLogMessage, false);
                throw;
            }
        }

        /// <summary>
        /// Looks a patient up by fiscal code and optional gender, with the same
        /// token-or-certificate choice as GetListaPazienti; in token mode InternalSend adds the
        /// SOAPAction for PRPA_IN101305UV02.
        /// </summary>
        public string GetAnagraficaPaziente(string cfMedico, string cfPaziente, string sessoPaziente, string url, bool askPin, int timeout, string proxyServer, string proxyUser, string proxyPassword, bool debug, string debugDir, string servicename, string token)
        {
            var methodName = "GetAnagraficaPaziente";
            StringBuilder envelope = new StringBuilder();
            envelope.AppendLine("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:urn=\"urn:hl7-org:v3\">");
            envelope.AppendLine("<soapenv:Header/>");
            envelope.AppendLine("<soapenv:Body>");
            envelope.Append(InternalGetCmdAnagraficaPaziente(cfPaziente, sessoPaziente));
            envelope.AppendLine("</soapenv:Body>");
            envelope.AppendLine("</soapenv:Envelope>");

            string sUrl = URL_ANAGRAFICA;
            if (!string.IsNullOrEmpty(url))
            {
                sUrl = url;
            }

            var sMessage = envelope.ToString();
            var sLogMessage = sMessage;

            InternalLogMessage(cfMedico, "ANAGRAFICAPAZIENTE", "REQUEST", sLogMessage, true);

            try
            {
                CardData cardDataUsed = null;
                string contentType = string.IsNullOrEmpty(token) ? "" : "text/xml; charset=utf-8";
                var certificate = string.IsNullOrEmpty(token) ? GetCertificate(cfMedico, askPin, out cardDataUsed) : null;
                var sResponse = InternalSend(certificate, sMessage, sUrl, proxyServer, proxyUser, proxyPassword, timeout, debug, debugDir, methodName, contentType, null, token);

                sLogMessage = sResponse;
                InternalLogMessage(cfMedico, "ANAGRAFICAPAZIENTE", "RESPONSE", sLogMessage, true);

                return sResponse;
            }
            catch (System.Web.HttpException e)
            {
                sLogMessage = "[" + e.GetHttpCode().ToString() + "] " + e.Message;
                InternalLogMessage(cfMedico, "ANAGRAFICAPAZIENTE", "RESPONSE", sLogMessage, false);
                throw;
            }
            catch (Exception e)
            {
                sLogMessage = e.Message;
                InternalLogMessage(cfMedico, "ANAGRAFICAPAZIENTE", "RESPONSE", sLogMessage, false);
                throw;
            }
        }

        /// <summary>
        /// Asks the exemptions service for the patient's ticket position; the doctor's fiscal code
        /// goes into the request body as well as selecting the certificate. Token and certificate
        /// modes differ only as in GetListaPazienti.
        /// </summary>
        public string GetEsenzioniPaziente(string cfMedico, string cfPaziente, string url, bool askPin, int timeout, string proxyServer, string proxyUser, string proxyPassword, bool debug, string debugDir, string servicename, string token)
        {
            var methodName = "GetEsenzioniPaziente";

            StringBuilder envelope = new StringBuilder();
            envelope.AppendLine("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:con=\"http://www.regione.tornerix.it/sis/ConsultaFasciaReddito\">");
            envelope.AppendLine("<soapenv:Header/>");
            envelope.AppendLine("<soapenv:Body>");
            envelope.Append(InternalGetCmdEsenzioniPaziente(cfMedico, cfPaziente));
            envelope.AppendLine("</soapenv:Body>");
            envelope.AppendLine("</soapenv:Envelope>");

            string sUrl = URL_ESENZIONI;
            if (!string.IsNullOrEmpty(url))
            {
                sUrl = url;
            }

            var sMessage = envelope.ToString();
            var sLogMessage = sMessage;

            InternalLogMessage(cfMedico, "ESENZIONIPAZIENTE", "REQUEST", sLogMessage, true);

            try
            {
                CardData cardDataUsed = null;
                string contentType = string.IsNullOrEmpty(token) ? "" : "text/xml; charset=utf-8";
                var certificate = string.IsNullOrEmpty(token) ? GetCertificate(cfMedico, askPin, out cardDataUsed) : null;
                var sResponse = InternalSend(certificate, sMessage, sUrl, proxyServer, proxyUser, proxyPassword, timeout, debug, debugDir, methodName, contentType, null, token);

                sLogMessage = sResponse;
                InternalLogMessage(cfMedico, "ESENZIONIPAZIENTE", "RESPONSE", sLogMessage, true);

                return sResponse;
            }
            catch (System.Web.HttpException e)
            {
                sLogMessage = "[" + e.GetHttpCode().ToString() + "] " + e.Message;
                InternalLogMessage(cfMedico, "ESENZIONIPAZIENTE", "RESPONSE", sLogMessage, false);
                throw;
            }
            catch (Exception e)
            {
                sLogMessage = e.Message;
                InternalLogMessage(cfMedico, "ESENZIONIPAZIENTE", "RESPONSE", sLogMessage, false);
                throw;
            }
        }

        /// <summary>
        /// Requests NREs for a doctor. The url argument isn't read: the endpoint is the regional
        /// setting url_nre, or URL_NRE when that is empty. An empty tipo defaults to L0.
        /// </summary>
        public string GetNre(string cfMedico, string tipo, string url, bool askPin, int timeout, string proxyServer, string proxyUser, string proxyPassword, bool debug, string debugDir, string servicename, string token)
        {
            var methodName = "GetNre";

            if (string.IsNullOrEmpty(tipo))
            {
                tipo = "L0";
            }

            StringBuilder envelopeNre = new StringBuilder();
            envelopeNre.AppendLine("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:nre=\"http://www.regione.tornerix.it.org/sisrt/nre\">");
            envelopeNre.AppendLine("<soapenv:Header/>");
            envelopeNre.AppendLine("<soapenv:Body>");
            envelopeNre.Append(InternalGetCmdNre(cfMedico, tipo));
            envelopeNre.AppendLine("</soapenv:Body>");
            envelopeNre.AppendLine("</soapenv:Envelope>");

            string sUrl = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(@"mw_gate\TORNERIX", "url_nre", "");
            if (string.IsNullOrEmpty(sUrl))
            {
                sUrl = URL_NRE;
            }

            var sMessage = envelopeNre.ToString();
            var sLogMessage = sMessage;

            InternalLogMessage(cfMedico, "NRE", "REQUEST", sLogMessage, true);

            try
            {
                // An empty quoted SOAPAction is sent in both modes; in token mode InternalSend's
                // content checks don't match this message, so this stays its only SOAPAction.
                List<string> headers = new List<string>() { "SOAPAction: \"\"" };
                CardData cardDataUsed = null;
                var certificate = string.IsNullOrEmpty(token) ? GetCertificate(cfMedico, askPin, out cardDataUsed) : null;
                // In certificate mode the content type is text/xml; with no charset parameter,
                // while token mode names UTF-8.
                string contentType = string.IsNullOrEmpty(token) ? "text/xml;" : "text/xml; charset=utf-8";
                var sResponse = InternalSend(certificate, sMessage, sUrl, proxyServer, proxyUser, proxyPassword, timeout, debug, debugDir, methodName, contentType, headers, token);

                sLogMessage = sResponse;
                InternalLogMessage(cfMedico, "NRE", "RESPONSE", sLogMessage, true);

                return sResponse;
            }
            catch (System.Web.HttpException e)
            {
                sLogMessage = "[" + e.GetHttpCode().ToString() + "] " + e.Message;
                InternalLogMessage(cfMedico, "NRE", "RESPONSE", sLogMessage, false);

                // An HTTP 500 is returned as a normal result: the HttpException message is the
                // response body, so the caller gets that text instead of an exception. Other codes
                // are rethrown.
                if (e.GetHttpCode() == 500)
                {
                    return e.Message;
                }

                throw;
            }
            catch (Exception e)
            {
                sLogMessage = e.Message;
                InternalLogMessage(cfMedico, "NRE", "RESPONSE", sLogMessage, false);
                throw;
            }
        }

        /// <summary>
        /// Builds an EventoClinico request for interaction RFC 251 asking for a patient's
        /// vaccination record, with the doctor and patient identifiers in the SISPCVacRequest body.
        /// The message date and Scadenza are both today at noon, and a fresh GUID is the message
        /// id.
        /// </summary>
        private StringBuilder InternalGetCmdLibrettoVaccinalePaziente(string idMedico, string idPaziente)
        {
            DateTime oggi = DateTime.Now;
            string guid = Guid.NewGuid().ToString();

            StringBuilder cmd = new StringBuilder();
            cmd.AppendLine("<EventoClinico xmlns=\"http://regione.tornerix.it/sis/generic\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"http://regione.tornerix.it/sis/generic Evento_20090910.xsd\" versione=\"98.6\">");
            cmd.AppendLine("<IntestazioneRichiesta>");
            cmd.AppendLine("<QIdMessaggio>");
            cmd.AppendLine("<Dominio estensione=\"LAB123456789\" radice=\"2.16.2883.11.223.99\" />");
            cmd.AppendLine("<Id>" + guid + "</Id>");
            cmd.AppendLine("</QIdMessaggio>");
            cmd.AppendLine("<TipoComunicazione>T</TipoComunicazione>");
            cmd.AppendLine("<Data>" + oggi.ToString("yyyy-MM-dd") + "T12:00:00</Data>");
            cmd.AppendLine("<Interazione>");
            cmd.AppendLine("<RFC>251</RFC>");
            cmd.AppendLine("<Versione>1</Versione>");
            cmd.AppendLine("<Scenario>2</Scenario>");
            cmd.AppendLine("</Interazione>");
            cmd.AppendLine("<Scadenza>" + oggi.ToString("yyyy-MM-dd") + "T12:00:00</Scadenza>");
            cmd.AppendLine("<ModalitaRisposta>I</ModalitaRisposta>");
            cmd.AppendLine("<ModalitaAck>E</ModalitaAck>");

            cmd.AppendLine("</IntestazioneRichiesta>");
            cmd.AppendLine("<Corpo>");
            cmd.AppendLine("<tns:SISPCVacRequest xsi:schemaLocation=\"http://regione.tornerix.it/rfc251/vaccinazioni ../schemi/vaccinazioniRequest.xsd\"");
            cmd.AppendLine("xmlns:tns=\"http://regione.tornerix.it/rfc251/vaccinazioni\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">");
            cmd.AppendLine("<tns:Richiesta>2</tns:Richiesta>");
            cmd.AppendLine("<tns:Medico>" + idMedico + "</tns:Medico>");
            cmd.AppendLine("<tns:Assistito>" + idPaziente + "</tns:Assistito>");
            cmd.AppendLine("</tns:SISPCVacRequest>");
            cmd.AppendLine("</Corpo>");
            cmd.AppendLine("</EventoClinico>");

            return cmd;
        }

        /// <summary>
        /// Gets immunization data without InternalSend or a certificate: a token is obtained by
        /// raising the TORNERIX_TOKEN event, the doctor's user id arrives hex-encoded and is
        /// decoded, and the wrapper's ImmunizationRetrieve result is returned unchanged. Logging
        /// goes through a DelegateLogHelper handed over inside a dictionary.
        /// </summary>
        public string GetInadempienzePaziente(string sMedicoUserID, string sMedicoCF, string sMedicoCUR, string sPazienteCF, string sPazienteCur, string sRegioneCode, string sASLCode)
        {
            var token = Utility.PdsNotificationHelper.NotificaEvento("TORNERIX_TOKEN", "empty", "", 10_000).ToString();
            var oCmsClient = new MilleFSEWrapper.MilleFSEWrapper("TORNERIX", sMedicoCF, sRegioneCode, sASLCode, null, null);

            var wLogHelper = new DelegateLogHelper(DaoTools.GetLogFunction("TORNERIX.InadempienzePaziente"), DaoTools.GetLogFileFunction("TORNERIX"));
            var wLogObject = new Dictionary<string, object> { { "logHelper", wLogHelper },  };
            var sUserID = Eu.Dedalus.MilleCommons.Beans.Beans.GenericExtensionMethods.HexToString(sMedicoUserID);

            var oResponse = oCmsClient.ImmunizationRetrieve(sUserID, sMedicoCUR, sPazienteCur, wLogObject, token);

            return oResponse;
        }

        /// <summary>
        /// Sends the vaccination record request with the certificate, a fixed SOAPAction header and
        /// text/xml UTF-8 content type; there is no token mode. An HTTP 500 is returned as text, as
        /// in GetNre.
        /// </summary>
        public string GetLibrettoVaccinalePaziente(string cfMedico,  string idMedico, string idPaziente, string url, bool askPin, int timeout, string proxyServer, string proxyUser, string proxyPassword, bool debug, string debugDir)
        {
            var methodName = "GetLibrettoVaccinalePaziente";

            StringBuilder envelopeLibretto = new StringBuilder();
            envelopeLibretto.AppendLine(@"<soapenv:Envelope xmlns:soapenv=""http://schemas.xmlsoap.org/soap/envelope/"">");
            envelopeLibretto.AppendLine(@"<soapenv:Header/>");
            envelopeLibretto.AppendLine(@"<soapenv:Body>");
            envelopeLibretto.Append(InternalGetCmdLibrettoVaccinalePaziente(idMedico, idPaziente));
            envelopeLibretto.AppendLine(@"</soapenv:Body>");
            envelopeLibretto.AppendLine(@"</soapenv:Envelope>");

            string sUrl = URL_VACCINI_SERVIZIO;
            if (!string.IsNullOrEmpty(url))
            {
                sUrl = url;
            }

            var sMessage = envelopeLibretto.ToString();
            var sLogMessage = sMessage;

            InternalLogMessage(cfMedico, "VACCINI", "REQUEST", sLogMessage, true);

            try
            {
                List<string> headers = new List<string>() { "SOAPAction: \"http://regione.tornerix.it/sis/generic/service/EventoClinicoReqResPort/InvioEventoRequest\"" };
                CardData cardDataUsed = null;

                var sResponse =  InternalSend(GetCertificate(cfMedico, askPin, out cardDataUsed), sMessage, sUrl, proxyServer, proxyUser, proxyPassword, timeout, debug, debugDir, methodName, "text/xml; charset=utf-8;", headers, "");


                sLogMessage = sResponse;
                InternalLogMessage(cfMedico, "VACCINI", "RESPONSE", sLogMessage, true);

                return sResponse;
            }
            catch (System.Web.HttpException e)
            {
                sLogMessage = "[" + e.GetHttpCode().ToString() + "] " + e.Message;
                InternalLogMessage(cfMedico, "VACCINI", "RESPONSE", sLogMessage, false);

                if (e.GetHttpCode() == 500)
                {
                    return e.Message;
                }

                throw;
            }
            catch (Exception e)
            {
                sLogMessage = e.Message;
                InternalLogMessage(cfMedico, "VACCINI", "RESPONSE", sLogMessage, false);
                throw;
            }
        }

        /// <summary>
        /// Builds the assigned-NRE query with its own namespace declarations, since the envelope
        /// GetListaNreAssegnati wraps it in binds only soapenv and urn.
        /// </summary>
        private StringBuilder InternalGetCmdListaNreAssegnati(string cfMedico)
        {
            DateTime oggi = DateTime.Now;
            string guid = System.Guid.NewGuid().ToString();

            StringBuilder cmd = new StringBuilder();
            cmd.Append("<sisrt-nre:QueryNreReqFNRE xmlns:sisrt=\"http://www.regione.tornerix.it.org/sisrt/generic\" ");
            cmd.Append("xmlns:sisrt-nre=\"http://www.regione.tornerix.it.org/sisrt/nre\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" ");
            cmd.Append("xsi:schemaLocation=\"http://www.regione.tornerix.it.org/sisrt/nre ../Schema/GestioneAssegnazioneNre.xsd \">");
            cmd.Append("<sisrt-nre:IdMessaggio>" + guid + "</sisrt-nre:IdMessaggio>");
            cmd.Append("<sisrt-nre:Data>" + oggi.ToString("yyyy-MM-dd") + "T12:00:00</sisrt-nre:Data>");
            cmd.Append("<sisrt-nre:CodiceFiscale>" + cfMedico + "</sisrt-nre:CodiceFiscale>");
            cmd.Append("</sisrt-nre:QueryNreReqFNRE>");

            return cmd;
        }

        /// <summary>
        /// Lists the NREs assigned to a doctor and returns them parsed by
        /// InternalUnpackNreSingoliAssegnati. Like GetNre, it takes its endpoint from the url_nre
        /// setting instead of the url argument.
        /// </summary>
        public List<NrePacchetto> GetListaNreAssegnati(string cfMedico, string url, bool askPin, int timeout, string proxyServer, string proxyUser, string proxyPassword, bool debug, string debugDir, string servicename, string token)
        {
            var methodName = "GetListaNreAssegnati";
            StringBuilder envelopeNre = new StringBuilder();
            envelopeNre.AppendLine("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:urn=\"urn:hl7-org:v3\">");
            envelopeNre.AppendLine("<soapenv:Header/>");
            envelopeNre.AppendLine("<soapenv:Body>");
            envelopeNre.Append(InternalGetCmdListaNreAssegnati(cfMedico));
            envelopeNre.AppendLine("</soapenv:Body>");
            envelopeNre.AppendLine("</soapenv:Envelope>");

            string sUrl = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(@"mw_gate\TORNERIX", "url_nre", "");
            if (string.IsNullOrEmpty(sUrl))
            {
                sUrl = URL_NRE;
            }

            var sMessage = envelopeNre.ToString();
            var sLogMessage = sMessage;

            try
            {
                InternalLogMessage(cfMedico, "NRE", "REQUEST", sLogMessage, true);

                // When the national setting TORNERIX_forced_response is yes, in any case, the
                // response comes from the forced exchange file with an empty method name: no
                // certificate, no network call and no HTTP error path, though the text is still
                // logged and parsed.
                var forcedResponse = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("mw_gate", "TORNERIX_forced_response");
                string sResponse = string.Empty;

                if (!string.IsNullOrWhiteSpace(forcedResponse) && forcedResponse.ToLower() == "yes")
                {
                    sResponse = ManagerProxy.getInstance().DebugMessageManager.GetForcedExchangeFile("TORNERIX", "");
                }
                else
                {
                    List<string> headers = new List<string>() { "SOAPAction: \"\"" };
                    CardData cardDataUsed = null;
                    var certificate = string.IsNullOrEmpty(token) ? GetCertificate(cfMedico, askPin, out cardDataUsed) : null;
                    string contentType = string.IsNullOrEmpty(token) ? "text/xml;" : "text/xml; charset=utf-8";
                    sResponse = InternalSend(certificate, sMessage, sUrl, proxyServer, proxyUser, proxyPassword, timeout, debug, debugDir, methodName, contentType, headers, token);
                }

                sLogMessage = sResponse;
                InternalLogMessage(cfMedico, "NRE", "RESPONSE", sLogMessage, true);

                return InternalUnpackNreSingoliAssegnati(sResponse);
            }
            catch (System.Web.HttpException e)
            {
                sLogMessage = "[" + e.GetHttpCode().ToString() + "] " + e.Message;
                InternalLogMessage(cfMedico, "NRE", "RESPONSE", sLogMessage, false);

                // Both catches log and rethrow; a parse error from the unpack step reaches the
                // general catch after the parser has already shown its own message box.
                throw e;
            }
            catch (Exception e)
            {
                sLogMessage = e.Message;
                InternalLogMessage(cfMedico, "NRE", "RESPONSE", sLogMessage, false);
                throw e;
            }
        }

        /// <summary>
        /// Sends a 59-bis flow document wrapped by InternalGetCmdFlussi59Bis, with the certificate
        /// and InternalSend's default content type; there is no token mode.
        /// </summary>
        public string InviaFlussi59Bis(string cfMedico, string flussiXml, string url, bool askPin, int timeout, string proxyServer, string proxyUser, string proxyPassword, bool debug, string debugDir, string servicename)
        {
            var methodName = "InviaFlussi59Bis";
            StringBuilder envelope = new StringBuilder();
            envelope.AppendLine(@"<soapenv:Envelope xmlns:soapenv=""http://schemas.xmlsoap.org/soap/envelope/"">");
            envelope.AppendLine(@"<soapenv:Body>");
            envelope.Append(InternalGetCmdFlussi59Bis(flussiXml));
            envelope.AppendLine(@"</soapenv:Body>");
            envelope.AppendLine(@"</soapenv:Envelope>");

            string sUrl = URL_FLUSSI59BIS;
            if (!string.IsNullOrEmpty(url))
            {
                sUrl = url;
            }

            var sMessage = envelope.ToString();
            var sLogMessage = sMessage;

            InternalLogMessage(cfMedico, "FLUSSI59BIS", "REQUEST", sMessage, true);

            try
            {
                CardData cd = null;
                var response = InternalSend(GetCertificate(cfMedico, askPin, out cd), sMessage, sUrl, proxyServer, proxyUser, proxyPassword, timeout, debug, debugDir, methodName, null, null, "");

                sLogMessage = response;
                InternalLogMessage(cfMedico, "FLUSSI59BIS", "RESPONSE", sLogMessage, true);

                return response;
            }
            catch (System.Web.HttpException e)
            {
                sLogMessage = "[" + e.GetHttpCode().ToString() + "] " + e.Message;
                InternalLogMessage(cfMedico, "FLUSSI59BIS", "RESPONSE", sLogMessage, false);
                throw;
            }
            catch (Exception e)
            {
                sLogMessage = e.Message;
                InternalLogMessage(cfMedico, "FLUSSI59BIS", "RESPONSE", sLogMessage, false);
                throw;
            }
        }

        /// <summary>
        /// Same EventoClinico wrapper as the patient summary but for interaction RFC 194, with
        /// communication type T and the date fixed at noon; the document is inserted with only the
        /// exact version-1.0 declaration stripped.
        /// </summary>
        private StringBuilder InternalGetCmdFlussi59Bis(string flussiXml)
        {
            DateTime oggi = DateTime.Now;
            string guid = Guid.NewGuid().ToString();

            StringBuilder cmd = new StringBuilder();
            cmd.AppendLine("<EventoClinico xmlns=\"http://regione.tornerix.it/sis/generic\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"http://regione.tornerix.it/sis/generic Evento_20090910.xsd\" versione=\"98.6\">");
            cmd.AppendLine("<IntestazioneRichiesta>");
            cmd.AppendLine("<QIdMessaggio>");
            cmd.AppendLine("<Dominio estensione=\"LAB123456789\" radice=\"2.16.2883.11.223.99\" />");
            cmd.AppendLine("<Id>" + guid + "</Id>");
            cmd.AppendLine("</QIdMessaggio>");
            cmd.AppendLine("<TipoComunicazione>T</TipoComunicazione>");
            cmd.AppendLine("<Data>" + oggi.ToString("yyyy-MM-dd") + "T12:00:00</Data>");
            cmd.AppendLine("<Interazione>");
            cmd.AppendLine("<RFC>194</RFC>");
            cmd.AppendLine("<Versione>1</Versione>");
            cmd.AppendLine("<Scenario>2</Scenario>");
            cmd.AppendLine("</Interazione>");
            cmd.AppendLine("<ModalitaRisposta>I</ModalitaRisposta>");
            cmd.AppendLine("<ModalitaAck>E</ModalitaAck>");
            cmd.AppendLine("</IntestazioneRichiesta>");
            cmd.AppendLine("<Corpo>");

            cmd.Append(flussiXml.Replace("<?xml version=\"1.0\"?>", ""));

            cmd.AppendLine("</Corpo>");
            cmd.AppendLine("</EventoClinico>");

            return cmd;
        }

        /// <summary>
        /// Sends a patient summary through the certificate path. An optional regional switch lets
        /// the user edit the request on disk before sending, and the response log entries are
        /// tagged |01| for success, |02| for HTTP errors and |03| for other failures, with the
        /// target URL put before the request entry.
        /// </summary>
        public string InviaPatientSummary(string cfMedico, string patsumXml, string url, bool askPin, int timeout, string proxyServer, string proxyUser, string proxyPassword, bool debug, string debugDir, string servicename)
        {
            var methodName = "InviaPatientSummary";
            StringBuilder envelope = new StringBuilder();
            envelope.AppendLine(@"<soapenv:Envelope xmlns:soapenv=""http://schemas.xmlsoap.org/soap/envelope/"">");
            envelope.AppendLine(@"<soapenv:Body>");
            envelope.Append(InternalGetCmdPatientSummary(patsumXml));
            envelope.AppendLine(@"</soapenv:Body>");
            envelope.AppendLine(@"</soapenv:Envelope>");

            string sUrl = URL_PATSUM;
            if (!string.IsNullOrEmpty(url))
            {
                sUrl = url;
            }

            var sMessage = envelope.ToString();

            var debug2= "no";
            if (ManagerProxy.getInstance() != null && ManagerProxy.getInstance().PropertiesManager != null)
            {
                debug2 = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "Tornerix_abilita_override_request", "");
                if (string.IsNullOrEmpty(debug2))
                    debug2 = "no";
            }

            // When Tornerix_abilita_override_request reads as true, the message is written to
            // temp\ModifiedRequest2.xml, a blocking message box waits for OK, and the file is read
            // back, so any edit made meanwhile is what gets sent. The temp folder must already
            // exist.
            if (Utility.GenericUtils.string2logic(debug2))
            {
                string dataRequestFileName = System.IO.Path.Combine(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "temp"), "ModifiedRequest2.xml");
                System.IO.File.WriteAllText(dataRequestFileName, sMessage);
                System.Windows.Forms.MessageBox.Show("File richiesta2 modificato in:\r\n\r\n" + dataRequestFileName + ";\r\n\r\nla richiesta verrà letta nuovamente prima di essere inviata, dopo aver premuto OK.", "Attenzione");
                sMessage = System.IO.File.ReadAllText(dataRequestFileName);
            }

            var sLogMessage = sMessage;
            sLogMessage = "URL: " + sUrl + "\r\n" + sLogMessage;

            InternalLogMessage(cfMedico, "PATIENTSUMMARY", "REQUEST", sLogMessage, true);

            try
            {
                CardData cd = null;
                var response = InternalSend(GetCertificate(cfMedico, askPin, out cd), sMessage, sUrl, proxyServer, proxyUser, proxyPassword, timeout, debug, debugDir, methodName, null, null, "");

                sLogMessage = response;
                sLogMessage = "|01|-" + sLogMessage;
                InternalLogMessage(cfMedico, "PATIENTSUMMARY", "RESPONSE", sLogMessage, true);

                return response;
            }
            catch (System.Web.HttpException e)
            {
                // Here a line break follows the bracketed HTTP code, before the body.
                sLogMessage = "[" + e.GetHttpCode().ToString() + "]  \r\n" + e.Message;
                sLogMessage = "|02|-" + sLogMessage;
                InternalLogMessage(cfMedico, "PATIENTSUMMARY", "RESPONSE", sLogMessage, false);

                throw;
            }
            catch (Exception e)
            {
                sLogMessage = e.Message;
                sLogMessage = "|03|-" + sLogMessage;
                InternalLogMessage(cfMedico, "PATIENTSUMMARY", "RESPONSE", sLogMessage, false);
                throw;
            }
        }

        /// <summary>
        /// Presets the card data GetCertificate uses when nothing is cached yet. It doesn't clear
        /// an already cached certificate, so after a successful GetCertificate it has no effect
        /// until ClearCertificate.
        /// </summary>
        public void SetCardData(CardData carddata)
        {
            this._cardData = carddata;
        }

        /// <summary>
        /// The serial file, the in-memory card data and the cached certificate are cleared. The
        /// PIN file is left as it is.
        /// </summary>
        public void ClearCertificate(string cfMedico)
        {
            // With the serial file gone and both fields cleared, the next GetCertificate without
            // SetCardData goes straight to the interactive certificate choice.
            InternalClearSerialFromFile(cfMedico);

            if (_cardData != null)
            {
                _cardData = null;
            }
            this.certificate = null;
        }

        /// <summary>
        /// Deletes &lt;cfMedico&gt;_aut.tmp if present; a missing file is not an error.
        /// </summary>
        private void InternalClearSerialFromFile(string cfMedico)
        {
            string fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.Combine("PDS\\TORNERIX\\", cfMedico + "_aut.tmp"));
            if (System.IO.File.Exists(fileName))
            {
                System.IO.File.Delete(fileName);
            }
        }

        /// <summary>
        /// Deletes the saved PIN file, so a later call with askPin false runs without a PIN.
        /// InternalVerifyPin calls it when the PIN dialog is cancelled.
        /// </summary>
        public void ClearPinFromFile(string cfMedico)
        {
            string fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.Combine("PDS\\TORNERIX\\", cfMedico + "_data.tmp"));
            if (System.IO.File.Exists(fileName))
            {
                System.IO.File.Delete(fileName);
            }
        }

        public void Init()
        {
        }

        /// <summary>
        /// Passed as the debug flag by the short overloads below; in InternalSend it sends the
        /// outgoing message to the class logger.
        /// </summary>
        public bool Debug { get; set; }

        public string Debugdir { get; set; }

        /// <summary>
        /// Runs the certificate lookup and returns the resulting card data as XML text from
        /// Serialize instead of the certificate itself.
        /// </summary>
        public string GetCertificate(string cfMedico, bool askPin)
        {
            CardData carddata;
            GetCertificate(cfMedico, askPin, out carddata);
            return Serialize(carddata);
        }

        /// <summary>
        /// An empty date is an open end of the interval.
        /// </summary>
        public string GetListaPazienti(string cfMedico, string dataInizio, string dataFine, StatoPazienti stato, string url, bool askPin, int timeout, string proxyServer, string proxyUser, string proxyPassword, string token)
        {
            // DateTime.Parse uses the current culture, so the text must follow its date format; an
            // unparseable string throws FormatException before any request is built.
            DateTime? inizio = string.IsNullOrEmpty(dataInizio) ? (DateTime?)null : DateTime.Parse(dataInizio);
            DateTime? fine = string.IsNullOrEmpty(dataFine) ? (DateTime?)null : DateTime.Parse(dataFine);
            return GetListaPazienti(cfMedico, inizio, fine, stato, url, askPin, timeout, proxyServer, proxyUser, proxyPassword, Debug, Debugdir, null, token);
        }

        /// <summary>
        /// These short overloads supply the Debug and Debugdir properties and a null service name,
        /// and otherwise pass their arguments through unchanged.
        /// </summary>
        public string GetAnagraficaPaziente(string cfMedico, string cfPaziente, string sessoPaziente, string url, bool askPin, int timeout, string proxyServer, string proxyUser, string proxyPassword, string token)
        {
            return GetAnagraficaPaziente(cfMedico, cfPaziente, sessoPaziente, url, askPin, timeout, proxyServer, proxyUser, proxyPassword, Debug, Debugdir, null, token);
        }

        public string GetAnagraficaPazienteById(string cfMedico, string idPaziente, string url, bool askPin, int timeout, string proxyServer, string proxyUser, string proxyPassword)
        {
            return GetAnagraficaPazienteById(cfMedico, idPaziente, url, askPin, timeout, proxyServer, proxyUser, proxyPassword, Debug, Debugdir, null);
        }

        public string GetEsenzioniPaziente(string cfMedico, string cfPaziente, string url, bool askPin, int timeout, string proxyServer, string proxyUser, string proxyPassword, string token)
        {
            return GetEsenzioniPaziente(cfMedico, cfPaziente, url, askPin, timeout, proxyServer, proxyUser, proxyPassword, Debug, Debugdir, null, token);
        }

        public string GetNre(string cfMedico, string tipo, string url, bool askPin, int timeout, string proxyServer, string proxyUser, string proxyPassword, string token)
        {
            return GetNre(cfMedico, tipo, url, askPin, timeout, proxyServer, proxyUser, proxyPassword, Debug, Debugdir, null, token);
        }

        public string InviaPatientSummary(string cfMedico, string patsumXml, string url, bool askPin, int timeout, string proxyServer, string proxyUser, string proxyPassword)
        {
            return InviaPatientSummary(cfMedico, patsumXml, url, askPin, timeout, proxyServer, proxyUser, proxyPassword, Debug, Debugdir, null);
        }

        public string GetLibrettoVaccinalePaziente(string cfMedico, string idMedico, string idPaziente, string url, bool askPin, int timeout, string proxyServer, string proxyUser, string proxyPassword)
        {
            return GetLibrettoVaccinalePaziente(cfMedico, idMedico, idPaziente, url, askPin, timeout, proxyServer, proxyUser, proxyPassword, Debug, Debugdir);
        }

        /// <summary>
        /// The form is read as a SchedaTSE, so text that isn't one fails, and sent as the serializer
        /// writes it, with the sign-in token, to the regional setting url_scheda_valutazione.
        /// </summary>
        public string InviaSchedaValutazioneSanitaria(string xml)
        {
            var methodName = "InviaSchedaValutazioneSanitaria";
            XmlSerializer serial = new XmlSerializer(typeof(SchedaTSE));
            // The input is parsed into SchedaTSE and written back by the same serializer, so only
            // what SchedaTSE maps survives: elements it doesn't know are dropped from what is
            // sent.
            SchedaTSE scheda = (SchedaTSE)serial.Deserialize(new StringReader(xml));
            // The bearer token comes from the TORNERIX_TOKEN event, as in GetInadempienzePaziente,
            // so the request goes without a certificate.
            var token = Utility.PdsNotificationHelper.NotificaEvento("TORNERIX_TOKEN", "empty", "", 10_000).ToString();

            StringBuilder envelope = new StringBuilder();
            envelope.AppendLine(@"<soapenv:Envelope xmlns:soapenv=""http://schemas.xmlsoap.org/soap/envelope/"">");
            envelope.AppendLine(@"<soapenv:Body>");
            // XmlWriter writes straight into the envelope StringBuilder; the XML declaration is
            // left out because it can't appear inside the SOAP body, and disposing the writer
            // flushes it before the closing tags are added.
            using (XmlWriter writer = XmlWriter.Create(envelope, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                serial.Serialize(writer, scheda);
            }
            // Puts the closing body tag on its own line after the serialized form.
            envelope.AppendLine();
            envelope.AppendLine(@"</soapenv:Body>");
            envelope.AppendLine(@"</soapenv:Envelope>");

            string sUrl = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(@"mw_gate\TORNERIX", "url_scheda_valutazione", "");
            // No proxy and a fixed timeout of 60000 milliseconds are used.
            return InternalSend(null, envelope.ToString(), sUrl, null, null, null, 60000, Debug, Debugdir, methodName, "text/xml; charset=utf-8", null, token);
        }
    }
}
