/*
 * Exposes the HTTP API that connector agents on store PCs and the browser extension call under
 * /api/connector. One group filter answers CORS preflight, checks the shared connector key on
 * every other request and turns domain exceptions into JSON error codes. The carrier routes
 * register agents and their open portal pages, and import portal customer records and page
 * mappings. Agents poll for customer lookups, activation jobs, supplier quote jobs and Kolme
 * recharge sessions, then post progress, OTP steps and results back to the matching store. Request
 * bodies bind to records whose fields are all nullable, so each handler applies its own defaults
 * and validation before calling a store.
 */
using System.Text.Json;
using BelviNex.Core.Contracts;
using BelviNex.Core.Domain;
using BelviNex.Core.Logic;
using BelviNex.Data.Infrastructure;
using BelviNex.Data.Stores;
using BelviNex.Devices.Kolme;
using BelviNex.Server.Infrastructure;
using BelviNex.Server.Services;

namespace BelviNex.Server.Endpoints;

/// <summary>
/// Static route table; Map must be called once at startup to register every connector endpoint on
/// the application.
/// </summary>
public static class LegacyConnectorEndpoints
{
    /// <summary>
    /// Every body record below uses only nullable members, so a JSON field that is absent binds as
    /// null and the handler picks the fallback.
    /// </summary>
    public sealed record PortalBody(
        string? Portal, string? Origin, string? Path, string? Title,
        string? AccessState);

    public sealed record HeartbeatBody(
        string? AgentId, string? DeviceName, string? Store,
        string? Version, string? Browser,
        List<PortalBody>? Portals);

    public sealed record PageBody(
        string? Origin, string? Path, string? Title, string? AccessState,
        List<Dictionary<string, JsonElement>>? Controls);

    public sealed record MappingBody(
        string? AgentId, string? DeviceName, string? Store, string? Portal,
        string? Version, string? Browser, PageBody? Page);

    public sealed record CustomerBody(
        string? AgentId, string? DeviceName, string? Store, string? Portal,
        string? Version, string? Browser, PageBody? Page,
        Dictionary<string, JsonElement>? Fields);

    public sealed record ProgressBody(
        string? AgentId, double? Percent, string? Stage, string? Message,
        double? EtaSeconds);

    public sealed record AgentBody(string? AgentId);

    /// <summary>
    /// One service line read from the portal; the result handler maps a missing Type to "mobile"
    /// and a missing Number to an empty string.
    /// </summary>
    public sealed record ServiceBody(
        string? Type, string? Number, string? Label, string? CurrentOffer,
        string? Status, string? PaymentType, string? Technology,
        string? SimSerial, string? Imei, string? Credit,
        string? SubscriptionRef, List<CounterBody>? Counters);

    public sealed record CounterBody(string? Label, string? Value);

    public sealed record OfferBody(
        string? ApiId, string? Category, string? Title, string? Details,
        string? PriceText, string? ProductUrl);

    /// <summary>
    /// Status defaults to "error" in the result handler when the agent omits it.
    /// </summary>
    public sealed record LookupResultBody(
        string? AgentId, string? Status, string? Error,
        Dictionary<string, JsonElement>? Fields,
        List<ServiceBody>? Services, List<OfferBody>? Offers,
        string? PagePath, string? AccessMode);

    /// <summary>
    /// The three nullable flags become false unless sent as true, while a null Percent stays null.
    /// </summary>
    public sealed record ActivationProgressBody(
        string? AgentId, string? Status, string? Stage, double? Percent,
        string? Message, string? Error,
        Dictionary<string, JsonElement>? Context,
        List<string>? CompletedSteps, string? InflightStep,
        string? CheckoutUrl, bool? ApprovalSent, bool? ContractSent,
        bool? ClearRequestedAction);

    public sealed record QuoteOfferBody(
        string? Description, string? ProductCode, string? Quality,
        string? Availability, double? UnitPriceCents, double? ShippingCents,
        string? ProductUrl);

    public sealed record QuoteResultBody(
        string? Supplier, List<QuoteOfferBody>? Offers, string? Error);

    public sealed record ManualOfferBody(
        string? Supplier, long? SpareOrderId, string? Description,
        string? ProductCode, string? Quality, string? Availability,
        double? UnitPriceCents, double? ShippingCents, string? ProductUrl);

    public sealed record ReceiptBody(
        string? SessionId, string? AgentId, string? ExternalId,
        string? SourceUrl, bool? StatusVerified, string? Phone,
        string? Description, double? AmountCents, string? ReceiptText);

    /// <summary>
    /// Request headers the CORS reply allows, so a browser caller may send the key and version
    /// headers.
    /// </summary>
    private static readonly string[] Headers =
    {
        "Content-Type", "X-Elravia-Connector-Key", "X-Elravia-Connector-Version"
    };

    public static void Map(WebApplication app)
    {
        // The filter runs for every route in the group, so both the key check and the exception
        // mapping cover all handlers below.
        var connectorApi = app.MapGroup("/api/connector").AddEndpointFilter(
            async (ctx, next) =>
            {
                var h = ctx.HttpContext;
                h.Response.Headers.AccessControlAllowOrigin = "*";
                h.Response.Headers.AccessControlAllowHeaders = string.Join(", ", Headers);
                h.Response.Headers.AccessControlAllowMethods = "GET, POST, OPTIONS";
                // Preflight requests are answered before the key check because a browser sends
                // them without the custom key header; checking first would fail every cross-origin
                // call.
                if (HttpMethods.IsOptions(h.Request.Method))
                    return Results.NoContent();
                // A missing header yields null from FirstOrDefault, which Matches receives as is.
                var key = h.RequestServices.GetRequiredService<ConnectorKey>();
                if (!key.Matches(h.Request.Headers["X-Elravia-Connector-Key"].FirstOrDefault()))
                    return Results.Json(new { error = "Chiave connettore non valida." }, statusCode: 401);
                // Only these four exception types become JSON replies (400, 403, 404, 409); any
                // other exception is not caught here.
                try { return await next(ctx); }
                catch (ValidationException ex) { return Results.Json(new { error = ex.Message }, statusCode: 400); }
                catch (ForbiddenException ex) { return Results.Json(new { error = ex.Message }, statusCode: 403); }
                catch (NotFoundException ex) { return Results.Json(new { error = ex.Message }, statusCode: 404); }
                catch (ConcurrencyException ex) { return Results.Json(new { error = ex.Message }, statusCode: 409); }
            });

        // Preflight CORS del Gateway.
        connectorApi.MapMethods("/{**path}", new[] { "OPTIONS" }, () => Results.NoContent());

        // Unlike the carrier ping, this ping also records the caller's version header through
        // Seen.
        connectorApi.MapGet("/ping", (HttpRequest request, SystemStore system) =>
        {
            Seen(system, request);
            return Results.Ok(Ping());
        });
        connectorApi.MapGet("/carrier/ping", () => Results.Ok(new
        {
            success = true, serverVersion = ServerInfo.Version,
            protocol = "elravia-connector/1", source = "gestori"
        }));

        // Registers or refreshes an agent and the carrier portal pages it currently has open.
        connectorApi.MapPost("/carrier/heartbeat", (HeartbeatBody d, HttpRequest request,
            LegacyConnectorStore store, IClock clock) =>
        {
            var agentId = PortalText.AgentId(d.AgentId);
            var storeCode = PortalText.Clean(d.Store, 40);
            // The store code must be one of the known site codes after cleaning to at most 40
            // characters; otherwise nothing is stored.
            if (agentId is null || !SiteCodes.All.Contains(storeCode))
                return Results.Json(new { error = "Identità del PC o sede non valida." }, statusCode: 400);
            // Portal names are lowercased before the known-portal check, so "ABC" and "abc" match
            // the same entry; unknown or null names are dropped rather than rejected, and the
            // second Select removes the nullable type.
            var portals = (d.Portals ?? [])
                .Select(p => (portal: p.Portal != null && CarrierPortals.IsKnown(p.Portal.ToLowerInvariant())
                    ? p.Portal.ToLowerInvariant() : null,
                    page: new LegacyConnectorStore.PortalPage(p.Origin, p.Path, p.Title, p.AccessState)))
                .Where(p => p.portal != null)
                .Select(p => (portal: p.portal!, page: p.page))
                .AsEnumerable();
            // The version header wins; Ver returns an empty string when it is absent, so
            // FirstNonEmpty then falls back to the body version, and passes null when both are
            // blank.
            store.UpsertAgent(agentId, d.DeviceName, storeCode,
                FirstNonEmpty(Ver(request), d.Version), d.Browser, portals);
            return Results.Ok(new { success = true, serverVersion = ServerInfo.Version,
                protocol = "elravia-connector/1", now = Iso.Now(clock) });
        });

        // Saves a mapping of the controls found on a portal page and returns the profile it was
        // matched to.
        connectorApi.MapPost("/carrier/mapping", (MappingBody d, HttpRequest request,
            LegacyConnectorStore store) =>
        {
            var agentId = PortalText.AgentId(d.AgentId);
            var storeCode = PortalText.Clean(d.Store, 40);
            var portal = d.Portal?.ToLowerInvariant();
            if (agentId is null || portal is null || !CarrierPortals.IsKnown(portal)
                || !SiteCodes.All.Contains(storeCode))
                return Results.Json(new { error = "PC, portale o sede non validi." }, statusCode: 400);
            // A missing page becomes an all-null page so the origin check below rejects it with a
            // readable message instead of failing on null.
            var page = d.Page ?? new PageBody(null, null, null, null, null);
            var origin = PortalText.Origin(page.Origin);
            if (origin is null)
                return Results.Json(new { error = "Apri prima una pagina web valida del portale." }, statusCode: 400);
            // The agent is refreshed without a portal list, passing null for it.
            store.UpsertAgent(agentId, d.DeviceName, storeCode,
                FirstNonEmpty(Ver(request), d.Version), d.Browser, null);
            // Each control's JSON values become plain CLR values through ToPlain before the store
            // sees them.
            var controls = (page.Controls ?? [])
                .Select(c => (IReadOnlyDictionary<string, object?>)c.ToDictionary(
                    k => k.Key, k => ToPlain(k.Value)))
                .ToList();
            var (profileId, signals, exact) = store.SaveMapping(agentId, portal,
                origin, new LegacyConnectorStore.PortalPage(page.Origin, page.Path, page.Title,
                    page.AccessState), controls);
            return Results.Json(new { success = true, profileId, signals, exact },
                statusCode: 201);
        });

        // Il Gateway pubblica la scheda anagrafica del cliente aperta nel portale.
        connectorApi.MapPost("/carrier/customer", (CustomerBody d, HttpRequest request,
            LegacyConnectorStore store, RequestContext ctx) =>
        {
            // Same agent, portal and store checks as the mapping route.
            var agentId = PortalText.AgentId(d.AgentId);
            var storeCode = PortalText.Clean(d.Store, 40);
            var portal = d.Portal?.ToLowerInvariant();
            if (agentId is null || portal is null || !CarrierPortals.IsKnown(portal)
                || !SiteCodes.All.Contains(storeCode))
                return Results.Json(new { error = "PC, portale o sede non validi." }, statusCode: 400);
            // The code after this check reads d.Page directly, relying on this check to have
            // rejected a request without a usable page origin.
            if (PortalText.Origin(d.Page?.Origin) is null)
                return Results.Json(new { error = "Apri la scheda anagrafica del cliente nel portale." },
                    statusCode: 400);

            // JsonElement.ToString returns the bare text for JSON strings and the raw JSON text
            // for other kinds, so the number 42 becomes "42".
            var fields = (d.Fields ?? [])
                .ToDictionary(k => k.Key, k => k.Value.ToString());
            // A blank email is allowed; only a non-empty one has to pass the email format check.
            var email = PortalText.Clean(fields.GetValueOrDefault("email"), 160).ToLowerInvariant();
            if (email.Length > 0 && !PortalText.IsEmail(email))
                return Results.Json(new { error = "L'indirizzo email rilevato non è valido." },
                    statusCode: 400);
            var data = PortalText.CustomerFieldsFrom(fields);
            // At least one identifying key must be present in the parsed fields before anything is
            // written.
            if (PortalText.CustomerKey(data) is null)
                return Results.Json(new { error = "Non ho trovato codice fiscale, telefono o codice cliente. Completa almeno uno di questi campi." },
                    statusCode: 400);
            // The agent is refreshed with just this portal and page before the customer is saved.
            store.UpsertAgent(agentId, d.DeviceName, storeCode,
                FirstNonEmpty(Ver(request), d.Version), d.Browser, new[]
                {
                    (portal, new LegacyConnectorStore.PortalPage(d.Page!.Origin, d.Page.Path,
                        d.Page.Title, d.Page.AccessState))
                });
            // The actor has no user fields, only the store code and the caller's IP from the
            // request context.
            var imported = store.SavePortalCustomer(portal, storeCode, data,
                d.Page.Path, agentId,
                new Actor(null, null, storeCode, ctx.Ip));
            return Results.Json(
                new
                {
                    success = true,
                    customer = imported.Customer,
                    created = imported.Created,
                    linkedCustomerId = imported.LinkedCustomerId
                },
                statusCode: 201);
        });

        // Hands the next queued customer lookup to an agent, optionally limited to one portal.
        connectorApi.MapGet("/carrier/customer-lookups/next", (string? agentId,
            string? store, string? portal, LegacyConnectorStore connectors) =>
        {
            var id = PortalText.AgentId(agentId);
            var storeCode = PortalText.Clean(store, 40);
            var agent = id is null ? null : connectors.Agent(id);
            // The agent must already be registered and its stored site code (Item2) must equal the
            // one in the query.
            if (agent is null || agent.Value.Item2 != storeCode)
                return Results.Json(new { error = "PC del connettore non riconosciuto." }, statusCode: 400);
            // An empty portal parameter means no portal filter; a given one must be in the
            // searchable set after lowercasing.
            var requested = string.IsNullOrEmpty(portal) ? null : portal.ToLowerInvariant();
            if (requested is not null && !CarrierPortals.Searchable.Contains(requested))
                return Results.Json(new { error = "Portale richiesto non valido." }, statusCode: 400);
            // A null claim is returned as lookup: null, meaning nothing is queued for this agent.
            var item = connectors.ClaimLookup(id!, storeCode, requested);
            return Results.Ok(new
            {
                lookup = item is null ? null : new
                {
                    id = item.Id, store = item.SiteCode, portal = item.Portal,
                    queryType = item.QueryType, query = item.QueryValue, mode = item.ScanMode
                }
            });
        });

        // Avanzamento della ricerca pubblicato dal connettore.
        connectorApi.MapPost("/carrier/customer-lookups/{id:long}/progress", (long id,
            ProgressBody d, LegacyConnectorStore store) =>
        {
            // A missing agent id or a false return from the store both end in 404.
            var agentId = PortalText.AgentId(d.AgentId);
            // Percent is rounded to an int with 0 for null; Math.Round rounds halves to even, so
            // 42.5 gives 42 and 43.5 gives 44. A missing ETA stays null.
            if (agentId is not null && store.LookupProgress(id, agentId,
                (int)Math.Round(d.Percent ?? 0), d.Stage, d.Message,
                d.EtaSeconds is null ? null : (int)Math.Round(d.EtaSeconds.Value)))
                return Results.Ok(new { success = true });
            return Results.Json(new { error = "Ricerca cliente non attiva." }, statusCode: 404);
        });

        // Richiesta dell'OTP per la ricerca in corso.
        connectorApi.MapPost("/carrier/customer-lookups/{id:long}/otp/request", (long id,
            AgentBody d, LegacyConnectorStore store) =>
        {
            var agentId = PortalText.AgentId(d.AgentId);
            // The pattern binds cap only when OtpRequest returns a non-null value; null ends in
            // the 404 reply.
            if (agentId is not null && store.OtpRequest(id, agentId) is { } cap)
                return Results.Ok(new { success = true, cap });
            return Results.Json(new { error = "Accesso Vodafone non attivo." },
                statusCode: 404);
        });

        // Il Gateway chiede al server se è il suo turno di immettere un codice.
        connectorApi.MapGet("/carrier/customer-lookups/{id:long}/otp/next", (long id,
            string? agentId, LegacyConnectorStore store) =>
        {
            // A missing or invalid agent id answers state "none" instead of an error, so a polling
            // caller just keeps waiting.
            var a = PortalText.AgentId(agentId);
            if (a is null) return Results.Ok(new { state = "none" });
            var (state, otp, cap) = store.OtpNext(id, a);
            // The cast gives all switch arms a common IResult type; only "ready" exposes the code
            // and only "waiting" exposes cap.
            return state switch
            {
                "ready" => (IResult)Results.Ok(new { state, otp }),
                "waiting" => Results.Ok(new { state, cap }),
                _ => Results.Ok(new { state })
            };
        });

        connectorApi.MapPost("/carrier/customer-lookups/{id:long}/result", (long id,
            LookupResultBody d, LegacyConnectorStore store) =>
        {
            // Fields are flattened to strings and parsed the same way as in the customer route.
            var agentId = PortalText.AgentId(d.AgentId);
            if (agentId is null) return Results.Json(new { error = "Ricerca cliente non trovata." }, statusCode: 404);
            var data = PortalText.CustomerFieldsFrom((d.Fields ?? [])
                .ToDictionary(k => k.Key, k => k.Value.ToString()));
            // Il risultato porta anche i servizi e le offerte del catalogo letti dal portale.
            var services = (d.Services ?? [])
                .Select(s => new PortalServiceDto(
                    s.Type ?? "mobile", s.Number ?? "", s.Label, s.CurrentOffer,
                    s.Status, s.PaymentType,
                    s.Technology, s.SimSerial, s.Imei, s.Credit, s.SubscriptionRef,
                    (s.Counters ?? []).Select(k => new PortalCounterDto(
                        k.Label ?? "", k.Value ?? "")).ToList()))
                .ToList();
            var offers = (d.Offers ?? [])
                .Select(o => new LegacyConnectorStore.PortalLiveOfferInput(
                    o.ApiId, o.Category, o.Title, o.Details, o.PriceText, o.ProductUrl))
                .ToList();
            // The store receives the parsed customer data, services, live offers and page path
            // together in one call.
            store.LookupResult(id, agentId,
                new LegacyConnectorStore.LookupResultInput(d.Status ?? "error", d.Error,
                    data, services, offers, d.PagePath, d.AccessMode));
            return Results.Ok(new { success = true });
        });

        // Gives an agent its next activation job and any pending command, after the same agent and
        // store check as the lookup queue.
        connectorApi.MapGet("/carrier/activations/next", (string? agentId, string? store,
            LegacyConnectorStore connectors) =>
        {
            var id = PortalText.AgentId(agentId);
            var storeCode = PortalText.Clean(store, 40);
            var agent = id is null ? null : connectors.Agent(id);
            if (agent is null || agent.Value.Item2 != storeCode)
                return Results.Json(new { error = "PC del Gateway non riconosciuto." }, statusCode: 400);
            var claimed = connectors.ClaimActivation(id!, storeCode);
            return Results.Ok(new { job = claimed.Job, command = claimed.Command });
        });

        connectorApi.MapPost("/carrier/activations/{id:long}/progress", (long id,
            ActivationProgressBody d, LegacyConnectorStore store) =>
        {
            var agentId = PortalText.AgentId(d.AgentId);
            var input = new LegacyConnectorStore.ActivationProgressInput(
                d.Status, d.Stage,
                d.Percent is null ? null : (int)Math.Round(d.Percent.Value),
                d.Message, d.Error, d.Context, d.CompletedSteps, d.InflightStep,
                d.CheckoutUrl, d.ApprovalSent == true, d.ContractSent == true,
                d.ClearRequestedAction == true);
            // A null agent id skips the store call, and a null result from the store means the job
            // is not assigned to this agent.
            var updated = agentId is null ? null : store.ActivationProgress(id, agentId, input);
            return updated is null
                ? Results.Json(new { error = "Pratica di attivazione non assegnata a questo Gateway." }, statusCode: 404)
                : Results.Ok(new { success = true, job = updated });
        });

        // Lists at most 100 open quote requests.
        connectorApi.MapGet("/orders", (HttpRequest request, SupplierQuoteStore quotes, SystemStore system) =>
        {
            Seen(system, request);
            return Results.Ok(new { requests = quotes.OpenRequests(100) });
        });

        // Claims the next supplier quote job for the calling agent.
        connectorApi.MapGet("/jobs/next", (HttpRequest request, SupplierQuoteStore quotes,
            SystemStore system) =>
        {
            Seen(system, request);
            var requested = request.Query["agentId"].FirstOrDefault();
            var agentId = PortalText.AgentId(requested) ??
                "estensione:" + (request.HttpContext.Connection.RemoteIpAddress?.ToString() ?? "sconosciuta");
            var job = quotes.Claim(agentId);
            return Results.Ok(new
            {
                job = job is null ? null : new
                {
                    id = job.Id, spareOrderId = job.SpareOrderId, query = job.Query,
                    partName = job.PartName, partCode = job.PartCode,
                    deviceType = job.DeviceType, brand = job.Brand, model = job.Model
                }
            });
        });

        // Stores a supplier's quote offers for a claimed job.
        connectorApi.MapPost("/jobs/{id:long}/result", (long id, QuoteResultBody d,
            HttpRequest request, SupplierQuoteStore quotes, SystemStore system) =>
        {
            Seen(system, request);
            var supplier = PortalText.Clean(d.Supplier, 40);
            if (!SupplierCodes.All.Contains(supplier))
                return Results.Json(new { error = "Fornitore non valido." }, statusCode: 400);
            // Prices come in as cents in double form and are rounded to long, so 1299.6 becomes
            // 1300; a null price stays null.
            var offers = (d.Offers ?? []).Select(o => new SupplierQuoteStore.OfferInput(
                o.Description, o.ProductCode, o.Quality, o.Availability,
                o.UnitPriceCents is null ? null : (long)Math.Round(o.UnitPriceCents.Value),
                o.ShippingCents is null ? null : (long)Math.Round(o.ShippingCents.Value),
                o.ProductUrl)).ToList();
            quotes.Result(id, supplier, offers, d.Error);
            // saved reports how many offers the request carried.
            return Results.Json(new { success = true, saved = offers.Count }, statusCode: 201);
        });

        // Offerta inserita a mano dal connettore.
        connectorApi.MapPost("/offers", (ManualOfferBody d, HttpRequest request,
            SupplierQuoteStore quotes, SystemStore system) =>
        {
            Seen(system, request);
            var supplier = PortalText.Clean(d.Supplier, 40);
            if (!SupplierCodes.All.Contains(supplier))
                return Results.Json(new { error = "Fornitore non valido." }, statusCode: 400);
            // Missing values default to spare order 0, an empty description and a unit price of 0,
            // while shipping may stay null; the entry is recorded with the source label
            // "connector".
            var id = quotes.AddManual(new SupplierQuoteManualRequest(
                d.SpareOrderId ?? 0, supplier, d.Description ?? "", d.ProductCode, d.Quality,
                d.Availability, (long)Math.Round(d.UnitPriceCents ?? 0),
                d.ShippingCents is null ? null : (long)Math.Round(d.ShippingCents.Value),
                d.ProductUrl), "connector", null);
            return Results.Json(new { success = true, id }, statusCode: 201);
        });

        // ---- Ricariche Kolme ----
        connectorApi.MapGet("/recharges/next", (string? agentId, RechargeStore recharges) =>
        {
            // The exception is mapped to 403 by the group filter.
            var id = PortalText.AgentId(agentId)
                ?? throw new ForbiddenException("PC non registrato.");
            // A null session is returned as session: null, meaning no recharge is waiting for this
            // agent.
            var session = recharges.NextForAgent(id);
            return Results.Ok(new
            {
                session = session is null ? null : new
                {
                    id = session.Id, siteCode = session.SiteCode,
                    expiresAt = session.ExpiresAt
                }
            });
        });

        // Imports a Kolme recharge receipt for an open session after validating its contents.
        connectorApi.MapPost("/recharges/receipt", (ReceiptBody d, RechargeStore recharges) =>
        {
            var id = PortalText.AgentId(d.AgentId);
            if (id is null || string.IsNullOrEmpty(d.SessionId))
                return Results.Json(new { error = "Sessione ricarica non autorizzata." },
                    statusCode: 403);
            // KolmeValidationException is not one of the types the group filter maps, so it is
            // caught here and turned into a 400.
            KolmeReceipt receipt;
            try
            {
                receipt = KolmeReceiptValidator.Validate(d.ExternalId, d.SourceUrl, d.StatusVerified,
                    d.Phone, d.Description, d.AmountCents is null ? null : (long)Math.Round(d.AmountCents.Value),
                    d.ReceiptText);
            }
            catch (KolmeValidationException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
            // SessionId and id were checked non-empty above, which the null-forgiving operators
            // rely on.
            var outcome = recharges.ImportFromConnector(d.SessionId!, id!,
                new RechargeStore.VerifiedReceipt(receipt.ExternalId, receipt.SourceUrl, receipt.Phone,
                    receipt.AmountCents, receipt.Description, receipt.ReceiptText));
            // The store decides the status code; any code of 300 or more is sent back with its
            // error text, otherwise that code is sent with the receipt id and duplicate flag.
            if (outcome.StatusCode >= 300)
                return Results.Json(new { error = outcome.Error }, statusCode: outcome.StatusCode);
            return Results.Json(new
            {
                success = true, receiptId = outcome.ReceiptId, duplicate = outcome.Duplicate
            }, statusCode: outcome.StatusCode);
        });
    }

    /// <summary>
    /// Records the connector version header through the ConnectorKey service; only the ping,
    /// orders, jobs and manual offer routes call it.
    /// </summary>
    private static void Seen(SystemStore system, HttpRequest request) =>
        request.HttpContext.RequestServices
            .GetRequiredService<ConnectorKey>()
            .MarkSeen(request.Headers["X-Elravia-Connector-Version"].FirstOrDefault());

    /// <summary>
    /// Reply body for the ping route.
    /// </summary>
    internal static object Ping() => new
    {
        success = true, serverVersion = ServerInfo.Version,
        protocol = "elravia-connector/1", source = "BELVINEX Desktop"
    };

    /// <summary>
    /// Returns an empty string instead of null when the version header is absent.
    /// </summary>
    internal static string Ver(HttpRequest r) =>
        r.Headers["X-Elravia-Connector-Version"].FirstOrDefault() ?? "";

    /// <summary>
    /// Returns the first value that is not null, empty or whitespace, or null if there is none; for
    /// example ("", "1.2") yields "1.2".
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));

    /// <summary>
    /// Integers that fit in Int64 become long and other numbers become double, so 3 gives 3L and
    /// 2.5 gives 2.5; arrays convert element by element, and objects and null become null.
    /// </summary>
    private static object? ToPlain(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String => element.GetString(),
        JsonValueKind.Number => element.TryGetInt64(out var i) ? (object)i : element.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Array => element.EnumerateArray().Select(ToPlain).ToList(),
        _ => null
    };
}
