using System;
using System.Collections.Generic;
using System.Text;
using Beans;
using LACN;
using Millennium.Millewin.Contract;
using CalreMex;
using System.Xml.Serialization;
using System.Xml;
using System.Net.Http;
using Newtonsoft.Json;
using System.Net.NetworkInformation;
using System.Net.Http.Headers;
using Microsoft.Win32;
using Millennium.Security;

namespace CalreMex
{
    /// <summary>
    /// Classe che si occupa di inviare i flussi 59bis sul progetto MMG
    /// </summary>
    public class Tornerix59BisSender : I59BisSender
    {
        private User _user;
        private IMillewin _millewin;
        private HashSet<long> _progressivi;

        /// <summary>
        /// Stores the user and practice-software handle in fields first, because the lookup and
        /// send helpers read them from there rather than taking them as parameters. Records go out
        /// one message at a time, patient by patient, in the order visits, hospital stays, PPIP. An
        /// exception anywhere stops the loop, and messages already sent stay sent.
        /// </summary>
        public void send(List<Assistito59Bis> assistiti, User User, IMillewin Millewin)
        {
            _user = User;
            _millewin = Millewin;
            _progressivi = new HashSet<long>();

            // The doctor's regional id comes from the registry service, with the doctor's fiscal
            // code passed as both the doctor and the subject of the lookup. It is resolved once,
            // before any patient is processed. If it can't be found, nothing is sent at all.
            string medicoRig = getIdRegionaleFromServer(_user.CodiceFiscale, _user.CodiceFiscale);
            if (string.IsNullOrEmpty(medicoRig))
            {
                throw new Exception("Impossibile determinare l'id regionale del medico");
            }

            foreach (Assistito59Bis a in assistiti)
            {
                // Resolved once per patient and reused for every record of that patient. It can
                // come back null, and then none of the patient's records is sent, since a message
                // without the patient is not a valid record.
                string universalId = getIdUniversalePaziente(a);
                if (string.IsNullOrEmpty(universalId))
                    continue;

                //visite
                foreach (Visita v in a.Visite)
                {
                    string result = null;
                    string prest = null;

                    // The record key's Progressivo is the timestamp in ticks, which are
                    // 100-nanosecond units, kept apart from the other records of this send by
                    // NuovoProgressivo. A date with no time part gives a whole-day value, for
                    // example 1 day = 864,000,000,000 ticks.
                    string progressivo = NuovoProgressivo(v.DataEffettuazione);

                    // Each type picks a fixed service code. The lists in the comments name
                    // services that have no place in these codes and are sent as the generic code
                    // shown.
                    switch (v.Tipologia)
                    {
                        case Tipologia.VisitaAmbulatoriale:
                            {
                                /* non sono mappabili correttamente
                                 * - 102104 - CATETERISMO URETRALE NELL' UOMO
                                 * - 102105 - CATETERISMO URETRALE NELLA DONNA
                                 */
                                prest = "<sisrtacn:VISITE>103421 -VISITA AMBULATORIALE (Altre)</sisrtacn:VISITE>";
                                result = CreaPrestazione(v.DataEffettuazione, medicoRig, progressivo, universalId, prest);
                            }
                            break;
                        case Tipologia.AccessoAmbulatoriale:
                            {
                                /* non sono mappabili correttamente
                                 * - 103513 - TOILETTE DI PERIONICHIA SUPPURATA
                                 * - 103507 - RIDUZIONE DELLA PRONAZIONE DOLOROSA DELL'ULNA
                                 * - 103508 - RIDUZIONE DELLA SUBLUSSAZIONE ARTICOLARE SCAPOLO-OMERALE
                                 */
                                prest = "<sisrtacn:ACCESSI>103415 - ACCESSO AMBULATORIALE SENZA VISITA</sisrtacn:ACCESSI>";
                                result = CreaPrestazione(v.DataEffettuazione, medicoRig, progressivo, universalId, prest);
                            }
                            break;
                        case Tipologia.TransitoAmbulatoriale:
                            {
                                /* non sono mappabili correttamente
                                 * - 0620002338 TERAPIA ANTIBIOTICA PER INFEZIONI DELLA CUTE E DEL TESSUTO CELLULARE SOTTOCUTANEO - BENZILPENICILLINA CRISTALLINA I.M./I.V.
                                 * - 0620002484 TERAPIA ANTIBIOTICA PER INFEZIONI DELLE VIE RESPIRATORIE - BENZILPENICILLINA CRISTALLINA I.M./I.V.
                                 * - Trattamento provvisorio frattura/lussazione mediante immobilizzazione grandi segmenti
                                 * - 103511 - SCREENING AMBLIOPIA
                                 * - 103503 - BOEL TEST
                                 * - 103501 - ASPORTAZIONE VERRUCHE
                                 * - TEST SBEGA/STREPTO
                                 * - 103504 - INIEZIONE ENDOVENOSA
                                 * - 0620011939 TERAPIA ANTIBIOTICA PER INFEZIONI DELLE VIE RESPIRATORIE AMOXICILLINA 250 MG/5ML SOSP. 1 Fl. 100 ML e siringa_misuratrice
                                 * 103510 - RIMOZIONE TAPPO DI CERUME
                                 * 103509 - RIMOZIONE CORPO ESTRANEO
                                 * 103506 - PCR
                                 * 103505 - Otoscopia pneumatica
                                 */
                                prest = "<sisrtacn:ACCESSI>103415 - ACCESSO AMBULATORIALE SENZA VISITA</sisrtacn:ACCESSI>";
                                result = CreaPrestazione(v.DataEffettuazione, medicoRig, progressivo, universalId, prest);
                            }
                            break;
                        case Tipologia.VisitaDomiciliare:
                            {
                                prest = "<sisrtacn:VISITE>103422 VISITA DOMICILIARE</sisrtacn:VISITE>";
                                result = CreaPrestazione(v.DataEffettuazione, medicoRig, progressivo, universalId, prest);
                            }
                            break;
                        case Tipologia.AssistenzaDomiciliareIntegrata:
                            {
                                prest = "<sisrtacn:ACCESSI>103414 - ACCESSO ASSISTENZA DOMICILIARE INTEGRATA </sisrtacn:ACCESSI>";
                                result = CreaPrestazione(v.DataEffettuazione, medicoRig, progressivo, universalId, prest);
                            }
                            break;
                        case Tipologia.AssistenzaDomiciliareProgrammata:
                            {
                                prest = "<sisrtacn:ACCESSI>103413 - ACCESSO ASSISTENZA DOMICILIARE PROGRAMMATA </sisrtacn:ACCESSI>";
                                result = CreaPrestazione(v.DataEffettuazione, medicoRig, progressivo, universalId, prest);
                            }
                            break;
                    }

                    // Sends one message per visit, after the switch.
                    InviaFlusso(result);
                }

                //ricoveri
                foreach (Ricovero r in a.Ricoveri)
                {
                    string result = null;
                    string prest = null;

                    string progressivo = NuovoProgressivo(r.DataEffettuazione);

                    // Every stay is sent with the same fixed access code, whatever its content.
                    prest = "<sisrtacn:ACCESSI>103417 - ACCESSO OSPEDALE DI COMUNITÀ </sisrtacn:ACCESSI>";
                    result = CreaPrestazione(r.DataEffettuazione, medicoRig, progressivo, universalId, prest);
                    InviaFlusso(result);
                }

                //ppip_base
                foreach (PPIP p in a.Ppips)
                {
                    string result = null;
                    string prest = null;

                    string progressivo = NuovoProgressivo(p.DataEffettuazione);

                    // The database code is mapped to a regional PPIP description. When the mapping
                    // gives null or empty, the procedure is skipped without a message or a log
                    // entry.
                    string decoded = DecodePPIP(p.Codice);
                    if (!string.IsNullOrEmpty(decoded))
                    {
                        prest = "<sisrtacn:PPIP>" + decoded + "</sisrtacn:PPIP>";
                        result = CreaPrestazione(p.DataEffettuazione, medicoRig, progressivo, universalId, prest);
                        InviaFlusso(result);
                    }
                }
            }
        }

        /// <summary>
        /// ottiene l'id univoco del paziente passato come argomento
        /// </summary>
        private string getIdUniversalePaziente(Assistito59Bis assistito)
        {
            //ottenimento dell'id di paziente tramite mw (se esiste rende l'id privato, altrimenti un oggetto vuoto)
            string idMedtrack = _millewin.GetIdPrivatoMedTrackPaziente("TORNERIX", assistito.IdMw.IdEsa);
            //se l'id privato c'è viene restituito immediatamente
            if (idMedtrack.Contains(" "))
                idMedtrack = "";
            // Any id that the practice software returns without a space is used as is. In that
            // case the registry service is never called for this patient.
            if (!string.IsNullOrEmpty(idMedtrack)) // id privato restituito dal gestionale chiamante
            {
                return idMedtrack;
            }
            //se l'id privato non è presente proviamo ad effettuare una chiamata sul server
            if (string.IsNullOrEmpty(assistito.CodiceFiscale))
            {
                // Without a fiscal code there is nothing to look up, so the patient is returned
                // without an id.
                return null;
            }
            return getIdRegionaleFromServer(_user.CodiceFiscale, assistito.CodiceFiscale);
        }

        /// <summary>
        /// ottiene l'id univoco del paziente presente sul server sfruttando il servizio di anagrafiche
        /// </summary>
        private string getIdRegionaleFromServer(string cfMedico, string cfPaziente)
        {
            //recupero l'url del servizio di anagrafiche
            string urlAnagraficheRem = null;
            // Opens HKLM with read-only access. The key may be missing, and then the default
            // address is used.
            using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Millennium-Dedalus\mw_gate\TORNERIX", false))
            {
                if (rk != null)
                    urlAnagraficheRem = (string)rk.GetValue("url_anagrafiche");
            }
            // An empty value in the registry counts as not set, just like a missing value.
            if (string.IsNullOrEmpty(urlAnagraficheRem))
                urlAnagraficheRem = "https://apit.sanita.tornerix.it/C06/PRPA_AR101304MMG/v1"; //url di default

            //chiamata di lettura anagrafiche
            string risposta = tm.GetAnagraficaPaziente(cfMedico, cfPaziente, null, urlAnagraficheRem, true, 60000, null, null, null, false, null, "anagrafica_request", null);

            //code analogo all'implementazione dell'api anagrafiche di TornerixManager
            XmlDocument doc = new XmlDocument();
            // The reply must be well-formed XML. If it isn't, LoadXml throws, and the exception
            // leaves send, stopping every remaining record.
            doc.LoadXml(risposta);

            //oggetto di supporto per la ricerca del nodo con l'id regionale del paziente nella risposta
            XmlNamespaceManager mng = new XmlNamespaceManager(doc.NameTable);
            // These prefixes exist only so the XPath below can be written. They must match the
            // namespace URIs in the reply, not the prefixes the reply itself uses.
            mng.AddNamespace("soapenv", "http://schemas.xmlsoap.org/soap/envelope/");
            mng.AddNamespace("soapenc", "http://schemas.xmlsoap.org/soap/encoding/");
            mng.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
            mng.AddNamespace("xsd", "http://www.w3.org/2001/XMLSchema");
            mng.AddNamespace("v3", "urn:hl7-org:v3");

            //ricerca del nodo con l'id regionale del paziente
            XmlNode identifiedPersonNode = doc.SelectSingleNode("//soapenv:Envelope/soapenv:Body/v3:PRPA_IN101306UV02/v3:controlActProcess/v3:subject/v3:registrationEvent/v3:subject1/v3:identifiedPerson/v3:id", mng);

            //se il nodo non è stato trovato ritorno null
            if (identifiedPersonNode == null)
            {
                // The path is absolute from the SOAP envelope. Any reply with a different
                // structure, such as a fault or no match, ends up here as null.
                return null;
            }

            //ritorno dell'id regionale
            return identifiedPersonNode.Attributes["extension"].Value;
        }

        /**
         * Prende come parametro il codice del db e restituisce il codice corrispondente
         * Da utilizzarsi per i flussi PPIP
         */
        private String DecodePPIP (String codice)
        {
            // Compares by exact string: leading zeros count, and "1" or "0000001 " find nothing.
            // Several database codes give the same regional text. Explicit null entries and any
            // unlisted code are skipped by the caller. The trailing spaces in some texts go into
            // the XML unchanged.
            if ("0000001".Equals(codice))
            {
                return "102109 - PRIMA MEDICAZIONE ";
            }
            if ("0000002".Equals(codice))
            {
                return "102102 - SUTURA DI FERITA SUPERFICIALE ";
            }
            if ("0000003".Equals(codice))
            {
                return "102103 - RIMOZIONE DI PUNTI DI SUTURA E MEDICAZIONE ";
            }
            if ("0000004".Equals(codice))
            {
                return "102103 - RIMOZIONE DI PUNTI DI SUTURA E MEDICAZIONE ";
            }
            if ("0000005".Equals(codice))
            {
                return "102104 - CATETERISMO URETRALE NELL' UOMO ";
            }
            if ("0000006".Equals(codice))
            {
                return "102105 - CATETERISMO URETRALE NELLA DONNA ";
            }
            if ("0000007".Equals(codice))
            {
                return "102106 - TAMPONAMENTO NASALE ANTERIORE ";
            }
            if ("0000008".Equals(codice))
            {
                return "102107 - FLEBOCLISI (INTERVENTO DI URGENZA) ";
            }
            if ("0000009".Equals(codice))
            {
                return "102108 - LAVANDA GASTRICA ";
            }
            if ("0000010".Equals(codice))
            {
                return "102111 - INIEZIONE DI GAMMAGLOBULINA";
            }
            if ("0000011".Equals(codice))
            {
                return "102175 - VACCINAZIONE ANTITETANICA ";
            }
            if ("0000012".Equals(codice))
            {
                return "102181 - INIEZIONE SOTTOCUTANEA DESENSIBILIZZANTE ";
            }
            if ("0000013".Equals(codice))
            {
                return "102118 - TAMPONE FARINGEO: PRELIEVO PER ESAME BATTERIOLOGICO ";
            }
            //PPIP 4 non da mappare
            if ("0000015".Equals(codice))
            {
                return "102119 - CICLO DI FLEBOCLISI";
            }
            if ("0000016".Equals(codice))
            {
                return "102120 - CICLO CURATIVO DI INIEZIONI ENDOVENOSE (singola iniezione) ";
            }
            if ("0000017".Equals(codice))
            {
                return "102121 - CICLO AEROSOL O INALAZIONI CALDO-UMIDE - singola prestazione PIP";
            }
            if ("0000018".Equals(codice))
            {
                return "102122 - VACCINAZIONI NON OBBLIGATORIE (ALTRE)";
            }
            if("0000019".Equals(codice))
	        {
		        return null;
	        } //0620002338 TERAPIA ANTIBIOTICA PER INFEZIONI DELLA CUTE E DEL TESSUTO CELLULARE SOTTOCUTANEO - BENZILPENICILLINA CRISTALLINA I.M./I.V. 
	        if("0000020".Equals(codice))
	        {
		        return null;
	        } //0620002484 TERAPIA ANTIBIOTICA PER INFEZIONI DELLE VIE RESPIRATORIE - BENZILPENICILLINA CRISTALLINA I.M./I.V.
	        if("0000021".Equals(codice))
	        {
		        return null;
	        } //Trattamento provvisorio frattura/lussazione mediante immobilizzazione grandi segmenti,
	        if("0000022".Equals(codice))
	        {
		        return null;
	        }
	        if("0000023".Equals(codice))
	        {
		        return null;
	        }
	        if("0000024".Equals(codice))
	        {
		        return null;
	        }
	        if("0000139".Equals(codice))
	        {
		        return "102102 - SUTURA DI FERITA SUPERFICIALE ";
	        }
	        if("0000140".Equals(codice))
	        {
		        return "102103 - RIMOZIONE DI PUNTI DI SUTURA E MEDICAZIONE ";
	        }
	        if("0000141".Equals(codice))
	        {
		        return "102107 - FLEBOCLISI (INTERVENTO DI URGENZA) ";
	        }
	        if("0000142".Equals(codice))
	        {
		        return "102106 - TAMPONAMENTO NASALE ANTERIORE ";
	        }
	        if("0000143".Equals(codice))
	        {
		        return "102109 - PRIMA MEDICAZIONE ";
	        }
	        if("0000144".Equals(codice))
	        {
		        return "102110 - SUCCESSIVE MEDICAZIONI ";
	        }
	        if("0000145".Equals(codice))
	        {
		        return "103513 - TOILETTE DI PERIONICHIA SUPPURATA";
	        }
	        if("0000146".Equals(codice))
	        {
		        return "103507 - RIDUZIONE DELLA PRONAZIONE DOLOROSA DELL'ULNA";
	        }
	        if("0000147".Equals(codice))
	        {
		        return "103508 - RIDUZIONE DELLA SUBLUSSAZIONE ARTICOLARE SCAPOLO-OMERALE";
	        }
	        if("0000148".Equals(codice))
	        {
		        return "102181 - INIEZIONE SOTTOCUTANEA DESENSIBILIZZANTE ";
	        }
	        if("0000149".Equals(codice))
	        {
		        return "103501 - ASPORTAZIONE VERRUCHE";
	        }
	        if("0000150".Equals(codice))
	        {
		        return "103504 - INIEZIONE ENDOVENOSA";
	        }
	        if("0000151".Equals(codice))
	        {
		        return "103514 - TRATTAMENTO PROVVISORIO FRATTURA/LUSSAZIONE MEDIANTE IMMOBILIZZAZIONE GRANDI SEGMENTI";
	        }
	        if("0000152".Equals(codice))
	        {
		        return null;
	        }
	        if("0000153".Equals(codice))
	        {
		        return "103511 - SCREENING AMBLIOPIA";
	        }
	        if("0000154".Equals(codice))
	        {
		        return "103503 - BOEL TEST in concomitanza bilancio salute";
	        }
	        if("0000156".Equals(codice))
	        {	
		        return null;
	        }
	        if("0000157".Equals(codice))
	        {
		        return "102242 - FRENULECTOMIA LINGUALE ";
	        }
	        if("0000158".Equals(codice))
	        {
		        return "102243 - CATETERISMO VESCICALE ";
	        }
	        if("0000159".Equals(codice))
	        {
		        return "102244 - DRENAGGIO DI ASCESSO SOTTOCUTANEO ";
	        }
	        if("0000160".Equals(codice))
	        {
		        return "103510 - RIMOZIONE TAPPO DI CERUME";
	        }
	        if("0000161".Equals(codice))
	        {
		        return "103509 - RIMOZIONE CORPO ESTRANEO";
	        }
	        if("0000162".Equals(codice))
	        {
		        return null;
	        }
	        if("0000163".Equals(codice))
	        {
		        return "103506 - PCR - Ppip pdf air";
	        }
	        if("0000164".Equals(codice))
	        {
		        return "103512 - TEST SBEGA/STREPTO";
	        }
	        if("0000168".Equals(codice))
	        {
		        return null;
	        }
	        if("0000169".Equals(codice))
	        {
		        return "102121 - CICLO AEROSOL O INALAZIONI CALDO-UMIDE - singola prestazione PIP";
	        }
	        if("0000172".Equals(codice))
	        {
		        return null;
	        }
	        if("0000173".Equals(codice))
	        {
		        return null;
	        }
	        if("0000176".Equals(codice))
	        {
		        return null;
	        }
	        if("0000178".Equals(codice))
	        {
		        return null;
	        }
	        if("0000179".Equals(codice))
	        {
		        return null;
	        }
	        if("0000180".Equals(codice))
	        {
		        return null;
	        }
	        if("0000181".Equals(codice))
	        {
		        return null;
	        }
	        if("0000182".Equals(codice))
	        {
		        return null;
	        }
	        if("0000183".Equals(codice))
	        {
		        return null;
	        }
	        if("0000184".Equals(codice))
	        {
		        return "102118 - TAMPONE FARINGEO: PRELIEVO PER ESAME BATTERIOLOGICO ";
	        }
	        if("0000185".Equals(codice))
	        {
		        return null;
	        }
	        if("0000186".Equals(codice))
	        {
		        return null;
	        }
	        if("0000187".Equals(codice))
	        {
		        return null;
	        }
	        if("0000188".Equals(codice))
	        {
		        return null;
	        }
	        if("0000189".Equals(codice))
	        {
		        return "103505 - Otoscopia pneumatica - Ppip pdf air";
	        }
	        if("0000190".Equals(codice))
	        {
		        return null;
	        }
	        if("0000191".Equals(codice))
	        {
		        return null;
	        }
	        if("0000192".Equals(codice))
	        {
		        return null;
	        }
	        if("0000193".Equals(codice))
	        {
		        return null;
	        }
	        if("0000194".Equals(codice))
	        {
		        return null;
	        }
	        if("0000195".Equals(codice))
	        {
		        return null;
	        }
	        if("0000196".Equals(codice))
	        {
		        return null;
	        }
	        if("0000197".Equals(codice))
	        {
		        return null;
	        }
	        if("0000198".Equals(codice))
	        {
		        return null;
	        }
	        if("0000201".Equals(codice))
	        {
		        return null;
	        }
            return null;
        }
  
    /// <summary>
    /// Sends one message at a time, and send waits for each call to finish. The address is read
    /// from the registry like the registry-service address, and a missing or empty value leaves
    /// the default address.
    /// </summary>
    private void InviaFlusso(string xmlDaInviare)
        {
            string urlFlussi59Bis;

            urlFlussi59Bis = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Millennium-Dedalus\mw_gate\TORNERIX", "url_flussi59bis", null) as string;
            if (string.IsNullOrEmpty(urlFlussi59Bis))
                urlFlussi59Bis = "https://wse-med-test.rete.tornerix.it/aps/acnFruitore";

            //invio dei dati
            tm.InviaFlussi59Bis(_user.CodiceFiscale, xmlDaInviare, urlFlussi59Bis, true, 60000, null, null, null, false, null, "flussi59bis_request");
        }

        /// <summary>
        /// The Progressivo of a record's key: its date in ticks. Two records of this send with the
        /// same date and time would share the key, because the doctor and the year are the same
        /// too, so a later one takes the next free tick.
        /// </summary>
        private string NuovoProgressivo(DateTime data)
        {
            long ticks = data.Ticks;
            while (!_progressivi.Add(ticks))
                ticks++;
            return Convert.ToString(ticks);
        }

        #region metodi di costruzione di frammento xml

        /// <summary>
        /// Builds the message by string concatenation with no escaping. prestAcc must already be a
        /// complete sisrtacn element, and every other value is inserted verbatim. The record key is
        /// year plus doctor plus progressivo, and the year is taken from the service date.
        /// </summary>
        private string CreaPrestazione(DateTime dataPrestazione, string idRegionaleMedico, string progressivo, string idRegionalePaziente, string prestAcc)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<sisrtacn:InvioAccPrest xmlns:sisrtacn=\"http://www.regione.tornerix.it/sisrt/ACN\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"http://www.regione.tornerix.it/sisrt/ACN ..\\Schemi\\Eventi\\Ev001AccPrest.xsd\">");
            sb.Append("<sisrtacn:Ric_key>");
            sb.Append("<sisrtacn:Anno>" + dataPrestazione.Year.ToString() + "</sisrtacn:Anno>");
            sb.Append("<sisrtacn:MedicoInviante>" + idRegionaleMedico + "</sisrtacn:MedicoInviante>");
            sb.Append("<sisrtacn:Progressivo>" + progressivo + "</sisrtacn:Progressivo>");
            sb.Append("</sisrtacn:Ric_key>");
            // The custom format yyyy-MM-dd always gives a date with dashes and no time part.
            sb.Append("<sisrtacn:Dt_prestazione>" + dataPrestazione.ToString("yyyy-MM-dd") + "</sisrtacn:Dt_prestazione>");
            sb.Append("<sisrtacn:Paziente>" + idRegionalePaziente + "</sisrtacn:Paziente>");
            sb.Append("<sisrtacn:PrestAcc>");
            sb.Append(prestAcc);
            sb.Append("</sisrtacn:PrestAcc>");
            sb.Append("</sisrtacn:InvioAccPrest>");
            return sb.ToString();
        }

        #endregion

        /// <summary>
        /// Each sender builds its own manager when it is created, and every lookup and send goes
        /// through it.
        /// </summary>
        private TornerixManager tm = new TornerixManager();
    }
}
