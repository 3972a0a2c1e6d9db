/*
 * Turns short code strings stored in the data into Italian labels for display. LabelConverter is
 * the entry point for WPF bindings: it passes the bound string and the converter parameter to
 * Labels.For. Labels.For uses that parameter to choose the payment or repair tables in Core, and
 * otherwise falls back to the local Generic table. A code that no table knows comes back
 * unchanged, so a new code appears as raw text rather than blank. Conversion only runs toward the
 * UI; converting back throws.
 */
namespace BelviNex.Client.Converters;

using BelviNex.Core.Domain;
using System.Globalization;
using System.Windows.Data;

/// <summary>
/// Traduce i codici tecnici in etichette italiane leggibili. Le tabelle di stato riparazione
/// e metodi di pagamento sono nel Core (RepairStatus, PaymentMethods); il resto è qui.
/// Converter riusabile: {Binding Stato, Converter={StaticResource Label}}
/// oppure {Binding ..., Converter={StaticResource Label}, ConverterParameter=repair}.
/// </summary>
public sealed class LabelConverter : IValueConverter
{
    /// <summary>
    /// Any value that is not a string, null included, becomes an empty string. The parameter is
    /// read with `as`, so a parameter that is not a string turns into null and selects the generic
    /// table. Example: value "carta" with no parameter gives "Carta di credito".
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is string s ? Labels.For(s, parameter as string) : "";

    /// <summary>
    /// Bindings that use this converter must stay OneWay, because any attempt to push a value back
    /// from the target throws NotSupportedException.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Holds no state, so code can call these lookups directly as well as through the converter.
/// </summary>
public static class Labels
{
    /// <summary>Etichetta per codice; se sconosciuto ritorna il codice così com'è.</summary>
    public static string For(string code, string? kind = null) => kind switch
    {
        "payment" => PaymentMethods.Label(code),
        "repair" => RepairStatus.Label(code),
        _ => Generic(code),
    };

    /// <summary>
    /// This single flat switch covers every domain, so each code maps to one label whatever group
    /// it belongs to. Matching is exact and case-sensitive: "pronto" gives "Pronto", while "PRONTO"
    /// matches no arm and is returned as "PRONTO". Payment-method and repair-state codes are also
    /// listed here, so they still get a label when no kind is passed. These entries are kept
    /// separately from the Core tables. Example: For("pronto") reaches this method, but
    /// For("pronto", "repair") goes to RepairStatus.Label instead.
    /// </summary>
    public static string Generic(string code) => code switch
    {
        // messaggistica
        "reviewed" => "Verifica interna",
        "contacted" => "Cliente contattato",
        "no_answer" => "Nessuna risposta",
        "dismissed" => "Promemoria archiviato",

        // vendite / rese / ricavi
        "completata" => "Completata",
        "annullata" => "Annullata",
        "resa_parziale" => "Reso parziale",
        "resa_totale" => "Reso totale",
        "vendita_banco" => "Vendita al banco",
        // documenti fiscali
        "ricevuta" => "Ricevuta",
        "scontrino_fiscale" => "Scontrino fiscale",
        "fattura" => "Fattura",
        "registrazione_interna" => "Registrazione interna",
        // stampa
        "non_richiesto" => "Non richiesto",
        "in_coda" => "In coda",
        "inviato" => "Inviato",
        "stampato" => "Stampato",
        "errore" => "Errore",
        // riparazioni (stati)
        "accettato" => "Accettato",
        "in_diagnosi" => "In diagnosi",
        "attesa_conferma" => "Attesa conferma",
        "attesa_ricambi" => "Attesa ricambi",
        "in_lavorazione" => "In lavorazione",
        "pronto" => "Pronto",
        "consegnato" => "Consegnato",
        "annullato" => "Annullato",
        "storico" => "Storico (Danea)",
        // disponibilità
        "prenotato" => "Prenotato",
        "consumato" => "Consumato",
        "rilasciato" => "Rilasciato",
        // metodi di pagamento
        "contanti" => "Contanti",
        "carta" => "Carta di credito",
        "bancomat" => "Bancomat",
        "bonifico" => "Bonifico",
        "assegno" => "Assegno",
        "buono" => "Buono",
        "altro" => "Altro",
        "non_indicato" => "Non indicato",
        // movimenti
        "carico" => "Carico",
        "scarico" => "Scarico",
        "vendita" => "Vendita",
        "reso" => "Reso",
        "trasferimento_uscita" => "Trasferimento (uscita)",
        "trasferimento_entrata" => "Trasferimento (entrata)",
        "rettifica" => "Rettifica",
        "inventario" => "Inventario",
        "consumo_riparazione" => "Ricambio riparazione",
        "rilascio_riparazione" => "Rilascio ricambio",
        // unità seriali
        "disponibile" => "Disponibile",
        "venduto" => "Venduto",
        "in_riparazione" => "In riparazione",
        "trasferito" => "Trasferito",
        "eliminato" => "Eliminato",
        // catalogo / ruoli
        "prodotto" => "Prodotto",
        "servizio" => "Servizio",
        "ricarica" => "Ricarica",
        "sca" => "SCA",
        "ricambio" => "Ricambio",
        "pending" => "In attesa",
        "approved" => "Approvata",
        "revoked" => "Revocata",
        "operatore" => "Operatore",
        "tecnico" => "Tecnico",
        "amministratore" => "Amministratore",
        // tipi cliente
        "privato" => "Privato",
        "azienda" => "Azienda",
        "pa" => "Pubblica amministrazione",
        "estero" => "Estero",
        // telefonia
        "mobile" => "Mobile",
        "fisso" => "Fisso",
        "fisso_mobile" => "Fisso + mobile",
        "nuova_linea" => "Nuova linea",
        "portabilita" => "Portabilità",
        "cambio_offerta" => "Cambio offerta",
        "rinnovo" => "Rinnovo",
        "bozza" => "Bozza",
        "inviata" => "Inviata",
        "attiva" => "Attiva",
        "rifiutata" => "Rifiutata",
        "stornata" => "Stornata",
        // attività economica / utenze / scadenze
        "luce" => "Luce",
        "gas" => "Gas",
        "luce_gas" => "Luce + gas",
        "fitto" => "Fitto",
        "stipendio" => "Stipendio",
        "f24" => "F24",
        "fornitore" => "Fornitore",
        // nuovi tipi scadenza commercialista
        "utenza" => "Utenza",
        "tasse" => "Tasse",
        "avviso_ade" => "Avviso Agenzia Entrate",
        "da_pagare" => "Da pagare",
        "parziale" => "Parziale",
        "pagato" => "Pagato",
        "scaduto" => "Scaduto",
        // periodicità
        "nessuna" => "Nessuna",
        "mensile" => "Mensile",
        "bimestrale" => "Bimestrale",
        "trimestrale" => "Trimestrale",
        "semestrale" => "Semestrale",
        "annuale" => "Annuale",
        // documenti di stampa
        "etichetta_prodotto" => "Etichetta prodotto",
        "etichetta_riparazione" => "Etichetta riparazione",
        "documento_riparazione" => "Documento riparazione",
        "chiusura_cassa" => "Chiusura cassa",
        // coda di stampa — stati aggiuntivi
        "in_stampa" => "In stampa",
        "completato" => "Completato",
        // sedi
        "colli-aminei" => "Colli Aminei",
        "rione-alto" => "Rione Alto",
        "piazza-fanzago" => "Piazza Fanzago",
        _ => code,
    };
}
