using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ApplePushStandIn;
using BelviNex.Core.Contracts;
using MailKit;
using MailKit.Net.Imap;
using MimeKit;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace BelviNex.Server.Tests;

/// <summary>
/// Supplier price lists by mail against Dovecot on loopback, and mobile push against the Apple push
/// stand-in. Both local servers come from .ci/imap-setup.sh (run here when they are not there yet).
/// </summary>
public static class MailPushJobsTests
{
    private const int ImapPort = 10993;
    private const string MailUser = "fornitori.belvinex@gmail.com", MailPassword = "listinifornitori";
    private const string Certificate = "/etc/belvinex-loopback/loopback.crt", CertificateKey = "/etc/belvinex-loopback/loopback.key";
    private const string Site = "colli-aminei";
    /// <summary>
    /// Both fixture kinds in this file call setup at initialisation. The gate keeps the script from
    /// running twice at once.
    /// </summary>
    private static readonly SemaphoreSlim SetupGate = new(1, 1);

    /// <summary>Runs .ci/imap-setup.sh when the loopback certificate or the IMAP server is missing.</summary>
    private static async Task EnsureLocalServersAsync()
    {
        await SetupGate.WaitAsync();
        try
        {
            // Setup is skipped only when the key file exists and the port accepts a connection.
            if (File.Exists(CertificateKey) && await ListeningAsync()) return;
            // Walks up from the test binaries until a folder containing .ci/imap-setup.sh is
            // found. At the file-system root it throws.
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, ".ci", "imap-setup.sh"))) dir = dir.Parent ?? throw new FileNotFoundException(".ci/imap-setup.sh not found");
            var info = new ProcessStartInfo("bash") { RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(Path.Combine(dir.FullName, ".ci", "imap-setup.sh"));
            using var setup = Process.Start(info)!;
            // Stdout is read concurrently while stderr is awaited, so neither pipe can fill up and
            // stall the script.
            var output = setup.StandardOutput.ReadToEndAsync();
            var errors = await setup.StandardError.ReadToEndAsync();
            await setup.WaitForExitAsync();
            if (setup.ExitCode != 0) throw new InvalidOperationException($".ci/imap-setup.sh failed ({setup.ExitCode}):\n{await output}{errors}");
        }
        finally { SetupGate.Release(); }
    }

    private static async Task<bool> ListeningAsync()
    {
        // Only a refused connection counts as "not listening". Other errors propagate.
        try { using var tcp = new TcpClient(); await tcp.ConnectAsync("127.0.0.1", ImapPort); return true; }
        catch (SocketException) { return false; }
    }

    public sealed class SupplierMail : IAsyncLifetime
    {
        private readonly ServerHost _server = new();
        /// <summary>
        /// The folders this fixture created, deleted in DisposeAsync so the shared mailbox does not
        /// accumulate them.
        /// </summary>
        private readonly List<string> _folders = [];
        private const string Root = "api/v1/supplier-catalog";

        public async Task InitializeAsync()
        {
            await EnsureLocalServersAsync();
            _server.Environment["ELRAVIA_Elravia__SupplierMailHost"] = "127.0.0.1";
            _server.Environment["ELRAVIA_Elravia__SupplierMailPort"] = ImapPort.ToString();
            await _server.InitializeAsync();
        }

        public async Task DisposeAsync()
        {
            // The server stops before the folders it was reading are deleted.
            await _server.DisposeAsync();
            using var imap = await ImapAsync();
            foreach (var name in _folders) await (await imap.GetFolderAsync(name)).DeleteAsync();
        }

        [Fact]
        public async Task SavedMailbox_CheckImportsThePdfPriceListOnce()
        {
            // Each test delivers into its own new folder, so it never sees other tests' messages.
            var folder = await MailboxAsync(PriceListMessage());
            await SaveMailboxAsync(folder);

            var first = await _server.Admin.PostAsync<SupplierMailCheckResult>($"{Root}/mail/check", new object());
            Assert.Equal((1, 0, 0), (first.Imported, first.AlreadyPresent, first.Failed));
            var import = Assert.Single(await _server.Admin.GetAsync<List<SupplierImportInfo>>($"{Root}/imports"));
            // SourceDate is the header's date rewritten as year-month-day. The 2 items are the
            // PDF's two rows.
            Assert.Equal(("Techlist", "listino-techlist.pdf", "2026-12-14", 2), (import.Supplier, import.FileName, import.SourceDate, import.ItemsCount));
            var detail = await _server.Admin.GetAsync<JsonElement>($"{Root}/imports/{import.Id}");
            // "123,45" becomes 12345 cents, and the brand is the description's first word.
            Assert.Contains(detail.GetProperty("items").EnumerateArray(), o => o.GetProperty("costCents").GetInt64() == 12345 && o.GetProperty("brand").GetString() == "SAMSUNG");

            var second = await _server.Admin.PostAsync<SupplierMailCheckResult>($"{Root}/mail/check", new object());
            // A message already imported is neither re-imported nor counted as already present.
            Assert.Equal((0, 0, 0), (second.Imported, second.AlreadyPresent, second.Failed));
            Assert.Single(await _server.Admin.GetAsync<List<SupplierImportInfo>>($"{Root}/imports"));
            // The text of the last check is kept as the mailbox's LastResult.
            Assert.Equal(second.Message, (await _server.Admin.GetAsync<SupplierMailSettings>($"{Root}/mail")).LastResult);
        }

        [Fact]
        public async Task MessageWithoutPdf_ImportsNothingAndIsNotAFailure()
        {
            // Only a text attachment, no PDF.
            var message = Message("Condizioni commerciali", new TextPart("plain") { Text = "Nuove condizioni in allegato." },
                new MimePart("text", "plain") { Content = new MimeContent(new MemoryStream("Pagamento a 30 giorni."u8.ToArray())), FileName = "condizioni.txt" });
            await SaveMailboxAsync(await MailboxAsync(message));
            var before = (await _server.Admin.GetAsync<List<SupplierImportInfo>>($"{Root}/imports")).Count;

            var check = await _server.Admin.PostAsync<SupplierMailCheckResult>($"{Root}/mail/check", new object());
            Assert.Equal((0, 0, 0), (check.Imported, check.AlreadyPresent, check.Failed));
            Assert.Equal(before, (await _server.Admin.GetAsync<List<SupplierImportInfo>>($"{Root}/imports")).Count);
        }

        /// <summary>Saves the mailbox as SupplierCatalogViewModel.SaveMailAsync sends it.</summary>
        private async Task SaveMailboxAsync(string folder)
        {
            var current = await _server.Admin.GetAsync<SupplierMailSettings>($"{Root}/mail");
            var saved = await _server.Admin.PostAsync<SupplierMailSettings>($"{Root}/mail",
                new SupplierMailSettingsRequest(MailUser, folder, true, MailPassword, false, current.Revision));
            Assert.True(saved.HasCredential);
        }

        /// <summary>Creates a folder of its own in the test mailbox and delivers the message there.</summary>
        private async Task<string> MailboxAsync(MimeMessage message)
        {
            // A random suffix keeps concurrent and leftover test folders apart.
            var name = "Listini-" + Guid.NewGuid().ToString("N")[..8];
            using var imap = await ImapAsync();
            var folder = await imap.GetFolder(imap.PersonalNamespaces[0]).CreateAsync(name, true);
            _folders.Add(name);
            await folder.AppendAsync(message);
            await imap.DisconnectAsync(true);
            return name;
        }

        private static async Task<ImapClient> ImapAsync()
        {
            var imap = new ImapClient();
            // SslOnConnect: the port speaks TLS from the first byte.
            await imap.ConnectAsync("127.0.0.1", ImapPort, MailKit.Security.SecureSocketOptions.SslOnConnect);
            await imap.AuthenticateAsync(MailUser, MailPassword);
            return imap;
        }

        private static MimeMessage Message(string subject, params MimeEntity[] parts)
        {
            var message = new MimeMessage { Subject = subject };
            message.From.Add(new MailboxAddress("Fornitore Uno", "listini@fornitore-uno.example"));
            message.To.Add(new MailboxAddress("Negozio", MailUser));
            var body = new Multipart("mixed");
            foreach (var part in parts) body.Add(part);
            message.Body = body;
            return message;
        }

        private static MimeMessage PriceListMessage() => Message("Listino settimanale",
            new TextPart("plain") { Text = "In allegato il listino aggiornato." },
            new MimePart("application", "pdf")
            {
                Content = new MimeContent(new MemoryStream(PriceListPdf())),
                ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
                ContentTransferEncoding = ContentEncoding.Base64,
                FileName = "listino-techlist.pdf",
            });

        /// <summary>A Techlist price list as SupplierPdfParser reads it: sender and date on page 1, rows
        /// between thin horizontal rules that reach the price column, prices at the right.</summary>
        private static byte[] PriceListPdf()
        {
            var builder = new PdfDocumentBuilder();
            var font = builder.AddStandard14Font(Standard14Font.Helvetica);
            var page = builder.AddPage(PageSize.A4);
            // Page 1 carries the sender's name, address and date in one line at the top.
            page.AddText("Techlist - listini@fornitore-uno.example - Listino del 14/12/2026", 10, new PdfPoint(40, 800), font);
            (string Description, string Price)[] rows = [("SAMSUNG GALAXY A16 128GB NERO", "123,45"), ("APPLE IPHONE 15 128GB BLU", "1.234,56")];
            var y = 760.0;
            // A rule above the first row and one below each row, so every row sits between two
            // rules spanning x 40–560, past the prices at x 510.
            page.DrawLine(new PdfPoint(40, y), new PdfPoint(560, y));
            foreach (var (description, price) in rows)
            {
                page.AddText(description, 9, new PdfPoint(45, y - 14), font);
                page.AddText(price, 9, new PdfPoint(510, y - 14), font);
                // 20-point row pitch. Text sits 14 points below the upper rule.
                y -= 20;
                page.DrawLine(new PdfPoint(40, y), new PdfPoint(560, y));
            }
            return builder.Build();
        }
    }

    /// <summary>A server with push configured against the stand-in, which knows one installed app.</summary>
    public abstract class PushHost : IAsyncLifetime
    {
        protected const string TeamId = "T3AMID1234", KeyId = "K3YID56789", BundleId = "it.belvinex.mobile";
        protected static readonly string InstalledToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        protected readonly ServerHost Server = new();
        protected readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        protected PushServiceStandIn Apple = null!;

        public async Task InitializeAsync()
        {
            await EnsureLocalServersAsync();
            Apple = new PushServiceStandIn { TeamId = TeamId, KeyId = KeyId, Topic = BundleId, PublicKeyPem = Key.ExportSubjectPublicKeyInfoPem() };
            Apple.Devices.Add(InstalledToken);
            // Port 0 lets the system choose. Apple.Port then tells the server where to send.
            await Apple.StartAsync(0, Certificate, CertificateKey);
            Server.Environment["ELRAVIA_Elravia__ApplePush__Enabled"] = "true";
            Server.Environment["ELRAVIA_Elravia__ApplePush__TeamId"] = TeamId;
            Server.Environment["ELRAVIA_Elravia__ApplePush__KeyId"] = KeyId;
            Server.Environment["ELRAVIA_Elravia__ApplePush__BundleId"] = BundleId;
            Server.Environment["ELRAVIA_Elravia__ApplePush__PrivateKeyPem"] = Key.ExportPkcs8PrivateKeyPem();
            Server.Environment["ELRAVIA_Elravia__ApplePush__SandboxHost"] = $"127.0.0.1:{Apple.Port}";
            await Server.InitializeAsync();
        }

        public async Task DisposeAsync()
        {
            await Server.DisposeAsync();
            await Apple.DisposeAsync();
        }

        /// <summary>Pairs an iPhone, has the admin approve it, logs in there and registers its token.</summary>
        protected async Task<Api> PhoneAsync(string token)
        {
            // The first 8 token characters keep each phone's terminal name distinct.
            var terminal = await Server.PairAsync("iphone-" + token[..8]);
            var id = (await new Api(Server.BaseAddress, terminal, null).GetAsync<JsonElement>("api/v1/pairing/status")).GetProperty("terminalId").GetInt64();
            await Server.Admin.PostAsync($"api/v1/terminals/{id}/approve", new { siteCode = Site, name = "iPhone" });
            var phone = await Server.LoginAsync(terminal, "gverdi", ServerHost.AdminPin);
            var registered = await phone.PostAsync("api/v1/mobile/push", new { token, environment = "sandbox" });
            // Registration reports push as configured only because the environment above enabled
            // it.
            Assert.True(registered.GetProperty("applePushConfigured").GetBoolean());
            return phone;
        }

        /// <summary>Takes in a repair at the shop as RepairsViewModel saves a new one.</summary>
        protected Task<JsonElement> RepairAsync() => Server.Admin.PostAsync("api/v1/repairs", new RepairCreateRequest(Site, null,
            new CustomerUpsertRequest("privato", "Mario Rossi", null, null, null, null, null, null, null, "3331234567", null, null, null, null, null, null, "IT", null),
            "Smartphone", "Samsung", "Galaxy A16", null, null, null, "Schermo rotto", null, null, null, null, null, 0, null, null, null, Guid.NewGuid().ToString("N")));

        /// <summary>Waits for the sender's 30-second tick to deliver to the token.</summary>
        protected async Task<PushServiceStandIn.Push> PushForAsync(string token)
        {
            // 180 × 250 ms = 45 s, enough for one 30-second tick with margin.
            for (var i = 0; i < 180; i++)
            {
                if (Apple.Received.FirstOrDefault(p => p.DeviceToken == token) is { } push) return push;
                await Task.Delay(250);
            }
            // Appends the server's output so a timeout shows what the sender logged.
            throw new TimeoutException("No push reached the stand-in:\n" + Server.Output);
        }
    }

    public sealed class MobilePush : PushHost
    {
        [Fact]
        public async Task RegisteredPhone_GetsThePushForANewRepair_SignedWithTheConfiguredKey()
        {
            await PhoneAsync(InstalledToken);
            var repair = await RepairAsync();

            var push = await PushForAsync(InstalledToken);
            Assert.Equal(200, push.Status);
            Assert.Equal((BundleId, "alert"), (push.Headers["apns-topic"], push.Headers["apns-push-type"]));
            using var payload = JsonDocument.Parse(push.Payload);
            Assert.Equal("repair_new", payload.RootElement.GetProperty("kind").GetString());
            Assert.Equal("Nuova riparazione", payload.RootElement.GetProperty("aps").GetProperty("alert").GetProperty("title").GetString());
            var parts = push.Jwt!.Split('.');
            // Verifies header.payload as ASCII bytes against the test's own key, with the
            // signature in fixed r||s form as JWT ES256 encodes it.
            Assert.True(Key.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Base64Url(parts[2]), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
            using var claims = JsonDocument.Parse(Base64Url(parts[1]));
            Assert.Equal(TeamId, claims.RootElement.GetProperty("iss").GetString());
            Assert.Contains($"\"kid\":\"{KeyId}\"", Encoding.UTF8.GetString(Base64Url(parts[0])));
            // The new repair produces exactly one mobile event.
            Assert.Equal(repair.GetProperty("id").GetInt64(), (await Server.Admin.GetAsync<JsonElement>("api/v1/mobile/events")).EnumerateArray().Single().GetProperty("entityId").GetInt64());
        }

        private static byte[] Base64Url(string s)
        {
            // Converts base64url to base64 and pads to a multiple of 4, e.g. length 10 gets 2 '=';
            // length 12 gets none.
            s = s.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
        }
    }

    public sealed class MobilePushRejected : PushHost
    {
        [Fact]
        public async Task TokenTheServiceDoesNotKnow_IsRejectedAndPushIsTurnedOffForThatPhone()
        {
            var stale = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            var phone = await PhoneAsync(stale);
            await RepairAsync();

            var push = await PushForAsync(stale);
            Assert.Equal((400, "BadDeviceToken"), (push.Status, push.Reason));
            // Polls up to 40 × 250 ms = 10 s for the server to turn push off for this phone after
            // the rejection.
            for (var i = 0; i < 40 && (await phone.GetAsync<JsonElement>("api/v1/mobile/push")).GetProperty("enabledForDevice").GetBoolean(); i++) await Task.Delay(250);
            Assert.False((await phone.GetAsync<JsonElement>("api/v1/mobile/push")).GetProperty("enabledForDevice").GetBoolean());
        }
    }
}
