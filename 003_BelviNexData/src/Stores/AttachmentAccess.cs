/*
 * Checks, before an attachment is reached, that the caller may see the record it belongs to. The
 * attachment type picks the permission to require and the table to check against. Missing records
 * raise NotFoundException, and lack of access raises ForbiddenException or the principal's own
 * permission or site failure. Unknown types are rejected before any query runs.
 */
using System.Data;
using Dapper;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;

namespace BelviNex.Data.Stores;

public static class AttachmentAccess
{
    public static void Require(IDbConnection c, string type, long id, Principal p, IDbTransaction? t = null)
    {
        // Ids of zero or less are rejected as not found without querying.
        if (id <= 0)
        {
            throw new NotFoundException("Documento non trovato.");
        }
        if (type == "chat")
        {
            p.Require(Permission.ChatUse);
            // The caller must be a member of the channel. Channels of kind 'sede' also require the
            // caller's site to match, unless the caller is an admin.
            if (c.ExecuteScalar<long>("SELECT COUNT(*) FROM chat_channels ch JOIN chat_members m ON m.channel_id=ch.id WHERE ch.id=@id AND m.operator_id=@op AND (ch.kind<>'sede' OR ch.site_code=@site OR @admin=1)", new
            {
                id,
                op = p.OperatorId,
                site = p.SiteCode,
                admin = p.IsAdmin ? 1 : 0
            }, t) == 0)
            {
                throw new ForbiddenException("Non fai parte di questa conversazione.");
            }
            return;
        }
        if (type == "admin_payment")
        {
            p.Require(Permission.AdminArea);
            // Uses the same visibility rule as AdminStore.RequirePayment, so another operator's
            // personal deadline reads as missing.
            if (c.ExecuteScalar<long>("SELECT COUNT(*) FROM admin_payments WHERE id=@id AND (owner_id IS NULL OR owner_id=@op)", new { id, op = p.OperatorId }, t) == 0)
            {
                throw new NotFoundException("Scadenza non trovata.");
            }
            return;
        }
        if (type == "customer")
        {
            p.Require(Permission.CustomersEdit);
            // Customers are checked for existence only, with no site restriction.
            if (c.ExecuteScalar<long>("SELECT COUNT(*) FROM customers WHERE id=@id", new { id }, t) == 0)
            {
                throw new NotFoundException("Cliente non trovato.");
            }
            return;
        }
        var (table, perm) = type switch { "repair" => ("repairs", Permission.RepairsEdit), "energy_case" => ("energy_cases", Permission.EnergyEdit), "telecom_case" => ("telecom_cases", Permission.TelecomEdit), _ => throw new ValidationException("Tipo allegato non ammesso.") };
        p.Require(perm);
        if (type == "repair")
        {
            // When no repair row exists, the tuple stays default and its first field is null.
            // COALESCE makes the current site fall back to the original one.
            var r = c.QuerySingleOrDefault<(string s, string c)>("SELECT site_code,COALESCE(current_site_code,site_code) current_site_code FROM repairs WHERE id=@id", new { id }, t);
            if (r.s == null)
            {
                throw new NotFoundException("Documento non trovato.");
            }
            // Non-admins pass if their site is either the repair's original site or its current
            // site.
            if (!p.IsAdmin && p.SiteCode != r.s && p.SiteCode != r.c)
            {
                throw new ForbiddenException("Allegato riservato alle sedi coinvolte nella riparazione.");
            }
            return;
        }
        const string siteColumn = "site_code";
        // The table name comes only from the switch. Since repairs returned earlier, this path
        // serves energy and telecom cases, whose site must satisfy RequireSite.
        var site = c.ExecuteScalar<string>($"SELECT {siteColumn} FROM {table} WHERE id=@id", new { id }, t) ?? throw new NotFoundException("Documento non trovato.");
        p.RequireSite(site);
    }
}
