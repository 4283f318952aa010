/*
 * Maps one flat XML record, a root element SchedaTSE whose children each hold a single text value,
 * onto a plain class so that XmlSerializer can read and write it. There is no logic here: every
 * child element binds by its exact name to a string property of the same shape. The serializer
 * creates the object, fills whichever properties have a matching element, and leaves the rest
 * null. Callers do any conversion, checking or defaulting of the text after reading and before
 * writing.
 */
using System.Xml.Serialization;

namespace CalreMex
{
    /// <summary>
    /// The root must be named SchedaTSE and carry no namespace. A document whose root uses a
    /// default xmlns, or a different name, makes Deserialize throw InvalidOperationException
    /// instead of returning a partly filled object. XmlSerializer also needs a public parameterless
    /// constructor, which the implicit one supplies here. Adding a constructor with parameters
    /// without also keeping an empty one breaks serialization at runtime, not at compile time.
    /// Building the serializer with new XmlSerializer(typeof(SchedaTSE)) lets the runtime cache the
    /// generated code, so repeated construction is cheap.
    /// </summary>
    [XmlRoot(ElementName = "SchedaTSE", Namespace = "")]
    public class SchedaTSE
    {

        /// <summary>
        /// The serializer does no parsing on string properties: the element text is stored exactly
        /// as read, with surrounding whitespace kept. On reading, a missing element leaves the
        /// property null, while an empty element such as &lt;cod_fiscale_assistito/&gt; gives "".
        /// Code that tests these values must treat null and "" as different cases.
        /// </summary>
        [XmlElement(ElementName = "cod_fiscale_assistito", Namespace = "")]
        public string cod_fiscale_assistito { get; set; }

        /// <summary>
        /// On writing, a null property produces no element at all, because no property sets
        /// IsNullable. An empty string produces an empty element. So a document read and written
        /// back keeps the difference between an absent value and an empty one.
        /// </summary>
        [XmlElement(ElementName = "fam_riferimento", Namespace = "")]
        public string fam_riferimento { get; set; }

        [XmlElement(ElementName = "fam_riferimento_tel", Namespace = "")]
        public string fam_riferimento_tel { get; set; }

        [XmlElement(ElementName = "resp_gen", Namespace = "")]
        public string resp_gen { get; set; }

        [XmlElement(ElementName = "cont_osp_terr", Namespace = "")]
        public string cont_osp_terr { get; set; }

        [XmlElement(ElementName = "segnalato_da", Namespace = "")]
        public string segnalato_da { get; set; }

        /// <summary>
        /// Element names are matched case-sensitively against ElementName. For example,
        /// &lt;Attivazione_Rinnovo&gt; would not bind here and the property would stay null.
        /// </summary>
        [XmlElement(ElementName = "attivazione_rinnovo", Namespace = "")]
        public string attivazione_rinnovo { get; set; }

        [XmlElement(ElementName = "tipo", Namespace = "")]
        public string tipo { get; set; }

        [XmlElement(ElementName = "situazione_invariata", Namespace = "")]
        public string situazione_invariata { get; set; }

        [XmlElement(ElementName = "pat_prev", Namespace = "")]
        public string pat_prev { get; set; }

        [XmlElement(ElementName = "pat_conco", Namespace = "")]
        public string pat_conco { get; set; }

        [XmlElement(ElementName = "autonomia", Namespace = "")]
        public string autonomia { get; set; }

        [XmlElement(ElementName = "mobilita", Namespace = "")]
        public string mobilita { get; set; }

        [XmlElement(ElementName = "cognitivi", Namespace = "")]
        public string cognitivi { get; set; }

        [XmlElement(ElementName = "comportamento", Namespace = "")]
        public string comportamento { get; set; }

        [XmlElement(ElementName = "supportosociale", Namespace = "")]
        public string supportosociale { get; set; }


        /// <summary>
        /// Blank lines between properties have no effect on the mapping. No XmlElement here sets
        /// Order, so the reader accepts these children in any order among their siblings.
        /// </summary>
        [XmlElement(ElementName = "frag_fam", Namespace = "")]
        public string frag_fam { get; set; }

        /// <summary>
        /// Elements with no matching property, including misspelled ones, are skipped without an
        /// exception. They are reported through the serializer's UnknownElement event, which is the
        /// place to log them if silent loss matters.
        /// </summary>
        [XmlElement(ElementName = "rischio_infettivo", Namespace = "")]
        public string rischio_infettivo { get; set; }

        /// <summary>
        /// Attributes placed on any of these child elements are not bound to anything. Only the
        /// element's text content reaches the property.
        /// </summary>
        [XmlElement(ElementName = "ecg", Namespace = "")]
        public string ecg { get; set; }

        [XmlElement(ElementName = "rischio_sang", Namespace = "")]
        public string rischio_sang { get; set; }

        [XmlElement(ElementName = "telemetria", Namespace = "")]
        public string telemetria { get; set; }

        [XmlElement(ElementName = "drenaggio", Namespace = "")]
        public string drenaggio { get; set; }

        [XmlElement(ElementName = "ter_sottocut", Namespace = "")]
        public string ter_sottocut { get; set; }

        [XmlElement(ElementName = "ossigeno_terapia", Namespace = "")]
        public string ossigeno_terapia { get; set; }

        [XmlElement(ElementName = "catetere", Namespace = "")]
        public string catetere { get; set; }

        [XmlElement(ElementName = "ventiloterapia", Namespace = "")]
        public string ventiloterapia { get; set; }

        [XmlElement(ElementName = "trasfusioni", Namespace = "")]
        public string trasfusioni { get; set; }

        [XmlElement(ElementName = "tracheotomia", Namespace = "")]
        public string tracheotomia { get; set; }

        [XmlElement(ElementName = "dolore", Namespace = "")]
        public string dolore { get; set; }

        [XmlElement(ElementName = "alim_assistita", Namespace = "")]
        public string alim_assistita { get; set; }

        /// <summary>
        /// Reserved XML characters in a value, for example &amp; or &lt;, are escaped by the writer
        /// and unescaped by the reader. Callers therefore store and read the plain text and must
        /// not pre-escape it, or it will be escaped twice.
        /// </summary>
        [XmlElement(ElementName = "sonno_veglia", Namespace = "")]
        public string sonno_veglia { get; set; }

        [XmlElement(ElementName = "alim_enterale", Namespace = "")]
        public string alim_enterale { get; set; }

        [XmlElement(ElementName = "educ_terap", Namespace = "")]
        public string educ_terap { get; set; }

        [XmlElement(ElementName = "alim_parenterale", Namespace = "")]
        public string alim_parenterale { get; set; }

        [XmlElement(ElementName = "lesioni_cute", Namespace = "")]
        public string lesioni_cute { get; set; }

        [XmlElement(ElementName = "stomia", Namespace = "")]
        public string stomia { get; set; }

        [XmlElement(ElementName = "ulcere12g", Namespace = "")]
        public string ulcere12g { get; set; }

        [XmlElement(ElementName = "elim_urinaria", Namespace = "")]
        public string elim_urinaria { get; set; }

        [XmlElement(ElementName = "ulcere34g", Namespace = "")]
        public string ulcere34g { get; set; }

        [XmlElement(ElementName = "prelievi_venosi", Namespace = "")]
        public string prelievi_venosi { get; set; }

        [XmlElement(ElementName = "cure_pall", Namespace = "")]
        public string cure_pall { get; set; }

        [XmlElement(ElementName = "care_giver", Namespace = "")]
        public string care_giver { get; set; }

        [XmlElement(ElementName = "neurologico", Namespace = "")]
        public string neurologico { get; set; }

        [XmlElement(ElementName = "ortopedico", Namespace = "")]
        public string ortopedico { get; set; }

        [XmlElement(ElementName = "mantenimento", Namespace = "")]
        public string mantenimento { get; set; }

        [XmlElement(ElementName = "supervisione", Namespace = "")]
        public string supervisione { get; set; }


        /// <summary>
        /// A new field needs both a public getter and a public setter to take part in the mapping.
        /// A property with only a getter is silently left out of both reading and writing.
        /// </summary>
        [XmlElement(ElementName = "ass_iadl", Namespace = "")]
        public string ass_iadl { get; set; }

        [XmlElement(ElementName = "ass_adl", Namespace = "")]
        public string ass_adl { get; set; }

        /// <summary>
        /// Values whose names suggest a particular format are still plain strings. Whatever format
        /// the sender uses passes through untouched, and nothing here rejects malformed text.
        /// </summary>
        [XmlElement(ElementName = "data_inizio_accessi", Namespace = "")]
        public string data_inizio_accessi { get; set; }

        [XmlElement(ElementName = "data_fine_accessi", Namespace = "")]
        public string data_fine_accessi { get; set; }

        [XmlElement(ElementName = "accessi_periodicita", Namespace = "")]
        public string accessi_periodicita { get; set; }

        [XmlElement(ElementName = "medico_segn", Namespace = "")]
        public string medico_segn { get; set; }

        [XmlElement(ElementName = "infermiere", Namespace = "")]
        public string infermiere { get; set; }

        [XmlElement(ElementName = "oper_sociosan", Namespace = "")]
        public string oper_sociosan { get; set; }

        [XmlElement(ElementName = "fisioterapista", Namespace = "")]
        public string fisioterapista { get; set; }

        [XmlElement(ElementName = "medico_comunita", Namespace = "")]
        public string medico_comunita { get; set; }

        [XmlElement(ElementName = "ass_sociale", Namespace = "")]
        public string ass_sociale { get; set; }

        [XmlElement(ElementName = "medico_pal", Namespace = "")]
        public string medico_pal { get; set; }

        [XmlElement(ElementName = "medico_spec", Namespace = "")]
        public string medico_spec { get; set; }

        [XmlElement(ElementName = "rete_nutriz_clinica", Namespace = "")]
        public string rete_nutriz_clinica { get; set; }

        [XmlElement(ElementName = "rete_resp", Namespace = "")]
        public string rete_resp { get; set; }

        [XmlElement(ElementName = "rete_cure_pal", Namespace = "")]
        public string rete_cure_pal { get; set; }

        [XmlElement(ElementName = "ass_farm_dom", Namespace = "")]
        public string ass_farm_dom { get; set; }

        /// <summary>
        /// Renaming a C# property is safe for the XML as long as ElementName stays the same.
        /// Changing ElementName changes the expected document and stops older documents from
        /// filling that property.
        /// </summary>
        [XmlElement(ElementName = "data_scheda", Namespace = "")]
        public string data_scheda { get; set; }

        [XmlElement(ElementName = "obiettivi_clin_ass", Namespace = "")]
        public string obiettivi_clin_ass { get; set; }

        [XmlElement(ElementName = "obiettivi_altro_testo", Namespace = "")]
        public string obiettivi_altro_testo { get; set; }

        [XmlElement(ElementName = "data_attivazione", Namespace = "")]
        public string data_attivazione { get; set; }

        [XmlElement(ElementName = "data_verifica", Namespace = "")]
        public string data_verifica { get; set; }

        [XmlElement(ElementName = "esito_obiettivo", Namespace = "")]
        public string esito_obiettivo { get; set; }

        [XmlElement(ElementName = "data_chiusura", Namespace = "")]
        public string data_chiusura { get; set; }

        [XmlElement(ElementName = "motivo_chiusura", Namespace = "")]
        public string motivo_chiusura { get; set; }

        [XmlElement(ElementName = "chiusura_altro_testo", Namespace = "")]
        public string chiusura_altro_testo { get; set; }

        /// <summary>
        /// Properties that share a prefix and end in _cognome, _nome and _data are separate
        /// strings. Nothing here requires them to be filled together, so any one of the three can
        /// be null while the others have values.
        /// </summary>
        [XmlElement(ElementName = "pai_mmg_pls_cognome", Namespace = "")]
        public string pai_mmg_pls_cognome { get; set; }

        [XmlElement(ElementName = "pai_mmg_pls_nome", Namespace = "")]
        public string pai_mmg_pls_nome { get; set; }

        [XmlElement(ElementName = "pai_mmg_pls_data", Namespace = "")]
        public string pai_mmg_pls_data { get; set; }

        [XmlElement(ElementName = "pai_infermiere_cognome", Namespace = "")]
        public string pai_infermiere_cognome { get; set; }

        [XmlElement(ElementName = "pai_infermiere_nome", Namespace = "")]
        public string pai_infermiere_nome { get; set; }

        [XmlElement(ElementName = "pai_infermiere_data", Namespace = "")]
        public string pai_infermiere_data { get; set; }

        [XmlElement(ElementName = "pai_fisioterapista_cognome", Namespace = "")]
        public string pai_fisioterapista_cognome { get; set; }

        [XmlElement(ElementName = "pai_fisioterapista_nome", Namespace = "")]
        public string pai_fisioterapista_nome { get; set; }

        [XmlElement(ElementName = "pai_fisioterapista_data", Namespace = "")]
        public string pai_fisioterapista_data { get; set; }

        [XmlElement(ElementName = "pai_medico_log_cognome", Namespace = "")]
        public string pai_medico_log_cognome { get; set; }

        [XmlElement(ElementName = "pai_medico_log_nome", Namespace = "")]
        public string pai_medico_log_nome { get; set; }

        [XmlElement(ElementName = "pai_medico_log_data", Namespace = "")]
        public string pai_medico_log_data { get; set; }

        [XmlElement(ElementName = "pai_medico_pal_cognome", Namespace = "")]
        public string pai_medico_pal_cognome { get; set; }

        [XmlElement(ElementName = "pai_medico_pal_nome", Namespace = "")]
        public string pai_medico_pal_nome { get; set; }

        [XmlElement(ElementName = "pai_medico_pal_data", Namespace = "")]
        public string pai_medico_pal_data { get; set; }

        [XmlElement(ElementName = "pai_medico_spec_cognome", Namespace = "")]
        public string pai_medico_spec_cognome { get; set; }

        [XmlElement(ElementName = "pai_medico_spec_nome", Namespace = "")]
        public string pai_medico_spec_nome { get; set; }

        [XmlElement(ElementName = "pai_medico_spec_data", Namespace = "")]
        public string pai_medico_spec_data { get; set; }

        [XmlElement(ElementName = "pai_oper_sociosan_cognome", Namespace = "")]
        public string pai_oper_sociosan_cognome { get; set; }

        [XmlElement(ElementName = "pai_oper_sociosan_nome", Namespace = "")]
        public string pai_oper_sociosan_nome { get; set; }

        [XmlElement(ElementName = "pai_oper_sociosan_data", Namespace = "")]
        public string pai_oper_sociosan_data { get; set; }

        [XmlElement(ElementName = "pai_medico_comunita_cognome", Namespace = "")]
        public string pai_medico_comunita_cognome { get; set; }

        [XmlElement(ElementName = "pai_medico_comunita_nome", Namespace = "")]
        public string pai_medico_comunita_nome { get; set; }

        [XmlElement(ElementName = "pai_medico_comunita_data", Namespace = "")]
        public string pai_medico_comunita_data { get; set; }

        [XmlElement(ElementName = "pai_ass_sociale_cognome", Namespace = "")]
        public string pai_ass_sociale_cognome { get; set; }

        [XmlElement(ElementName = "pai_ass_sociale_nome", Namespace = "")]
        public string pai_ass_sociale_nome { get; set; }

        [XmlElement(ElementName = "pai_ass_sociale_data", Namespace = "")]
        public string pai_ass_sociale_data { get; set; }

        [XmlElement(ElementName = "pai_infspec_cognome", Namespace = "")]
        public string pai_infspec_cognome { get; set; }

        [XmlElement(ElementName = "pai_infspec_nome", Namespace = "")]
        public string pai_infspec_nome { get; set; }

        [XmlElement(ElementName = "pai_infspec_data", Namespace = "")]
        public string pai_infspec_data { get; set; }

        /// <summary>
        /// Properties with the pai_ prefix are bound independently of the unprefixed properties
        /// with similar names above. Setting one never sets or checks the other.
        /// </summary>
        [XmlElement(ElementName = "pai_rete_nutriz_clinica", Namespace = "")]
        public string pai_rete_nutriz_clinica { get; set; }

        [XmlElement(ElementName = "pai_rete_resp", Namespace = "")]
        public string pai_rete_resp { get; set; }

        [XmlElement(ElementName = "pai_rete_cure_pal", Namespace = "")]
        public string pai_rete_cure_pal { get; set; }

        [XmlElement(ElementName = "pai_care_manager", Namespace = "")]
        public string pai_care_manager { get; set; }

        /// <summary>
        /// As with the earlier _tel property, this is kept as text, so leading zeros and any
        /// separators in the value are preserved exactly.
        /// </summary>
        [XmlElement(ElementName = "pai_care_manager_tel", Namespace = "")]
        public string pai_care_manager_tel { get; set; }

        /// <summary>
        /// Line breaks inside the element text are kept in the string on reading. Within the
        /// serializer, the writer emits them again unchanged.
        /// </summary>
        [XmlElement(ElementName = "pai_note", Namespace = "")]
        public string pai_note { get; set; }

        /// <summary>
        /// If the sender repeats an element in one record, only one occurrence can end up in the
        /// property, because it holds a single string. Code that needs every repetition has to read
        /// the XML itself.
        /// </summary>
        [XmlElement(ElementName = "consenso_cure", Namespace = "")]
        public string consenso_cure { get; set; }

        /// <summary>
        /// The C# name UCPDOM differs from the element name ucpdom. The XML always uses ucpdom,
        /// while code that accesses the property, including reflection or data binding by name,
        /// must use UCPDOM. An element written as &lt;UCPDOM&gt; would not bind.
        /// </summary>
        [XmlElement(ElementName = "ucpdom", Namespace = "")]
        public string UCPDOM { get; set; }
    }
}
