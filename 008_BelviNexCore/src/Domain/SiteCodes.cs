/*
 * Gathers the fixed string codes the domain stores for sites, kinds, stock movements, sales,
 * payments, case states, admin payments, recurrences and print jobs. Each group is a static class
 * of constants plus an All list. Only SiteCodes offers IsValid; the other lists fit
 * Validator.OneOf. Label methods turn a stored code into Italian display text and hand back any
 * unknown code unchanged. Some strings repeat across groups, such as "vendita" or "altro", so a
 * bare value does not say which group it came from.
 */
namespace BelviNex.Core.Domain;

public static class SiteCodes
{
    public const string ColliAminei = "colli-aminei";
    public const string RioneAlto = "rione-alto";
    public const string PiazzaFanzago = "piazza-fanzago";

    public static readonly IReadOnlyList<string> All = [ColliAminei, RioneAlto, PiazzaFanzago];

    /// <summary>
    /// Matching is exact and case-sensitive, so "Colli-Aminei" or " rione-alto" with a leading
    /// space is rejected.
    /// </summary>
    public static bool IsValid(string value) => All.Contains(value);
}

public static class CustomerKinds
{
    public const string Privato = "privato";
    public const string Azienda = "azienda";
    public const string Pa = "pa";
    public const string Estero = "estero";

    public static readonly IReadOnlyList<string> All = [Privato, Azienda, Pa, Estero];
}

public static class ProductKinds
{
    public const string Vendita = "vendita";
    public const string Ricambio = "ricambio";
    public const string Servizio = "servizio";
    public const string Ricarica = "ricarica";

    public static readonly IReadOnlyList<string> All = [Vendita, Ricambio, Servizio, Ricarica];
}

public static class MovementTypes
{
    public const string Carico = "carico";
    public const string Scarico = "scarico";
    public const string Vendita = "vendita";
    public const string Reso = "reso";
    public const string TrasferimentoUscita = "trasferimento_uscita";
    public const string TrasferimentoEntrata = "trasferimento_entrata";
    public const string Rettifica = "rettifica";
    public const string Inventario = "inventario";
    public const string ConsumoRiparazione = "consumo_riparazione";
    public const string RilascioRiparazione = "rilascio_riparazione";
    /// <summary>
    /// "storico" is also a RepairStatus code, and both hold the same string.
    /// </summary>
    public const string Storico = "storico";

    /// <summary>
    /// All holds all eleven movement codes in declaration order.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        Carico, Scarico, Vendita, Reso, TrasferimentoUscita, TrasferimentoEntrata,
        Rettifica, Inventario, ConsumoRiparazione, RilascioRiparazione, Storico,
    ];
}

public static class SaleDocumentTypes
{
    public const string VenditaBanco = "vendita_banco";
    public const string Ricevuta = "ricevuta";
    public const string ScontrinoFiscale = "scontrino_fiscale";
    public const string Fattura = "fattura";
    public const string RegistrazioneInterna = "registrazione_interna";

    public static readonly IReadOnlyList<string> All = [VenditaBanco, Ricevuta, ScontrinoFiscale, Fattura, RegistrazioneInterna];
}

public static class SaleLineKinds
{
    public const string Prodotto = "prodotto";
    public const string Servizio = "servizio";
    public const string Ricarica = "ricarica";
    public const string Sca = "sca";
    public const string Ricambio = "ricambio";

    public static readonly IReadOnlyList<string> All = [Prodotto, Servizio, Ricarica, Sca, Ricambio];
}

public static class PaymentMethods
{
    public const string Contanti = "contanti";
    public const string Carta = "carta";
    public const string Bancomat = "bancomat";
    public const string Bonifico = "bonifico";
    public const string Assegno = "assegno";
    public const string Buono = "buono";
    public const string Altro = "altro";
    public const string NonIndicato = "non_indicato";

    /// <summary>
    /// All includes Altro and NonIndicato, which SelectableAtCheckout leaves out, so a value can be
    /// a known method without being one the checkout offers.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Contanti, Carta, Bancomat, Bonifico, Assegno, Buono, Altro, NonIndicato];

    /// <summary>Modalità selezionabili alla cassa.</summary>
    public static readonly IReadOnlyList<string> SelectableAtCheckout = [Contanti, Carta, Bancomat, Bonifico, Assegno, Buono];

    /// <summary>
    /// Both checks compare exactly. "bancomat" counts as a card but not as cash, and "bonifico" is
    /// neither.
    /// </summary>
    public static bool IsCash(string method) => method == Contanti;
    public static bool IsCard(string method) => method == Carta || method == Bancomat;

    /// <summary>
    /// Unknown codes fall through unchanged, so Label("xyz") returns "xyz" instead of throwing.
    /// </summary>
    public static string Label(string method) => method switch
    {
        Contanti => "Contanti",
        Carta => "Carta di credito",
        Bancomat => "Bancomat",
        Bonifico => "Bonifico",
        Assegno => "Assegno",
        Buono => "Buono / voucher",
        Altro => "Altro",
        NonIndicato => "Non indicato",
        _ => method,
    };
}

public static class RepairStatus
{
    public const string Accettato = "accettato";
    public const string InDiagnosi = "in_diagnosi";
    public const string AttesaConferma = "attesa_conferma";
    public const string AttesaRicambi = "attesa_ricambi";
    public const string InLavorazione = "in_lavorazione";
    public const string Pronto = "pronto";
    public const string Consegnato = "consegnato";
    public const string Annullato = "annullato";
    public const string Storico = "storico";

    /// <summary>
    /// All is exactly the six Active codes plus the three that IsClosed accepts, so each known
    /// status is either active or closed; a string outside All is neither.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Accettato, InDiagnosi, AttesaConferma, AttesaRicambi, InLavorazione, Pronto, Consegnato, Annullato, Storico];

    public static readonly IReadOnlyList<string> Active = [Accettato, InDiagnosi, AttesaConferma, AttesaRicambi, InLavorazione, Pronto];

    /// <summary>
    /// Returns false for any string outside its three codes, including unknown ones, so false does
    /// not mean the status is active.
    /// </summary>
    public static bool IsClosed(string status) => status is Consegnato or Annullato or Storico;

    /// <summary>
    /// Storico gets an extra note in parentheses in its label, and unknown statuses come back as
    /// given.
    /// </summary>
    public static string Label(string status) => status switch
    {
        Accettato => "Accettato",
        InDiagnosi => "In diagnosi",
        AttesaConferma => "Attesa conferma",
        AttesaRicambi => "Attesa ricambi",
        InLavorazione => "In lavorazione",
        Pronto => "Pronto",
        Consegnato => "Consegnato",
        Annullato => "Annullato",
        Storico => "Storico (Danea)",
        _ => status,
    };
}

public static class TelecomCaseStatus
{
    public const string Bozza = "bozza";
    public const string Inviata = "inviata";
    public const string Attiva = "attiva";
    public const string Rifiutata = "rifiutata";
    /// <summary>
    /// Stornata exists only for telecom cases; EnergyCaseStatus has no such state, though the
    /// states both groups share use identical strings.
    /// </summary>
    public const string Stornata = "stornata";
    public const string Annullata = "annullata";

    public static readonly IReadOnlyList<string> All = [Bozza, Inviata, Attiva, Rifiutata, Stornata, Annullata];
}

public static class TelecomOperations
{
    public const string NuovaLinea = "nuova_linea";
    public const string Portabilita = "portabilita";
    public const string CambioOfferta = "cambio_offerta";
    public const string Rinnovo = "rinnovo";

    public static readonly IReadOnlyList<string> All = [NuovaLinea, Portabilita, CambioOfferta, Rinnovo];
}

public static class TelecomKinds
{
    public const string Mobile = "mobile";
    public const string Fisso = "fisso";
    public const string FissoMobile = "fisso_mobile";

    public static readonly IReadOnlyList<string> All = [Mobile, Fisso, FissoMobile];
}

public static class EnergyKinds
{
    public const string Luce = "luce";
    public const string Gas = "gas";
    public const string LuceGas = "luce_gas";

    public static readonly IReadOnlyList<string> All = [Luce, Gas, LuceGas];
}

public static class EnergyCaseStatus
{
    public const string Bozza = "bozza";
    public const string Inviata = "inviata";
    public const string Attiva = "attiva";
    public const string Rifiutata = "rifiutata";
    public const string Annullata = "annullata";

    public static readonly IReadOnlyList<string> All = [Bozza, Inviata, Attiva, Rifiutata, Annullata];
}

public static class AdminPaymentCategories
{
    public const string Fitto = "fitto";
    public const string Stipendio = "stipendio";
    public const string F24 = "f24";
    public const string Fornitore = "fornitore";
    public const string Utenza = "utenza";
    public const string Tasse = "tasse";
    public const string AvvisoAde = "avviso_ade";
    /// <summary>
    /// "altro" is also PaymentMethods.Altro.
    /// </summary>
    public const string Altro = "altro";

    public static readonly IReadOnlyList<string> All = [Fitto, Stipendio, F24, Fornitore, Utenza, Tasse, AvvisoAde, Altro];
}

public static class Recurrences
{
    public const string Nessuna = "nessuna";
    public const string Mensile = "mensile";
    public const string Bimestrale = "bimestrale";
    public const string Trimestrale = "trimestrale";
    public const string Semestrale = "semestrale";
    public const string Annuale = "annuale";

    /// <summary>
    /// These are codes only; nothing here works out dates or intervals from them.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Nessuna, Mensile, Bimestrale, Trimestrale, Semestrale, Annuale];
}

public static class PrintJobKinds
{
    public const string EtichettaProdotto = "etichetta_prodotto";
    public const string EtichettaRiparazione = "etichetta_riparazione";
    public const string Ricevuta = "ricevuta";
    public const string DocumentoRiparazione = "documento_riparazione";
    public const string ScontrinoFiscale = "scontrino_fiscale";
    public const string ChiusuraCassa = "chiusura_cassa";

    public static readonly IReadOnlyList<string> All = [EtichettaProdotto, EtichettaRiparazione, Ricevuta, DocumentoRiparazione, ScontrinoFiscale, ChiusuraCassa];
}

public static class PrintJobStatus
{
    public const string InCoda = "in_coda";
    public const string InStampa = "in_stampa";
    public const string Completato = "completato";
    public const string Errore = "errore";
    public const string Annullato = "annullato";
    public const string Incerto = "incerto";

    /// <summary>
    /// All places Incerto between InStampa and Completato, not in declaration order, so anything
    /// that walks this list sees that sequence.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [InCoda, InStampa, Incerto, Completato, Errore, Annullato];

    /// <summary>
    /// Display text differs from the code meaning: "in_stampa" shows as "Preso in carico" and
    /// "completato" as "Invio confermato".
    /// </summary>
    public static string Label(string status) => status switch
    {
        InCoda => "In coda",
        InStampa => "Preso in carico",
        Incerto => "Da verificare",
        Completato => "Invio confermato",
        Errore => "Errore",
        Annullato => "Annullato",
        _ => status,
    };
}
