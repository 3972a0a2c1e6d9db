/*
 * Runs the data layer against a real SQLite file from TestDatabase. SchemaTests checks that the
 * Migrator applies migrations once, that the Seeder creates the first administrator only on the
 * first run, and that an older migration history is renumbered. The import tests feed the dump
 * fixture through DumpReader and the importer, then check the rows written, that a repeat import
 * adds nothing, and how the document type and a comma VAT percent are read.
 */
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Danea;
using BelviNex.Data.Infrastructure;
using BelviNex.Data.Seed;
using Dapper;

namespace BelviNex.Tests.Data;

public sealed class SchemaTests
{
    [Fact]
    public void FreshFile_MigratesOnce_AndSeederCreatesAdminWhosePinVerifies()
    {
        using var t = new TestDatabase();
        var migrator = new Migrator(t.Db);
        // Apply returns the migrations it ran: non-empty on a new file, empty on the second call,
        // after which the current version equals the highest available.
        Assert.NotEmpty(migrator.Apply());
        Assert.Empty(migrator.Apply());
        Assert.Equal(migrator.Available().Max(a => a.Version), migrator.CurrentVersion());

        // The result reports whether an admin was created and, if so, the first PIN in clear; the
        // stored hash must verify against that PIN.
        var seed = new Seeder(t.Db, t.Clock).EnsureBaseline("gverdi", "Giulia Verdi");
        Assert.True(seed.CreatedAdmin);
        var hash = t.Db.Read(c => c.ExecuteScalar<string>("SELECT pin_hash FROM operators WHERE username = 'gverdi' AND role = 'amministratore'"));
        Assert.True(PasswordHasher.Verify(seed.FirstPin!, hash));
        // A second baseline run, here without user details, reports no admin created; the baseline
        // also leaves three sites.
        Assert.False(new Seeder(t.Db, t.Clock).EnsureBaseline().CreatedAdmin);
        Assert.Equal(3, t.Db.Read(c => c.ExecuteScalar<long>("SELECT COUNT(*) FROM sites")));
    }

    [Fact]
    public void OlderBranch_ConnectorsRenumberedAndLegacyAgentsMovedAside()
    {
        using var t = new TestDatabase();
        // Prepares a database as an older branch left it: version 10 holds the connector
        // migration, the recursive CTE marks every other version from 1 to 99 except 10 and 11 as
        // applied, and connector_agents holds one agent.
        t.Db.InTransaction((c, tx) => c.Execute("""
            CREATE TABLE eo_schema_migrations(version INTEGER PRIMARY KEY, name TEXT NOT NULL, applied_at TEXT NOT NULL);
            INSERT INTO eo_schema_migrations VALUES (10, 'V010__connettori', '2024-01-01T00:00:00Z');
            WITH RECURSIVE v(n) AS (SELECT 1 UNION ALL SELECT n + 1 FROM v WHERE n < 99)
            INSERT INTO eo_schema_migrations SELECT n, 'older', '2024-01-01T00:00:00Z' FROM v WHERE n NOT IN (10, 11);
            CREATE TABLE connector_agents(agent_id TEXT PRIMARY KEY, site_code TEXT, name TEXT);
            INSERT INTO connector_agents VALUES ('agent-1', 'colli-aminei', 'PC cassa');
            """, transaction: tx));
        // Apply must move the connector entry from version 10 to 11 and leave the old agent rows
        // in legacy_connector_agents.
        new Migrator(t.Db).Apply();
        t.Db.Read(c =>
        {
            Assert.Equal("V011__connettori", c.ExecuteScalar<string>("SELECT name FROM eo_schema_migrations WHERE version = 11"));
            Assert.Equal(0, c.ExecuteScalar<long>("SELECT COUNT(*) FROM eo_schema_migrations WHERE version = 10"));
            Assert.Equal("agent-1", c.ExecuteScalar<string>("SELECT agent_id FROM legacy_connector_agents"));
            // Read takes a function with a result, so the lambda returns 0, which is ignored.
            return 0;
        });
    }
}

public sealed class DaneaImportTests
{
    [Fact]
    public void DumpFolder_ImportsOnce_AndSecondRunOnlyFindsExisting()
    {
        using var t = new TestDatabase();
        new Migrator(t.Db).Apply();
        new Seeder(t.Db, t.Clock).EnsureBaseline();
        var data = DumpReader.Read(DaneaDump.Write(Path.Combine(t.Folder, "dump")));
        // The importer gets a SecretBox built from a freshly generated key.
        var importer = new DaneaImporter(t.Db, t.Clock, SecretBox.FromBase64(SecretBox.NewKeyBase64(), "test"));
        var options = new ImportOptions { ReferenceDate = "2025-12-31" };

        // Both runs pass the same source name and hash; the second must count every record as
        // existing and import none.
        var first = importer.Import(data, "dump", "sha-1", options, Actor.System);
        Assert.Empty(first.Errors);
        var second = importer.Import(data, "dump", "sha-1", options, Actor.System);
        Assert.Empty(second.Errors);

        t.Db.Read(c =>
        {
            Assert.Equal(2, c.ExecuteScalar<long>("SELECT COUNT(*) FROM products"));
            Assert.Equal(1, c.ExecuteScalar<long>("SELECT COUNT(*) FROM customers"));
            Assert.Equal(1, c.ExecuteScalar<long>("SELECT COUNT(*) FROM sales"));
            // TotDoc 20.0 becomes 2000 cents, PrezzoIvato1 10.0 becomes 1000, and stock is 10 - 2
            // = 8.
            Assert.Equal(2000, c.ExecuteScalar<long>("SELECT total_cents FROM sales"));
            Assert.Equal(1000, c.ExecuteScalar<long>("SELECT pp.gross_cents FROM product_prices pp JOIN products p ON p.id = pp.product_id WHERE p.code = 'COV01'"));
            Assert.Equal(8.0, c.ExecuteScalar<double>("SELECT s.quantity FROM stock_levels s JOIN products p ON p.id = s.product_id WHERE p.code = 'COV01'"));
            Assert.Equal(1, c.ExecuteScalar<long>("SELECT COUNT(*) FROM categories WHERE name = 'Accessori'"));
            return 0;
        });
        Assert.True(second.Existing.Values.Sum() > 0);
        Assert.Equal(0, second.Imported.Values.Sum());
    }

    [Fact]
    public void DumpFolder_ReceiptKeepsItsDocumentType()
    {
        using var t = new TestDatabase();
        new Migrator(t.Db).Apply();
        new Seeder(t.Db, t.Clock).EnsureBaseline();
        var folder = DaneaDump.Write(Path.Combine(t.Folder, "dump"));
        var documents = Path.Combine(folder, "TDocTestate.jsonl");
        // Rewrites the document type from B to R in the raw JSON text; the match works because the
        // serializer writes no spaces.
        File.WriteAllText(documents, File.ReadAllText(documents).Replace("\"TipoDoc\":\"B\"", "\"TipoDoc\":\"R\""));
        var importer = new DaneaImporter(t.Db, t.Clock, SecretBox.FromBase64(SecretBox.NewKeyBase64(), "test"));

        Assert.Empty(importer.Import(DumpReader.Read(folder), "dump", "sha-1", new ImportOptions { ReferenceDate = "2025-12-31" }, Actor.System).Errors);
        Assert.Equal("ricevuta", t.Db.Read(c => c.ExecuteScalar<string>("SELECT document_type FROM sales")));
    }

    [Fact]
    public void EasyfattDocuments_VatPercentWrittenWithAComma()
    {
        // The VAT percent is written "22,00" with a decimal comma, and Price 10 is treated as net:
        // 10 × 1.22 = 12.2 gross per unit and 2 × 12.2 = 24.4 for the row.
        var row = EasyfattXml.ParseDocuments("""
            <EasyfattDocuments><Documents><Document><DocumentType>I</DocumentType><Date>2025-03-10</Date><Number>4</Number>
            <Rows><Row><Code>COV01</Code><Qty>2</Qty><Price>10</Price><VatCode Perc="22,00">22</VatCode></Row></Rows></Document></Documents></EasyfattDocuments>
            """).Single().Rows.Single();
        Assert.Equal((12.2m, 24.4m), (row.GrossPrice, row.GrossTotal));
    }
}
