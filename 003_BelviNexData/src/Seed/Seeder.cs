/*
 * Seeds the baseline data in one transaction: sites, VAT codes, price lists, chat channels,
 * settings and an administrator with a fresh random PIN. Inserts use INSERT OR IGNORE or an
 * existence check, so on a rerun a row that conflicts or already exists is left as the operator
 * edited it. PrepareHandover deletes sessions and terminals and blanks every administrator's PIN
 * hash. The next EnsureBaseline call finds such a blanked, active administrator and gives it a new
 * PIN instead of creating another account.
 */
using Dapper;

using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Infrastructure;

namespace BelviNex.Data.Seed;

/// <summary>Inserimento atomico del catalogo fiscale e configurazione segura sede.</summary>
public sealed class Seeder(SqliteDatabase db, IClock clock)
{
    private SqliteDatabase _db = db;

    private IClock _clock = clock;

    /// <summary>Eseguire una sola volta all'installazione. Ogni microcomando è idempotente, per cui
    /// riaprire l'app non ripristina valori modificati dall'operatore. Il PIN iniziale viene generato
    /// dal server e restituito solo al chiamante (mai registrato in chiaro) per l'obbligo di cambio.</summary>
    public SeedResult EnsureBaseline(string adminUsername = "gverdi", string adminDisplayName = "Giulio Verdi")
    {
        // Read once so every row written in this transaction carries the same timestamp.
        string now = Iso.Now(this._clock);
        return this._db.InTransaction((c, t) =>
        {
            c.Execute("""
                INSERT OR IGNORE INTO sites(code, name, is_primary, address, phone, active, sort_order) VALUES
                ('colli-aminei', 'Colli Aminei', 1, 'Via Esempio 1, 80100 Napoli', '081 000 0001', 1, 1),
                ('rione-alto', 'Rione Alto', 0, 'Via Esempio 2, 80100 Napoli', '081 000 0002', 1, 2),
                ('piazza-fanzago', 'Piazza Fanzago (Vomero)', 0, 'Via Esempio 3, 80100 Napoli', '081 000 0003', 1, 3)
                """, transaction: t);
            c.Execute("""
                INSERT OR IGNORE INTO vat_codes(code, rate, kind, description, ecr_department, active) VALUES
                ('22', 22, 'imponibile', 'Imponibile 22%', 1, 1), ('10', 10, 'imponibile', 'Imponibile 10%', NULL, 1), ('4', 4, 'imponibile', 'Imponibile 4%', NULL, 1), ('5', 5, 'imponibile', 'Imponibile 5%', NULL, 1),
                ('NS74', 0, 'non_soggetto', 'Non sogg. art. 74 c. 1 DPR 633/72 (ricariche)', 4, 1), ('SCA', 0, 'esente', 'SCA (registrazione interna riservata)', NULL, 1), ('FC', 0, 'non_soggetto', 'Fuori campo IVA', NULL, 1),
                ('E10', 0, 'esente', 'Esente art. 10 DPR 633/72', NULL, 1), ('RM', 0, 'iva_non_esposta', 'Regime del margine art. 36 DL 41/95', NULL, 1)
                """, transaction: t);
            c.Execute("INSERT OR IGNORE INTO price_lists(code, name, is_default, visible) VALUES ('1', 'Listino 1', 1, 1), ('2', 'Listino 2', 0, 1), ('3', 'Listino 3', 0, 1)", transaction: t);
            // Channels are created only while no general channel exists, so sites added after the
            // first run get no channel on later runs.
            if (c.ExecuteScalar<long>("SELECT COUNT(*) FROM chat_channels WHERE kind = 'generale'", transaction: t) == 0)
            {
                c.Execute("INSERT INTO chat_channels(kind, name, site_code, created_at) VALUES ('generale', 'Tutte le sedi', NULL, @now)", new { now }, t);
                // Adds one site channel per row in sites, named after the site, including the
                // sites inserted just above.
                c.Execute("INSERT INTO chat_channels(kind, name, site_code, created_at) SELECT 'sede', name, code, @now FROM sites", new { now }, t);
            }
            // Values are stored as JSON text: "5" and "false" are JSON literals, "\"\"" is a JSON
            // empty string, and the company entry is a serialized object.
            foreach ((string key, string value) in new[]
            {
                ("telecom.operator_share_percent", "5"),
                ("repairs.secrets_retention_days", "180"),
                ("import.reference_date", "\"\""),
                ("ui.simplified_default", "false"),
                ("company", Json.Serialize(new { name = "Negozio Esempio S.A.S.", vatNumber = "00000000000", taxCode = "00000000000", address = "Via Esempio 1", zip = "80100", city = "Napoli", province = "NA", country = "IT", phone = "081 000 0001", email = "info@negozio.example", website = "negozio.example" }))
            }) c.Execute("INSERT OR IGNORE INTO settings(key, value_json, updated_at) VALUES (@key, @value, @now)", new { key, value, now }, t);
            // An empty pin_hash is the state PrepareHandover leaves; only the lowest-id match is
            // reset per call.
            string? activeAdmin = c.QueryFirstOrDefault<string>("SELECT username FROM operators WHERE role = 'amministratore' AND pin_hash = '' AND active = 1 ORDER BY id LIMIT 1", transaction: t);
            if (activeAdmin is not null)
            {
                string activePin = NewPin();
                // The plaintext PIN goes only into the returned result; the table keeps the hash,
                // and must_change_pin forces a new choice at the next login.
                c.Execute("UPDATE operators SET pin_hash = @hash, must_change_pin = 1, updated_at = @now, version = version + 1 WHERE username = @u", new { hash = PasswordHasher.Hash(activePin, 100000), now, u = activeAdmin }, t);
                return new SeedResult(true, activeAdmin, activePin);
            }
            // Administrators exist but none is active with a blank hash, so nothing is created and
            // the result carries nulls.
            if (c.ExecuteScalar<long>("SELECT COUNT(*) FROM operators WHERE role = 'amministratore'", transaction: t) > 0)
                return new SeedResult(false, null, null);

            // Reached only when no administrator row exists at all; the new account is tied to the
            // colli-aminei site.
            string firstPin = NewPin();
            c.Execute("INSERT INTO operators(username, display_name, role, site_code, pin_hash, must_change_pin, active, created_at, updated_at) VALUES (@u, @d, 'amministratore', 'colli-aminei', @hash, 1, 1, @now, @now)",
                new { u = adminUsername, d = adminDisplayName, hash = PasswordHasher.Hash(firstPin, 100000), now }, t);
            return new SeedResult(true, adminUsername, firstPin);
        }, false);
    }

    /// <summary>Primo avvio da entry-point autorizzato: revoca tutte le sessioni aperte e i terminali
    /// registrati e obbliga l'amministratore a scegliere un nuovo PIN al prossimo accesso.</summary>
    public int PrepareHandover()
    {
        string now = Iso.Now(this._clock);
        return this._db.InTransaction((c, t) =>
        {
            // Sessions and terminals are removed in the same transaction as the PIN reset, so none
            // survive with the old credentials.
            c.Execute("DELETE FROM sessions", transaction: t);
            c.Execute("DELETE FROM terminals", transaction: t);
            // Passaggio di consegne: l'identità esaminata in DEV non deve sopravvivere nelle istanze clone.
            return c.Execute("UPDATE operators SET pin_hash = '', must_change_pin = 1, updated_at = @now, version = version + 1 WHERE role = 'amministratore'", new { now }, t);
        }, false);
    }

    /// <summary>
    /// GetInt32 excludes the upper bound, so the PIN is always six digits, from 100000 to 999999,
    /// with no leading zero.
    /// </summary>
    private static string NewPin() => System.Security.Cryptography.RandomNumberGenerator.GetInt32(100000, 1000000).ToString();

    /// <summary>Esito dell'inizializzazione: amministratore creato o reimpostato, con username e PIN iniziale.</summary>
    public sealed record SeedResult(bool CreatedAdmin, string? AdminUsername, string? FirstPin);
}
