/*
 * Records counter sales, returns and cancellations in SQLite through Dapper, and builds cash
 * summaries and closures for a site and business day. Each write runs inside one _db.InTransaction
 * call. The call re-reads and checks the rows it depends on, then writes the sale, its lines,
 * payments, stock movements, repair, POS and receipt links and audit rows, and finally reloads the
 * result through LoadMany together with a ChangeEvent. The notifier is called only after the
 * transaction returns. DeliverRepair turns a repair balance into a one-line sale and passes it to
 * Create, so the repair checks run in the same transaction as the payment. CashSummary aggregates
 * payments, cash entries and refunds per operator and per method, and Close stores that summary as
 * a closure row.
 */
using Dapper;
using BelviNex.Core.Contracts;
using BelviNex.Core.Domain;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Infrastructure;

namespace BelviNex.Data.Stores;

/// <summary>Vendita al banco, resi e chiusura di cassa. L'emissione fiscale è una coda separata: la vendita è valida anche se l'RT non è disponibile.</summary>
public sealed class SalesStore
{
    /// <summary>
    /// Shared by every method: _db supplies read and transactional connections, _clock gives the
    /// timestamp and business date for each write, and _notifier receives ChangeEvents once a
    /// transaction has returned.
    /// </summary>
    private readonly SqliteDatabase _db;
    private readonly IClock _clock;
    private readonly IChangeNotifier _notifier;

    public SalesStore(SqliteDatabase db, IClock clock, IChangeNotifier notifier) { _db = db; _clock = clock; _notifier = notifier; }

    /// <summary>Incasso finale della riparazione, verificato nella stessa transazione della vendita.</summary>
    public SaleDto DeliverRepair(long repairId, RepairDeliveryRequest request, Principal principal, Actor actor)
    {
        // Both permissions are needed because delivery both records a sale and edits the repair.
        // Create checks them again inside the transaction whenever an expected repair version is
        // passed.
        principal.Require(Permission.SalesCreate);
        principal.Require(Permission.RepairsEdit);
        // The balance must be zero or more and the version positive. A non-null version is also
        // what makes Create run its repair consistency block.
        new Validator().NonNegative(request.ExpectedBalanceCents, "Saldo atteso").Must(request.ExpectedVersion > 0, "Versione scheda richiesta.").ThrowIfInvalid();
        // Only one payment per method is allowed, so two separate "contanti" entries are rejected
        // here. Create itself does not apply this rule to ordinary sales.
        if (request.Payments.GroupBy(p => p.Method).Any(g => g.Count() > 1)) throw new ValidationException("Indicare un solo pagamento per ciascun metodo.");
        // This read happens outside the transaction and only supplies the site, customer and
        // numbering for the sale request. Create re-reads the repair and compares customer and
        // site, so a change between the two reads ends in a ConcurrencyException.
        var repair = _db.Read(c => c.QuerySingleOrDefault<Repair>("SELECT * FROM repairs WHERE id=@repairId", new { repairId })) ?? throw new NotFoundException("Riparazione non trovata.");
        principal.RequireSite(repair.CustodySite);
        // The sale has one "servizio" line with quantity 1, a unit price equal to the expected
        // balance, no line discount, VAT code "22" and no sale discount. The repair id is passed
        // as RepairId so that Create links and delivers the repair.
        var sale = new SaleCreateRequest(repair.CustodySite, repair.CustomerId, "vendita_banco",
            new[] { new SaleLineRequest(null, null, "Saldo riparazione " + Numbering.Display(repair.Numbering, repair.Number), "servizio", 1, request.ExpectedBalanceCents, 0, "22") },
            0, request.Payments, request.Notes, request.IdempotencyKey, repairId);
        // Create requires the sale total to equal the repair total minus the deposit, and to equal
        // this expected balance.
        return Create(sale, principal, actor, request.ExpectedVersion, request.ExpectedBalanceCents);
    }

    /// <summary>
    /// Validates the request and checks permissions before opening the transaction. The idempotency
    /// check, price and VAT resolution, optional repair, POS and recharge checks, the inserts and
    /// the links all then run in one transaction.
    /// </summary>
    public SaleDto Create(SaleCreateRequest request, Principal principal, Actor actor,
        long? expectedRepairVersion = null, long? expectedRepairBalance = null)
    {
        // A sale must have between 1 and 200 lines and an idempotency key of at most 80
        // characters.
        new Validator()
            .OneOf(request.SiteCode, SiteCodes.All, "Sede")
            .OneOf(request.DocumentType, SaleDocumentTypes.All, "Tipo documento")
            .Require(request.IdempotencyKey, "Chiave di idempotenza", 80)
            .Must(request.Lines.Count > 0, "La vendita non contiene righe.")
            .Must(request.Lines.Count <= 200, "Troppe righe.")
            .ThrowIfInvalid();
        principal.RequireSite(request.SiteCode);
        // A discount at sale level or on any line needs SalesDiscount. Overriding a catalogue
        // price is checked separately inside the loop below.
        if (request.DiscountCents > 0 || request.Lines.Any(l => l.DiscountCents > 0)) principal.Require(Permission.SalesDiscount);
        if (request.DocumentType == "registrazione_interna") principal.Require(Permission.SalesInternalSca);
        if (request.Lines.Any(x => x.Kind == "sca"))
        {
            // SCA va registrata da sola, come registrazione interna.
            if (request.DocumentType != "registrazione_interna" || request.Lines.Any(x => x.Kind != "sca"))
                throw new ValidationException("SCA deve essere registrata separatamente dai documenti fiscali.");
        }
        // Both values are taken once, so the sale, its lines, its payments and its stock movements
        // share one timestamp. The business date also sets the numbering year.
        var now = Iso.Now(_clock);
        var businessDate = Iso.Today(_clock);

        // The lambda returns the loaded sale and its change event. A null change marks a replayed
        // idempotency key, and in that case nothing is published after commit.
        var (result, change) = _db.InTransaction<(SaleDto, ChangeEvent?)>((c, t) =>
        {
            // Doppio invio della stessa chiave: restituisci la vendita originale senza duplicare scorte né incasso.
            var existing = c.ExecuteScalar<long?>("SELECT id FROM sales WHERE idempotency_key = @key", new { key = request.IdempotencyKey }, t);
            // On a replay the stored sale is returned only to the operator who created it, and
            // only if that operator may access its site. In a repair delivery the key must also
            // belong to the same repair.
            if (existing is not null)
            {
                var sale = Load(c, t, existing.Value);
                principal.RequireSite(sale.SiteCode);
                if (sale.OperatorId != principal.OperatorId) throw new ForbiddenException("Operazione di un altro utente.");
                if (expectedRepairVersion is not null && sale.RepairId != request.RepairId)
                    throw new ConcurrencyException("Chiave già usata per un’altra vendita.");
                return (sale, null);
            }
            // VAT rates come from the table, never from the request. The lookup ignores case, so
            // "ns74" resolves to the "NS74" row.
            var vatTable = c.Query<VatCode>("SELECT * FROM vat_codes", transaction: t).ToDictionary(v => v.Code, v => v.Rate, StringComparer.OrdinalIgnoreCase);
            var inputs = new List<SaleLineInput>();
            // Each product loaded for a line is kept here, keyed by id. The line insert later
            // reads CostBasis and ManageStock from it, and every line with a ProductId has an
            // entry.
            var products = new Dictionary<long, Product>();
            foreach (var line in request.Lines)
            {
                Product? product = null;
                if (line.ProductId is not null)
                {
                    // An unknown product id aborts the whole sale, and so does an inactive product
                    // on the next line.
                    product = c.QuerySingleOrDefault<Product>("SELECT * FROM products WHERE id = @id", new { id = line.ProductId }, t) ?? throw new NotFoundException($"Articolo {line.ProductId} non trovato.");
                    if (!product.Active) throw new ValidationException($"L'articolo «{product.Description}» è disattivato.");
                    products[product.Id] = product;
                }
                // The description is the cleaned request text, otherwise the product description.
                // A line with neither is rejected.
                var description = StoreHelpers.Clean(line.Description) ?? product?.Description ?? throw new ValidationException("Riga senza descrizione.");
                // An explicit kind wins. A line without a product becomes "servizio". Product
                // kinds ricarica, ricambio and servizio are kept, and any other product kind
                // becomes "prodotto".
                var kind = line.Kind ?? (product is null ? "servizio" : product.Kind switch { "ricarica" => "ricarica", "ricambio" => "ricambio", "servizio" => "servizio", _ => "prodotto" });
                if (kind == "sca") principal.Require(Permission.SalesInternalSca);
                // A request price overrides the catalogue price. A free-text line without a price
                // is rejected.
                var unit = line.UnitPriceCents ?? product?.PriceCents ?? throw new ValidationException($"Prezzo mancante per «{description}».");
                // Any price that differs from the catalogue needs SalesDiscount, even when it is
                // higher.
                if (product is not null && line.UnitPriceCents is not null && line.UnitPriceCents != product.PriceCents) principal.Require(Permission.SalesDiscount);
                // The VAT code falls back from the line to the product to a default chosen by
                // kind: NS74 for recharges, SCA for sca lines and 22 for the rest.
                var vat = StoreHelpers.Clean(line.VatCode) ?? product?.VatCode ?? (kind == "ricarica" ? "NS74" : kind == "sca" ? "SCA" : "22");
                if (!vatTable.TryGetValue(vat, out var ratePercent)) throw new ValidationException($"Codice IVA sconosciuto: {vat}.");
                // A serial is only required when the line kind is "prodotto". A serial-tracked
                // product sold under another kind needs no unit.
                if (product is { SerialTracked: true } && line.SerialUnitId is null && kind == "prodotto")
                    throw new ValidationException($"«{product.Description}» richiede l'IMEI/seriale dell'unità venduta.");
                // The product cost at the time of sale is captured here. Lines without a product
                // carry a null cost.
                inputs.Add(new SaleLineInput(line.ProductId, description, kind, line.Quantity, unit, line.DiscountCents, vat, ratePercent, product?.CostCents, line.SerialUnitId));
            }
            var payments = request.Payments.Select(p => new PaymentInput(p.Method, p.AmountCents, p.Reference)).ToList();
            // Payments may be omitted only for internal registrations and for repair deliveries
            // whose expected balance is zero.
            if (payments.Count == 0 && request.DocumentType != "registrazione_interna" &&
                !(expectedRepairVersion is not null && expectedRepairBalance == 0)) throw new ValidationException("Indicare almeno un pagamento.");
            // SaleCalculator supplies the line totals, the VAT breakdown, the sale total and the
            // change due used below. This method does no price arithmetic of its own.
            var totals = SaleCalculator.Compute(inputs, request.DiscountCents, payments);
            // Verifica commerciale ATOMICA nella stessa transazione di importo, cliente e sede.
            if (expectedRepairVersion is { } expVersion)
            {
                // Checked again here because Create can be called directly with an expected repair
                // version, without going through DeliverRepair.
                principal.Require(Permission.SalesCreate);
                principal.Require(Permission.RepairsEdit);
                var rp = c.QuerySingleOrDefault<Repair>("SELECT * FROM repairs WHERE id=@id", new { id = request.RepairId }, t) ?? throw new NotFoundException("Riparazione non trovata.");
                principal.RequireSite(rp.CustodySite);
                // Rejects the delivery if the repair row was edited after the client loaded the
                // version it sent.
                StoreHelpers.EnsureVersion(expVersion, rp.Version, "La riparazione");
                if (rp.Status != "pronto" || rp.SaleId is not null)
                    throw new ValidationException("La riparazione deve essere pronta e senza un incasso finale già collegato.");
                // The repair total must be confirmed, and the deposit must lie between 0 and that
                // total.
                if (rp.TotalCents is not { } repairTotal || repairTotal < 0 || rp.DepositCents < 0 || rp.DepositCents > repairTotal)
                    throw new ValidationException("Conferma il totale finale e verifica gli acconti prima della consegna.");
                // For example, a total of 12000 and a deposit of 3000 give a balance of 9000. The
                // client's expected balance and the computed sale total must both be 9000, or the
                // delivery is refused.
                var actualBalance = repairTotal - rp.DepositCents;
                if (actualBalance != expectedRepairBalance || totals.TotalCents != actualBalance)
                    throw new ConcurrencyException("Il saldo è cambiato: ricarica la scheda prima di confermare.");
                if (rp.CustomerId != request.CustomerId || rp.CustodySite != request.SiteCode)
                    throw new ConcurrencyException("Cliente o sede della riparazione sono cambiati.");
                // A fully prepaid repair is delivered through a sale with no payment rows.
                if (actualBalance == 0 && payments.Count > 0) throw new ValidationException("Saldo zero: non registrare nuovi pagamenti.");
                // Parts still in "prenotato" state block delivery until they are consumed or
                // released.
                if (c.ExecuteScalar<long>("SELECT COUNT(*) FROM repair_parts WHERE repair_id=@id AND status='prenotato'", new { id = rp.Id }, t) > 0)
                    throw new ValidationException("Consuma o rilascia i ricambi prenotati prima della consegna.");
            }
            // Un pagamento POS non può essere riutilizzato né differire dalla quota in carta della vendita.
            if (request.PosRequestId is { } posId)
            {
                // The POS row must belong to the sale's site. Non-admins may only use their own
                // POS payments.
                var pos = c.QuerySingleOrDefault<PosStore.PosPaymentRow>("SELECT * FROM pos_payments WHERE id=@posId", new { posId }, t) ?? throw new ValidationException("Pagamento POS non trovato.");
                principal.RequireSite(pos.SiteCode);
                if (pos.SiteCode != request.SiteCode || (!principal.IsAdmin && pos.OperatorId != principal.OperatorId))
                    throw new ForbiddenException("Pagamento POS di altra sede o operatore.");
                // The card share is carta plus bancomat. For example, carta 5000 and bancomat 2000
                // must match a POS amount of 7000.
                var cardsInSale = request.Payments.Where(p => p.Method is "carta" or "bancomat")
                    .Sum(p => p.AmountCents);
                // Reading the row here gives a clear message. The conditional UPDATE further down
                // is what guarantees a single link.
                if (pos.Status != "approved" || pos.SaleId is not null || pos.AmountCents != cardsInSale || cardsInSale <= 0)
                    throw new ValidationException("Pagamento POS non approvato, già collegato o di importo diverso dalle carte registrate.");
            }
            // Una ricevuta di ricarica si incassa una sola volta: il collegamento è permanente.
            if (request.RechargeReceiptId is { } receiptId)
            {
                // A receipt sale must have exactly one line, with the request kind set explicitly
                // to "ricarica", and a positive total. That total must equal the amount of an
                // unlinked receipt at the same site.
                if (request.Lines.Count != 1 || request.Lines[0].Kind != "ricarica" ||
                    totals.TotalCents <= 0 || c.ExecuteScalar<long>(
                        "SELECT COUNT(*) FROM recharge_receipts WHERE id=@receiptId AND site_code=@site AND amount_cents=@amount AND sale_id IS NULL",
                        new { receiptId, site = request.SiteCode, amount = totals.TotalCents }, t) != 1)
                    throw new ValidationException("Ricevuta ricarica già incassata, di altra sede o con importo diverso.");
            }
            // The number sequence is scoped by document type, site and business year, so each type
            // restarts its numbering per site every year.
            var year = Iso.YearOf(businessDate);
            var scope = Numbering.SaleScope(request.DocumentType, request.SiteCode, year);
            var number = StoreHelpers.NextNumber(c, t, scope, year);
            // The VAT breakdown is stored as JSON on the sale row, and LoadMany deserializes it
            // back into VatBreakdownDto.
            var vatJson = Json.Serialize(totals.VatBreakdown.Select(v => new VatBreakdownDto(v.Code, v.Rate, v.NetCents, v.VatCents, v.GrossCents)).ToList());
            // Every new sale starts as "completata". Its fiscal status is "in_coda" when fiscal
            // printing is requested and "non_richiesto" otherwise.
            var saleId = c.ExecuteScalar<long>(
                @"INSERT INTO sales(number, numbering, site_code, operator_id, terminal_id, customer_id, document_type, status, business_date, subtotal_cents, discount_cents, total_cents, vat_breakdown_json, fiscal_status, notes, repair_id, idempotency_key, source, created_at, updated_at)
                VALUES (@number, @numbering, @site, @op, @term, @customer, @docType, 'completata', @businessDate, @subtotal, @discount, @total, @vat, @fiscal, @notes, @repairId, @key, 'belvinex-desktop', @now, @now); SELECT last_insert_rowid();",
                new { number, numbering = scope, site = request.SiteCode, op = principal.OperatorId, term = actor.TerminalId, customer = request.CustomerId, docType = request.DocumentType, businessDate, subtotal = totals.SubtotalCents, discount = totals.DiscountCents, total = totals.TotalCents, vat = vatJson, fiscal = request.RequestFiscalPrint ? "in_coda" : "non_richiesto", notes = StoreHelpers.Clean(request.Notes), repairId = request.RepairId, key = request.IdempotencyKey, now }, t);
            // Line numbers start at 1 and follow the order of totals.Lines. LoadMany returns lines
            // sorted by this number.
            var lineNo = 0;
            foreach (var l in totals.Lines)
            {
                lineNo++;
                // Lines without a product store the cost basis "unknown". Product lines copy the
                // basis from the product row loaded earlier.
                var lineId = c.ExecuteScalar<long>(
                    @"INSERT INTO sale_lines(sale_id, line_no, product_id, serial_unit_id, description, kind, quantity, unit_price_cents, discount_cents, total_cents, vat_code, vat_cents, cost_cents,cost_basis_snapshot)
                    VALUES (@saleId, @lineNo, @productId, @serialUnitId, @description, @kind, @quantity, @unit, @discount, @total, @vat, @vatCents, @cost,@costBasis); SELECT last_insert_rowid();",
                    new { saleId, lineNo, productId = l.Input.ProductId, serialUnitId = l.Input.SerialUnitId, description = l.Input.Description, kind = l.Input.Kind, quantity = l.Input.Quantity, unit = l.Input.UnitPriceCents, discount = l.Input.DiscountCents, total = l.EffectiveTotalCents, vat = l.Input.VatCode, vatCents = l.VatCents, cost = l.Input.CostCents,
                        costBasis = l.Input.ProductId is { } productId ? products[productId].CostBasis : "unknown" }, t);
                // Only stock-managed products of kind prodotto or ricambio move stock, by the
                // negative quantity. The movement is attributed to the principal's operator rather
                // than the actor's.
                if (l.Input.ProductId is { } pid && products[pid].ManageStock && l.Input.Kind is "prodotto" or "ricambio")
                {
                    StockStore.ApplyMovement(c, t, now, actor with { OperatorId = principal.OperatorId }, pid, request.SiteCode,
                        "vendita", -l.Input.Quantity, "Vendita " + Numbering.Display(scope, number), "sale", saleId);
                    // The serial unit is tied to the new line id, which is why this call comes
                    // after the line insert.
                    if (l.Input.SerialUnitId is { } sid) StockStore.MarkSerialSold(c, t, now, sid, lineId, pid, request.SiteCode);
                }
            }
            // Payments are stored as entered. Any change is then subtracted from the largest cash
            // payment of this sale.
            foreach (var p in payments)
                c.Execute("INSERT INTO payments(sale_id, method, amount_cents, reference, created_at) VALUES (@saleId, @method, @amount, @reference, @now)",
                    new { saleId, method = p.Method, amount = p.AmountCents, reference = StoreHelpers.Clean(p.Reference), now }, t);
            // Il resto esce dal contante registrato, mai da un importo inventato.
            if (totals.ChangeDueCents > 0)
                c.Execute("UPDATE payments SET amount_cents = amount_cents - @change WHERE id = (SELECT id FROM payments WHERE sale_id = @saleId AND method = 'contanti' ORDER BY amount_cents DESC LIMIT 1)",
                    new { change = totals.ChangeDueCents, saleId }, t);
            // Lo stesso comando collega ed evade la scheda, nella stessa transazione della riscossione.
            if (request.RepairId is { } repairId)
            {
                // The repair is read again after the sale insert so the link uses the state
                // current inside this transaction.
                var repair = c.QuerySingleOrDefault<Repair>("SELECT * FROM repairs WHERE id = @id", new { id = repairId }, t) ?? throw new NotFoundException("Riparazione collegata non trovata.");
                principal.RequireSite(repair.CustodySite);
                // The sale's site must match the site holding the device. A repair already linked
                // to a sale, or one with a repair transport still "in_transito", is rejected.
                if (repair.CustodySite != request.SiteCode) throw new ValidationException("Il dispositivo deve trovarsi nella sede dell'incasso.");
                if (repair.SaleId is not null) throw new ValidationException("La riparazione è già collegata a un incasso: apri la vendita esistente.");
                if (c.ExecuteScalar<long>("SELECT COUNT(*) FROM transports WHERE kind='riparazione' AND ref_id=@repairId AND status='in_transito'", new { repairId }, t) > 0)
                    throw new ValidationException("Dispositivo in transito: registrare prima la ricezione.");
                // The total is filled in only when it was missing, as sale total plus deposit. For
                // example, a deposit of 2000 and a sale of 8000 give 10000. The version is bumped
                // so stale repair screens fail their next check.
                c.Execute("UPDATE repairs SET sale_id = @saleId, total_cents = COALESCE(total_cents, @total + deposit_cents), updated_at = @now, version = version + 1 WHERE id = @id",
                    new { saleId, total = totals.TotalCents, now, id = repairId }, t);
                c.Execute("INSERT INTO repair_events(repair_id, at, operator_id, terminal_id, kind, note) VALUES (@id, @now, @op, @term, 'incasso', @note)",
                    new { id = repairId, now, op = principal.OperatorId, term = actor.TerminalId, note = $"Incasso registrato con vendita {Numbering.Display(scope, number)}: {Money.Format(totals.TotalCents)}" }, t);
                // A repair already in a closed state only gains the link and the "incasso" event.
                // Otherwise it moves to "consegnato" with a matching status event.
                if (!RepairStatus.IsClosed(repair.Status))
                {
                    c.Execute("UPDATE repairs SET status = @status, delivered_at = @now, completed_at = COALESCE(completed_at, @now), updated_at = @now, version = version + 1 WHERE id = @id",
                        new { status = "consegnato", now, id = repairId }, t);
                    c.Execute("INSERT INTO repair_events(repair_id, at, operator_id, terminal_id, kind, from_status, to_status, note) VALUES (@id, @now, @op, @term, 'stato', @from, @to, 'Consegna con incasso dalla cassa')",
                        new { id = repairId, now, op = principal.OperatorId, term = actor.TerminalId, from = repair.Status, to = "consegnato" }, t);
                }
                // Writes a repair change record in the transaction. After commit only the sale and
                // stock events are published.
                StoreHelpers.Change(c, t, now, "repair", repairId, "update", request.SiteCode);
            }
            if (request.Telecom is { } tc)
            {
                // The telecom record must share the sale's site and customer, and is refused on
                // internal registrations. It is saved with the new sale id.
                if (tc.SiteCode != request.SiteCode || tc.CustomerId != request.CustomerId) throw new ValidationException("Pratica e vendita devono avere stessa sede e cliente.");
                if (request.DocumentType == "registrazione_interna") throw new ValidationException("Utenza non ammessa in SCA.");
                TelecomStore.SaveInTransaction(c, t, null, tc with { SaleId = saleId }, principal, actor, now);
            }
            // The UPDATE matches only an approved, unlinked POS row. If another sale took it after
            // the check above, zero rows change and the exception rolls back this whole sale.
            if (request.PosRequestId is { } posForSale)
                if (c.Execute("UPDATE pos_payments SET sale_id=@saleId,updated_at=@now WHERE id=@linkedPos AND status='approved' AND sale_id IS NULL",
                        new { saleId, now, linkedPos = posForSale }, t) != 1)
                    throw new ConcurrencyException("Pagamento POS già utilizzato.");
                else StoreHelpers.Audit(c, t, actor, now, "link_sale", "pos_payment", posForSale, null, new { saleId });
            // Same pattern as the POS link: a receipt already linked leaves zero rows changed and
            // aborts the sale.
            if (request.RechargeReceiptId is { } receiptForSale)
                if (c.Execute("UPDATE recharge_receipts SET sale_id=@saleId WHERE id=@linkedReceipt AND sale_id IS NULL",
                        new { saleId, linkedReceipt = receiptForSale }, t) != 1)
                    throw new ConcurrencyException("Ricevuta ricarica già incassata.");
                else StoreHelpers.Audit(c, t, actor, now, "link_sale", "recharge_receipt", receiptForSale, null, new { saleId });
            // LoadMany derives change from the stored payments, which already had the change
            // subtracted. The calculated value is put back so the caller sees the change to hand
            // out.
            var saleDto = Load(c, t, saleId) with { ChangeDueCents = totals.ChangeDueCents };
            StoreHelpers.Audit(c, t, actor with { OperatorId = principal.OperatorId }, now, "create", "sale", saleId, null, new { saleDto.DisplayNumber, saleDto.TotalCents, saleDto.Lines.Count, change = totals.ChangeDueCents });
            return (saleDto, StoreHelpers.Change(c, t, now, "sale", saleId, "create", request.SiteCode));
        });
        // A replayed key returns no change, so no events go out. The stock event reuses the sale
        // event's Seq.
        if (change is not null)
        {
            _notifier.Publish(change);
            _notifier.Publish(new ChangeEvent { Seq = change.Seq, At = now, Entity = "stock", EntityId = "sale", Action = "update", SiteCode = request.SiteCode });
        }
        return result;
    }

    /// <summary>
    /// Reverses a sale: restocks what was not already returned, clears the repair link and
    /// withdraws a queued fiscal print. It refuses while an emission is pending, and on a closed
    /// cash day unless the user is an admin.
    /// </summary>
    public SaleDto Cancel(long id, SaleCancelRequest request, Principal principal, Actor actor)
    {
        principal.Require(Permission.SalesCancel);
        new Validator().Require(request.Reason, "Motivo annullamento", 500).ThrowIfInvalid();
        var now = Iso.Now(_clock);
        var (dto, change) = _db.InTransaction((c, t) =>
        {
            var sale = c.QuerySingleOrDefault<Sale>("SELECT * FROM sales WHERE id = @id", new { id }, t) ?? throw new NotFoundException("Vendita non trovata.");
            principal.RequireSite(sale.SiteCode);
            // Optimistic check against the version the client loaded.
            StoreHelpers.EnsureVersion(request.ExpectedVersion, sale.Version, "La vendita");
            EnsureNoFiscalInFlight(c, t, sale);
            if (sale.Status == "annullata") throw new ValidationException("La vendita è già annullata.");
            // Any closed closure for the sale's site and date, for any operator, blocks
            // non-admins.
            if (c.ExecuteScalar<long>("SELECT COUNT(*) FROM cash_closures WHERE site_code = @site AND business_date = @date AND status = 'chiusa'", new { site = sale.SiteCode, date = sale.BusinessDate }, t) > 0 && !principal.IsAdmin)
                throw new ValidationException("La giornata è già chiusa in cassa: l'annullamento richiede l'amministratore.");
            foreach (var line in c.Query<SaleLine>("SELECT * FROM sale_lines WHERE sale_id = @id", new { id }, t))
            {
                // Only the quantity not yet returned goes back to stock. For example, 3 sold with
                // 1 already returned restocks 2.
                if (line.ProductId is { } productId && line.Kind is "prodotto" or "ricambio")
                {
                    var remaining = line.Quantity - line.ReturnedQuantity;
                    if (c.ExecuteScalar<long>("SELECT manage_stock FROM products WHERE id = @productId", new { productId }, t) == 1
                        && remaining > 0)
                        StockStore.ApplyMovement(c, t, now, actor, productId, sale.SiteCode, "reso", remaining,
                            "Annullamento vendita " + Numbering.Display(sale.Numbering, sale.Number) + ": " + request.Reason, "sale_cancel", id);
                    // The serial unit is marked returned with restock set whenever some quantity
                    // remains, even for products that do not manage stock.
                    if (line.SerialUnitId is not null && remaining > 0)
                        StockStore.MarkSerialReturned(c, t, now, line.Id, true);
                }
            }
            // A print still "in_coda" becomes "non_richiesto". Any other fiscal status is kept as
            // it is.
            c.Execute("UPDATE sales SET status = 'annullata', cancelled_at = @now, cancelled_by = @op, cancel_reason = @reason, fiscal_status = CASE WHEN fiscal_status = 'in_coda' THEN 'non_richiesto' ELSE fiscal_status END, updated_at = @now, version = version + 1 WHERE id = @id",
                new { now, op = principal.OperatorId, reason = request.Reason.Trim(), id }, t);
            if (sale.RepairId is { } repairId)
            {
                // The link is cleared only if the repair still points to this sale. The repair's
                // status is left unchanged.
                c.Execute("UPDATE repairs SET sale_id = NULL, updated_at = @now, version = version + 1 WHERE id = @id AND sale_id = @saleId",
                    new { now, id = repairId, saleId = id }, t);
                c.Execute("INSERT INTO repair_events(repair_id, at, operator_id, kind, note) VALUES (@id, @now, @op, 'storno_incasso', @note)",
                    new { id = repairId, now, op = principal.OperatorId, note = "Vendita " + Numbering.Display(sale.Numbering, sale.Number) + " annullata: " + request.Reason.Trim() }, t);
            }
            var dto = Load(c, t, id);
            StoreHelpers.Audit(c, t, actor, now, "cancel", "sale", id, new { sale.Status }, new { dto.Status, reason = request.Reason });
            return (dto, StoreHelpers.Change(c, t, now, "sale", id, "update", sale.SiteCode));
        });
        // The transaction lambda always returns a change, so it is non-null here.
        _notifier.Publish(change!);
        _notifier.Publish(change!.For("stock", "sale"));
        return dto;
    }

    /// <summary>
    /// Returns part or all of the quantity on chosen lines, records each refund amount and
    /// optionally restocks. The sale then becomes "resa_parziale" or "resa_totale".
    /// </summary>
    public SaleDto Return(long id, SaleReturnRequest request, Principal principal, Actor actor)
    {
        principal.Require(Permission.SalesReturn);
        new Validator().Require(request.Reason, "Motivo reso", 500).Must(request.Lines.Count > 0, "Indicare le righe da rendere.")
            .OneOf(request.RefundMethod, PaymentMethods.All, "Metodo rimborso").ThrowIfInvalid();
        // Each sale line may appear once per request, so the cumulative refund calculation sees
        // one return per line.
        if (request.Lines.Select(x => x.SaleLineId).Distinct().Count() != request.Lines.Count)
            throw new ValidationException("Ogni riga può comparire una sola volta nel reso.");
        var now = Iso.Now(_clock);
        var (dto, change) = _db.InTransaction((c, t) =>
        {
            var sale = c.QuerySingleOrDefault<Sale>("SELECT * FROM sales WHERE id = @id", new { id }, t) ?? throw new NotFoundException("Vendita non trovata.");
            principal.RequireSite(sale.SiteCode);
            StoreHelpers.EnsureVersion(request.ExpectedVersion, sale.Version, "La vendita");
            EnsureNoFiscalInFlight(c, t, sale);
            // Cancelled or fully returned sales accept no further returns.
            if (sale.Status is "annullata" or "resa_totale") throw new ValidationException("La vendita non ammette ulteriori resi.");
            var lines = c.Query<SaleLine>("SELECT * FROM sale_lines WHERE sale_id = @id", new { id }, t).ToDictionary(l => l.Id);
            var refund = 0L;
            foreach (var returnLine in request.Lines)
            {
                if (!lines.TryGetValue(returnLine.SaleLineId, out var line)) throw new ValidationException("Riga non appartenente alla vendita.");
                // Quantities are doubles. The 0.0001 tolerance accepts values like 0.99999 for 1
                // remaining, and Math.Min then caps the quantity at what is returnable.
                var returnable = line.Quantity - line.ReturnedQuantity;
                if (returnable <= 0 || !double.IsFinite(returnLine.Quantity) || returnLine.Quantity <= 0 || returnLine.Quantity > returnable + 0.0001)
                    throw new ValidationException($"Quantità reso non valida per «{line.Description}» (massimo {returnable:0.##}).");
                var quantity = Math.Min(returnLine.Quantity, returnable);
                // A serial-tracked line can only be returned as exactly one unit.
                if (line.SerialUnitId is not null && quantity != 1)
                    throw new ValidationException("Un IMEI/seriale deve essere reso come unità intera.");
                // Il contributo totale viene riconciliato: arrotondamenti successivi non restituiscono più dello scontrino.
                var alreadyRefunded = c.ExecuteScalar<long>("SELECT COALESCE(SUM(amount_cents),0) FROM sale_returns WHERE sale_line_id=@lineId", new { lineId = line.Id }, t);
                // The refund is computed cumulatively. For example, a line total of 1000 for
                // quantity 3, returned one unit at a time: the first return rounds 333.33, later
                // the full 3 of 3 gives 1000 minus what was already refunded. The refunds sum to
                // the line total.
                var cumulative = Math.Min(line.TotalCents, Money.RoundCents((decimal)line.TotalCents * (decimal)((line.ReturnedQuantity + quantity) / line.Quantity)));
                var amount = Math.Max(0, cumulative - alreadyRefunded);
                refund += amount;
                // returned_quantity is updated after the amount is computed, because the
                // computation reads the old value.
                c.Execute("UPDATE sale_lines SET returned_quantity = returned_quantity + @q WHERE id = @lineId", new { q = quantity, lineId = line.Id }, t);
                // A return row is written even when its amount is 0. CashSummary reads these rows
                // as refunds.
                c.Execute(@"INSERT INTO sale_returns(sale_id, sale_line_id, quantity, amount_cents, refund_method, restock, reason, operator_id, terminal_id, created_at)
                    VALUES (@id, @lineId, @q, @amount, @method, @restock, @reason, @op, @term, @now)",
                    new { id, lineId = line.Id, q = quantity, amount, method = request.RefundMethod, restock = request.Restock ? 1 : 0, reason = request.Reason.Trim(), op = principal.OperatorId, term = actor.TerminalId, now }, t);
                // Restocking applies only when requested, for stock-managed products of kind
                // prodotto or ricambio.
                if (line.ProductId is { } productId && request.Restock && line.Kind is "prodotto" or "ricambio"
                    && c.ExecuteScalar<long>("SELECT manage_stock FROM products WHERE id = @productId", new { productId }, t) == 1)
                    StockStore.ApplyMovement(c, t, now, actor, productId, sale.SiteCode, "reso", quantity, "Reso su vendita " + Numbering.Display(sale.Numbering, sale.Number) + ": " + request.Reason.Trim(), "sale_return", id);
                // The serial unit is marked returned in every case, and the restock flag is passed
                // through.
                if (line.SerialUnitId is not null) StockStore.MarkSerialReturned(c, t, now, line.Id, request.Restock);
            }
            // The sale counts as fully returned when no line has more than 0.0001 units left.
            var fullyReturned = c.ExecuteScalar<long>("SELECT COUNT(*) FROM sale_lines WHERE sale_id = @id AND returned_quantity < quantity - 0.0001", new { id }, t) == 0;
            c.Execute("UPDATE sales SET status = @status, updated_at = @now, version = version + 1 WHERE id = @id",
                new { status = fullyReturned ? "resa_totale" : "resa_parziale", now, id }, t);
            var dto = Load(c, t, id);
            // The audit row stores the summed refund across all returned lines.
            StoreHelpers.Audit(c, t, actor, now, "return", "sale", id, null, new { refund, request.Reason, lines = request.Lines.Count });
            return (dto, StoreHelpers.Change(c, t, now, "sale", id, "update", sale.SiteCode));
        });
        _notifier.Publish(change!);
        _notifier.Publish(change!.For("stock", "sale"));
        return dto;
    }

    /// <summary>Un'emissione inviata o ancora in corso obbliga a revisione prima del reso/annullo.</summary>
    private static void EnsureNoFiscalInFlight(System.Data.IDbConnection c, System.Data.IDbTransaction t, Sale sale)
    {
        // Any of three conditions blocks the operation: the sale is already marked "inviato", a
        // fiscal job is in an unfinished state, or a dispatch is neither confirmed nor rejected.
        if (sale.FiscalStatus == "inviato"
            || c.ExecuteScalar<long>("SELECT COUNT(*) FROM fiscal_jobs WHERE sale_id=@id AND status IN ('printing','uncertain','queued','pending')", new { id = sale.Id }, t) > 0
            || c.ExecuteScalar<long>("SELECT COUNT(*) FROM fiscal_dispatches WHERE sale_id=@id AND status NOT IN ('confermato','rifiutato')", new { id = sale.Id }, t) > 0)
            throw new ConcurrencyException("Emissione fiscale in corso o da verificare: risolvi l'esito prima di resi o annullamenti.");
    }

    /// <summary>
    /// Returns null when no sale has this id.
    /// </summary>
    public SaleDto? Get(long id) => _db.Read(c => Load(c, null, id));

    public Page<SaleDto> Search(SalesQuery query)
    {
        // The page size is clamped to 1..500, and page numbers below 1 become 1.
        var pageSize = Math.Clamp(query.PageSize, 1, 500);
        var pageNumber = Math.Max(1, query.PageNumber);
        var where = new List<string>();
        // Internal registrations are hidden unless they are asked for.
        if (!query.IncludeInternal) where.Add("s.document_type <> 'registrazione_interna'");
        var p = new DynamicParameters();
        // The WHERE clause is built only from fixed SQL fragments. Every user value goes through
        // DynamicParameters.
        if (!string.IsNullOrWhiteSpace(query.SiteCode)) { where.Add("s.site_code = @site"); p.Add("site", query.SiteCode); }
        if (!string.IsNullOrWhiteSpace(query.From)) { where.Add("s.business_date >= @from"); p.Add("from", query.From); }
        if (!string.IsNullOrWhiteSpace(query.To)) { where.Add("s.business_date <= @to"); p.Add("to", query.To); }
        if (query.CustomerId is not null) { where.Add("s.customer_id = @customerId"); p.Add("customerId", query.CustomerId); }
        if (!string.IsNullOrWhiteSpace(query.Status)) { where.Add("s.status = @status"); p.Add("status", query.Status); }
        if (!string.IsNullOrWhiteSpace(query.Query))
        {
            // Cerca anche nelle righe e per IMEI/seriale: se il cliente porta solo l’apparecchio, l’aggancio è hardware.
            where.Add(@"(CAST(s.number AS TEXT) = @exact OR s.notes LIKE @like COLLATE NOCASE OR s.customer_id IN (SELECT id FROM customers WHERE name LIKE @like COLLATE NOCASE OR phone LIKE @like)
                OR s.id IN (SELECT sale_id FROM sale_lines WHERE description LIKE @like COLLATE NOCASE OR serial_unit_id IN (SELECT id FROM serial_units WHERE imei LIKE @like OR serial LIKE @like)))");
            // "like" is the pattern from StoreHelpers.Like. "exact" is the trimmed text, compared
            // with the sale number as text.
            p.Add("like", StoreHelpers.Like(query.Query)); p.Add("exact", query.Query.Trim());
        }
        // With no filters the query uses "1=1", so both SQL statements stay valid.
        var clause = where.Count == 0 ? "1=1" : string.Join(" AND ", where);
        p.Add("limit", pageSize); p.Add("offset", (pageNumber - 1) * pageSize);
        return _db.Read(c =>
        {
            // The count uses the same clause and parameters as the page query. The unused limit
            // and offset parameters do not affect it.
            var total = (int)c.ExecuteScalar<long>($"SELECT COUNT(*) FROM sales s WHERE {clause}", p);
            // Newest business date first, with id as tie-breaker. LoadMany keeps this id order.
            var ids = c.Query<long>($"SELECT s.id FROM sales s WHERE {clause} ORDER BY s.business_date DESC, s.id DESC LIMIT @limit OFFSET @offset", p).ToList();
            return new Page<SaleDto>(LoadMany(c, null, ids), total, pageNumber, pageSize);
        });
    }

    /// <summary>
    /// Latest sales of a site by id, excluding internal registrations.
    /// </summary>
    public IReadOnlyList<SaleDto> Recent(string siteCode, int limit)
        => _db.Read(c => LoadMany(c, null, c.Query<long>("SELECT id FROM sales WHERE site_code = @siteCode AND document_type <> 'registrazione_interna' ORDER BY id DESC LIMIT @limit", new { siteCode, limit }).ToArray()));

    /// <summary>
    /// Loads a single sale through LoadMany, and returns null if the id does not exist.
    /// </summary>
    internal static SaleDto? Load(System.Data.IDbConnection c, System.Data.IDbTransaction? t, long id) => LoadMany(c, t, [id]).FirstOrDefault();

    /// <summary>
    /// Loads the sales, lines, payments, operators and customers with one query each for the whole
    /// id list. It then assembles a DTO per id in the order given.
    /// </summary>
    internal static IReadOnlyList<SaleDto> LoadMany(System.Data.IDbConnection c, System.Data.IDbTransaction? t, IReadOnlyList<long> ids)
    {
        // An empty list returns without querying, since the IN @ids queries below need at least
        // one id.
        if (ids.Count == 0) return Array.Empty<SaleDto>();
        var sales = c.Query<Sale>("SELECT * FROM sales WHERE id IN @ids", new { ids }, t).ToDictionary(s => s.Id);
        var lines = c.Query<SaleLineRow>(
            @"SELECT l.*, p.code AS product_code, u.imei AS unit_imei, u.serial AS unit_serial FROM sale_lines l LEFT JOIN products p ON p.id = l.product_id LEFT JOIN serial_units u ON u.id = l.serial_unit_id WHERE l.sale_id IN @ids ORDER BY l.line_no", new { ids }, t).ToLookup(l => l.SaleId);
        var payments = c.Query<Payment>("SELECT * FROM payments WHERE sale_id IN @ids ORDER BY id", new { ids }, t).ToLookup(p => p.SaleId);
        // All operator names are loaded. An operator id missing from the table yields a null name.
        var operators = c.Query<(long Id, string Name)>("SELECT id, display_name FROM operators", transaction: t).ToDictionary(x => x.Id, x => x.Name);
        var customerIds = sales.Values.Where(s => s.CustomerId is not null).Select(s => s.CustomerId!.Value).Distinct().ToArray();
        var customers = customerIds.Length == 0 ? new Dictionary<long, string>() : c.Query<(long Id, string Name)>("SELECT id, name FROM customers WHERE id IN @customerIds", new { customerIds }, t).ToDictionary(x => x.Id, x => x.Name);
        // Ids that match no sale are skipped rather than returned as null.
        return ids.Where(sales.ContainsKey).Select(id =>
        {
            var s = sales[id];
            var vat = Json.Deserialize<List<VatBreakdownDto>>(s.VatBreakdownJson) ?? new();
            var pays = payments[id].Select(p => new PaymentDto(p.Id, p.Method, p.AmountCents, p.Reference, p.CreatedAt)).ToList();
            // The change shown is the amount paid above the total, floored at 0. The serial shown
            // is the IMEI when present, otherwise the serial number.
            return new SaleDto(s.Id, s.Number, s.Numbering, Numbering.Display(s.Numbering, s.Number), s.SiteCode, s.OperatorId,
                s.OperatorId is null ? null : operators.GetValueOrDefault(s.OperatorId.Value), s.TerminalId, s.CustomerId,
                s.CustomerId is null ? null : customers.GetValueOrDefault(s.CustomerId.Value), s.DocumentType, s.Status, s.BusinessDate, s.SubtotalCents,
                s.DiscountCents, s.TotalCents, vat, s.FiscalStatus, s.FiscalReference, s.Notes, s.RepairId,
                lines[id].Select(l => new SaleLineDto(l.Id, l.LineNo, l.ProductId, l.ProductCode, l.SerialUnitId, l.UnitImei ?? l.UnitSerial, l.Description, l.Kind, l.Quantity, l.UnitPriceCents, l.DiscountCents, l.TotalCents, l.VatCode, l.VatCents, l.ReturnedQuantity)).ToList(),
                pays, Math.Max(0, pays.Sum(p => p.AmountCents) - s.TotalCents),
                s.CancelledAt, s.CancelReason, s.CreatedAt, s.Version);
        }).ToList();
    }

    /// <summary>
    /// Adds the product code and the unit IMEI and serial from the LEFT JOINs. These are null when
    /// a line has no product or no unit.
    /// </summary>
    private sealed class SaleLineRow : SaleLine { public string? ProductCode { get; set; } public string? UnitImei { get; set; } public string? UnitSerial { get; set; } }

    // ----- CHIUSURA DI CASSA -----

    public CashSummaryDto CashSummary(string siteCode, string businessDate, bool includeSca = true)
        => _db.Read(c => CashSummary(c, null, siteCode, businessDate, null, includeSca));

    /// <summary>
    /// One money movement: a payment, a cash entry or a negated refund. Kind is filled only for
    /// cash entries.
    /// </summary>
    private sealed class CashFlow
    {
        public long? OperatorId { get; set; }
        public string Method { get; set; } = "";
        public long AmountCents { get; set; }
        public string? Kind { get; set; }
    }

    /// <summary>
    /// Sales and payments are selected by business date, while refunds are selected by creation
    /// time within the UTC bounds of that day. This counts a refund on the day it happened, even
    /// for an older sale.
    /// </summary>
    private static CashSummaryDto CashSummary(System.Data.IDbConnection c, System.Data.IDbTransaction? t, string siteCode, string businessDate, long? operatorId, bool includeSca)
    {
        // The date format is checked before any query runs.
        if (!Iso.IsBusinessDate(businessDate)) throw new ValidationException("Data non valida.");
        var (start, end) = Iso.BusinessDayUtc(businessDate);
        var args = new { siteCode, businessDate, op = operatorId, sca = includeSca ? 1 : 0, start, end };
        // A null @op means all operators. @sca=0 excludes internal registrations.
        var sales = c.Query<Sale>("SELECT * FROM sales WHERE site_code=@siteCode AND business_date=@businessDate AND status<>'annullata' AND (@op IS NULL OR operator_id=@op) AND (@sca=1 OR document_type<>'registrazione_interna')", args, t).ToList();
        var flow = c.Query<CashFlow>("SELECT s.operator_id, p.method,p.amount_cents FROM payments p JOIN sales s ON s.id=p.sale_id WHERE s.site_code=@siteCode AND s.business_date=@businessDate AND s.status<>'annullata' AND (@op IS NULL OR s.operator_id=@op) AND (@sca=1 OR s.document_type<>'registrazione_interna')", args, t).ToList();
        // A refund with no method is counted as "altro". Refunds on cancelled sales are excluded.
        var refunds = c.Query<CashFlow>("SELECT r.operator_id, COALESCE(r.refund_method,'altro') method,r.amount_cents FROM sale_returns r JOIN sales s ON s.id=r.sale_id WHERE s.site_code=@siteCode AND s.status<>'annullata' AND r.created_at>=@start AND r.created_at<@end AND (@op IS NULL OR r.operator_id=@op) AND (@sca=1 OR s.document_type<>'registrazione_interna')", args, t).ToList();
        // Cash entries are filtered by site, date and operator only, whatever the SCA setting.
        var cash = c.Query<CashFlow>("SELECT operator_id,method,amount_cents,kind FROM cash_entries WHERE site_code=@siteCode AND business_date=@businessDate AND (@op IS NULL OR operator_id=@op)", args, t).ToList();
        // Refunds are negated so that every total computed from flow is net of returns.
        flow = flow.Concat(cash).Concat(refunds.Select(x => new CashFlow { OperatorId = x.OperatorId, Method = x.Method, AmountCents = -x.AmountCents })).ToList();
        var operators = c.Query<(long Id, string Name)>("SELECT id,display_name FROM operators", transaction: t).ToDictionary(x => x.Id, x => x.Name);
        // The operators listed are all those with a sale or any flow that day, including a null
        // operator shown as "—".
        var byOperator = sales.Select(x => x.OperatorId).Concat(flow.Select(x => x.OperatorId)).Distinct().Select(op =>
        {
            var mine = sales.Where(x => x.OperatorId == op).ToList();
            var myFlow = flow.Where(x => x.OperatorId == op).ToList();
            var cash = Sum(myFlow, PaymentMethods.IsCash);
            var card = Sum(myFlow, PaymentMethods.IsCard);
            // "Other" is the net flow minus cash and card. The refund column is a positive sum,
            // while the same refunds are already subtracted inside cash, card and other.
            return new CashOperatorSummaryDto(op, op is null ? "—" : operators.GetValueOrDefault(op.Value, "—"), mine.Count, mine.Sum(x => x.TotalCents),
                cash, card, myFlow.Sum(x => x.AmountCents) - cash - card, refunds.Where(x => x.OperatorId == op).Sum(x => x.AmountCents));
        }).ToList();
        var byMethod = flow.GroupBy(x => x.Method).Select(g => new CashMethodSummaryDto(g.Key, g.Sum(x => x.AmountCents), g.Count())).ToList();
        // COALESCE maps a null operator to 0, so a site-wide closure matches a request without an
        // operator. The latest such closure wins.
        var closure = c.QueryFirstOrDefault<CashClosure>("SELECT * FROM cash_closures WHERE site_code=@siteCode AND business_date=@businessDate AND COALESCE(operator_id,0)=COALESCE(@op,0) ORDER BY id DESC LIMIT 1", args, t);
        var cash2 = Sum(flow, PaymentMethods.IsCash);
        var card2 = Sum(flow, PaymentMethods.IsCard);
        // The returned summary also carries the SCA total, the net of deposit entries ("acconto"
        // and "rimborso_acconto"), and the refunds paid in cash.
        return new CashSummaryDto(siteCode, businessDate, sales.Count, sales.Sum(s => s.TotalCents), cash2, card2,
            flow.Sum(x => x.AmountCents) - cash2 - card2, refunds.Sum(x => x.AmountCents), byOperator, byMethod,
            closure is null ? null : ToDto(closure, operators), sales.Where(x => x.DocumentType == "registrazione_interna").Sum(x => x.TotalCents),
            flow.Where(x => x.Kind is "acconto" or "rimborso_acconto").Sum(x => x.AmountCents), Sum(refunds, PaymentMethods.IsCash));
    }

    /// <summary>
    /// Computes the day summary inside the transaction, compares it with what the client saw, and
    /// inserts or updates the closure row with the counted cash and the difference.
    /// </summary>
    public CashClosureDto Close(CashClosureRequest request, Principal principal, Actor actor)
    {
        principal.Require(Permission.CashClosure);
        principal.RequireSite(request.SiteCode);
        if (!Iso.IsBusinessDate(request.BusinessDate)) throw new ValidationException("Data non valida.");
        // A negative count is rejected. It also keeps the overflow check below meaningful.
        if (request.CashCountedCents < 0) throw new ValidationException("Contanti contati non validi.");
        var now = Iso.Now(_clock);
        var (dto, change) = _db.InTransaction((c, t) =>
        {
            // One closure per site, date and operator. A null operator is matched as 0 on both
            // sides.
            var existing = c.QueryFirstOrDefault<CashClosure>(
                "SELECT * FROM cash_closures WHERE site_code = @site AND business_date = @date AND COALESCE(operator_id, 0) = COALESCE(@op, 0)",
                new { site = request.SiteCode, date = request.BusinessDate, op = request.OperatorId }, t);
            // An expected version of 0 means the client saw no closure yet. Any mismatch means
            // someone else closed or reclosed the day.
            if (request.ExpectedVersion is { } expectedVersion && expectedVersion != (existing?.Version ?? 0))
                throw new ConcurrencyException("La chiusura è cambiata: ricarica la giornata e verifica il conteggio.");
            // Only admins may overwrite a day already closed.
            if (existing is not null && existing.Status == "chiusa" && !principal.IsAdmin)
                throw new ValidationException("Chiusura già registrata per questa giornata.");
            // SCA sales count in the closure only when the principal holds SalesInternalSca.
            var summary = CashSummary(c, t, request.SiteCode, request.BusinessDate, request.OperatorId, principal.Has(Permission.SalesInternalSca));
            // Each expected figure the client sends must still match. A late sale or refund makes
            // the closure fail rather than store different numbers.
            if ((request.ExpectedCashCents is { } expectedCash && expectedCash != summary.CashCents) ||
                (request.ExpectedTotalCents is { } expectedTotal && expectedTotal != summary.TotalCents) ||
                (request.ExpectedSalesCount is { } expectedCount && expectedCount != summary.SalesCount))
                throw new ConcurrencyException("Sono cambiati gli incassi: ricarica il riepilogo prima di chiudere.");
            var cashExpected = summary.CashCents;
            // The difference is counted minus expected. When expected is negative, the subtraction
            // adds its magnitude, so this check keeps the result within long range.
            if (cashExpected < 0 && request.CashCountedCents > long.MaxValue + cashExpected) throw new ValidationException("Conteggio troppo elevato.");
            var difference = request.CashCountedCents - cashExpected;
            long id;
            // A first closure is inserted. A reclosure updates the same row and bumps its version.
            if (existing is null)
                id = c.ExecuteScalar<long>(@"INSERT INTO cash_closures(site_code, business_date, operator_id, opened_at, closed_at, sales_count, total_cents, cash_cents, card_cents, other_cents, returns_cents, cash_counted_cents, difference_cents, notes, status, created_at, updated_at)
                    VALUES (@site, @date, @op, @now, @now, @SalesCount, @TotalCents, @CashCents, @CardCents, @Other, @ReturnsCents, @counted, @difference, @notes, 'chiusa', @now, @now); SELECT last_insert_rowid();",
                    new { site = request.SiteCode, date = request.BusinessDate, op = request.OperatorId, now, summary.SalesCount, summary.TotalCents, summary.CashCents, summary.CardCents, Other = summary.OtherCents, summary.ReturnsCents, counted = request.CashCountedCents, difference, notes = StoreHelpers.Clean(request.Notes) }, t);
            else { id = existing.Id; c.Execute("UPDATE cash_closures SET closed_at = @now, sales_count = @SalesCount, total_cents = @TotalCents, cash_cents = @CashCents, card_cents = @CardCents, other_cents = @Other, returns_cents = @ReturnsCents, cash_counted_cents = @counted, difference_cents = @difference, notes = @notes, status = 'chiusa', updated_at = @now, version = version + 1 WHERE id = @id", new { now, summary.SalesCount, summary.TotalCents, summary.CashCents, summary.CardCents, Other = summary.OtherCents, summary.ReturnsCents, counted = request.CashCountedCents, difference, notes = StoreHelpers.Clean(request.Notes), id }, t); }
            var closure = c.QuerySingle<CashClosure>("SELECT * FROM cash_closures WHERE id = @id", new { id }, t);
            // The audit row records the previous closure, or null, beside the new one.
            StoreHelpers.Audit(c, t, actor, now, existing is null ? "create" : "update", "cash_closure", id, existing, closure);
            var operators = c.Query<(long Id, string Name)>("SELECT id, display_name FROM operators", transaction: t).ToDictionary(x => x.Id, x => x.Name);
            return (ToDto(closure, operators), StoreHelpers.Change(c, t, now, "cash_closure", id, existing is null ? "create" : "update", request.SiteCode));
        });
        _notifier.Publish(change!);
        return dto;
    }

    /// <summary>
    /// Every filter is optional, and results are capped at 400 rows, newest first.
    /// </summary>
    public IReadOnlyList<CashClosureDto> Closures(string? siteCode, string? from, string? to)
        => _db.Read(c =>
        {
            var operators = c.Query<(long Id, string Name)>("SELECT id, display_name FROM operators").ToDictionary(x => x.Id, x => x.Name);
            return c.Query<CashClosure>("SELECT * FROM cash_closures WHERE (@site IS NULL OR site_code = @site) AND (@from IS NULL OR business_date >= @from) AND (@to IS NULL OR business_date <= @to) ORDER BY business_date DESC, id DESC LIMIT 400", new { site = siteCode, from, to })
                .Select(cl => ToDto(cl, operators)).ToList();
        });

    /// <summary>
    /// An operator missing from the dictionary yields a null name.
    /// </summary>
    private static CashClosureDto ToDto(CashClosure cl, IReadOnlyDictionary<long, string> operators)
        => new(cl.Id, cl.SiteCode, cl.BusinessDate, cl.OperatorId, cl.OperatorId is null ? null : operators.GetValueOrDefault(cl.OperatorId.Value),
            cl.OpenedAt, cl.ClosedAt, cl.SalesCount, cl.TotalCents, cl.CashCents, cl.CardCents, cl.OtherCents, cl.ReturnsCents,
            cl.CashCountedCents, cl.DifferenceCents, cl.Notes, cl.Status, cl.Version);

    /// <summary>
    /// Counts and totals for the day, excluding cancelled sales and internal registrations. Cash is
    /// "contanti" payments only and cards are carta plus bancomat. Unlike CashSummary, refunds and
    /// cash entries are not included.
    /// </summary>
    public (int Count, long Total, long Cash, long Cards) DayTotals(string siteCode, string businessDate)
        => _db.Read(c =>
        {
            var totals = c.QuerySingle<(long Count, long Total)>("SELECT COUNT(*), COALESCE(SUM(total_cents), 0) FROM sales WHERE site_code = @siteCode AND business_date = @businessDate AND status <> 'annullata' AND document_type <> 'registrazione_interna'", new { siteCode, businessDate });
            var cash = c.ExecuteScalar<long>("SELECT COALESCE(SUM(p.amount_cents), 0) FROM payments p JOIN sales s ON s.id = p.sale_id WHERE s.site_code = @siteCode AND s.business_date = @businessDate AND s.status <> 'annullata' AND s.document_type <> 'registrazione_interna' AND p.method = 'contanti'", new { siteCode, businessDate });
            var card = c.ExecuteScalar<long>("SELECT COALESCE(SUM(p.amount_cents), 0) FROM payments p JOIN sales s ON s.id = p.sale_id WHERE s.site_code = @siteCode AND s.business_date = @businessDate AND s.status <> 'annullata' AND s.document_type <> 'registrazione_interna' AND p.method IN ('carta','bancomat')", new { siteCode, businessDate });
            return ((int)totals.Count, totals.Total, cash, card);
        });

    /// <summary>
    /// Sums the amounts whose method the predicate accepts. Negative refund rows reduce the total.
    /// </summary>
    private static long Sum(IEnumerable<CashFlow> xs, Func<string, bool> match) => xs.Where(x => match(x.Method)).Sum(x => x.AmountCents);
}
