/*
 * Manages the till session: opening one with a float, recording expenses against it, totalling
 * takings by payment kind, closing it with a frozen summary, and listing past sessions. The open
 * session is the single row whose ClosedAt is null; opening refuses a second, and expenses and
 * closing look it up the same way. SummaryAsync computes totals from sales, repair payments, cash
 * refunds and expenses tied to a session id. CloseAsync calls it before stamping the closure and
 * again after saving. Each method opens and disposes its own context.
 */
namespace BellaNo.Application;

using BellaNo.Domain;
using BellaNo.Infrastructure;
using Microsoft.EntityFrameworkCore;

/// <summary>Caisse : ouverture, clôture (cash-up), encaissements par mode.</summary>
public sealed class CashService : ServiceBase
{
    public CashService(IDbContextFactory<ClickDbContext> f, UserSession s, TimeProvider c) : base(f, s, c) { }

    /// <summary>
    /// Returns null when no session is open. The result is untracked, so edits to it are not saved.
    /// </summary>
    public async Task<CashSession?> CurrentAsync()
    {
        await using ClickDbContext db = await DbAsync();
        return await db.CashSessions.AsNoTracking().Include(x => x.OpenedBy)
            .FirstOrDefaultAsync(x => x.ClosedAt == null);
    }

    public async Task<CashSession> OpenAsync(decimal openingFloat)
    {
        User user = Session.Require(Permission.Cash);
        NonNegative(openingFloat, "Fonds initial");
        await using ClickDbContext db = await DbAsync();
        // At most one session may be open, and this check runs before the new row is added.
        if (await db.CashSessions.AnyAsync(x => x.ClosedAt == null))
            throw new BusinessException("Une caisse est déjà ouverte.");

        // With ClosedAt left null, this row becomes the open session that the other methods find.
        CashSession cs = new() { OpenedAt = Now, OpenedById = user.Id, OpeningFloat = openingFloat };
        db.CashSessions.Add(cs);
        // The audit entry joins the same context, so it is saved together with the session in one
        // SaveChangesAsync.
        db.Audit(user.Id, "Ouverture caisse", $"Fonds {openingFloat:N2} DA", Now);
        await db.SaveChangesAsync();
        return cs;
    }

    public async Task<CashExpense> AddExpenseAsync(decimal amount, string reason)
    {
        User user = Session.Require(Permission.Cash);
        // Unlike the opening float, which NonNegative allows to be zero, an expense of 0 is
        // rejected.
        if (amount <= 0) throw new BusinessException("Montant invalide.");
        await using ClickDbContext db = await DbAsync();
        CashSession cs = await db.CashSessions.FirstOrDefaultAsync(x => x.ClosedAt == null)
                         ?? throw new BusinessException("Aucune caisse ouverte.");
        CashExpense e = new() { CashSessionId = cs.Id, Amount = amount, Reason = Required(reason, "Motif"),
                                UserId = user.Id, CreatedAt = Now };
        db.CashExpenses.Add(e);
        // The audit text uses reason as passed, not the value returned by Required.
        db.Audit(user.Id, "Dépense caisse", $"{amount:N2} DA — {reason}", Now);
        await db.SaveChangesAsync();
        return e;
    }

    /// <summary>Calcule l'état de la caisse à partir des ventes, réparations, remboursements et dépenses liés à la session.</summary>
    public async Task<CashSummary> SummaryAsync(int sessionId)
    {
        await using ClickDbContext db = await DbAsync();
        // FirstAsync throws for an unknown id, unlike the null-returning lookups used for the open
        // session.
        CashSession cs = await db.CashSessions.AsNoTracking()
            .Include(x => x.OpenedBy).Include(x => x.ClosedBy).Include(x => x.ExpensesList)
            .FirstAsync(x => x.Id == sessionId);

        // Cancelled sales stay in the session that took them: their refund comes off in the
        // session that paid it back, as a return below. Only completed sales are counted.
        List<Sale> sales = await db.Sales.AsNoTracking().Include(x => x.PaymentMethod)
            .Where(x => x.CashSessionId == sessionId).ToListAsync();
        // Only returns paid back in cash reduce the drawer; card and other refunds are left out of
        // the total.
        List<decimal> refunds = await db.SaleReturns.AsNoTracking()
            .Where(r => r.CashSessionId == sessionId && r.RefundKind == PaymentKind.Cash)
            .Select(r => r.RefundAmount).ToListAsync();
        List<RepairPayment> repairs = await db.RepairPayments.AsNoTracking().Include(p => p.PaymentMethod)
            .Where(p => p.CashSessionId == sessionId).ToListAsync();

        // A sale or payment with no PaymentMethod matches none of the three kinds. Example: cash
        // sales of 1,000, card sales of 500 and a cash repair payment of 200 give cash 1,200 and
        // card 500.
        static decimal ByKind(PaymentKind k, IEnumerable<Sale> s, IEnumerable<RepairPayment> r)
            => s.Where(x => x.PaymentMethod?.Kind == k).Sum(x => x.Total)
               + r.Where(p => p.PaymentMethod?.Kind == k).Sum(p => p.Amount);

        decimal cash = ByKind(PaymentKind.Cash, sales, repairs);
        decimal card = ByKind(PaymentKind.Card, sales, repairs);
        decimal other = ByKind(PaymentKind.Other, sales, repairs);
        decimal refund = refunds.Sum();
        decimal expenses = cs.ExpensesList.Sum(e => e.Amount);
        // The final argument counts only sales with Completed status.
        return new CashSummary(cs, cash, card, other, refund, expenses, sales.Count(x => x.Status == SaleStatus.Completed));
    }

    /// <summary>Clôture la caisse : fige les totaux et l'écart constaté.</summary>
    public async Task<CashSummary> CloseAsync(decimal countedCash, string? notes)
    {
        User user = Session.Require(Permission.Cash);
        NonNegative(countedCash, "Montant compté");
        await using ClickDbContext db = await DbAsync();
        CashSession cs = await db.CashSessions.FirstOrDefaultAsync(x => x.ClosedAt == null)
                         ?? throw new BusinessException("Aucune caisse ouverte.");
        // The summary is read through its own context. Its figures are then copied into the
        // tracked session so they stay fixed after closing.
        CashSummary s = await SummaryAsync(cs.Id);

        cs.ClosedAt = Now;
        cs.ClosedById = user.Id;
        cs.CashSales = s.CashSales;
        cs.CardSales = s.CardSales;
        cs.OtherSales = s.OtherSales;
        cs.Refunds = s.Refunds;
        cs.Expenses = s.Expenses;
        cs.ExpectedCash = s.ExpectedCash;
        cs.CountedCash = countedCash;
        // Counted minus expected: if 9,500 is counted against 10,000 expected, the difference is
        // -500, a shortfall; a positive value means a surplus.
        cs.Difference = countedCash - s.ExpectedCash;
        // Null notes stay null; otherwise surrounding spaces are removed.
        cs.Notes = notes?.Trim();
        db.Audit(user.Id, "Clôture caisse", $"Théorique {s.ExpectedCash:N2} / compté {countedCash:N2} / écart {cs.Difference:N2}", Now);
        await db.SaveChangesAsync();
        // This is recomputed after saving, so the returned summary includes the closer and closing
        // fields.
        return await SummaryAsync(cs.Id);
    }

    /// <summary>Dernières sessions (historique des clôtures), la plus récente d'abord.</summary>
    public async Task<List<CashSession>> HistoryAsync(int take = 60)
    {
        // Only the permission check matters here; the returned user is not used.
        Session.Require(Permission.Cash);
        await using ClickDbContext db = await DbAsync();
        // The highest Id counts as most recent. At most take rows are returned, 60 by default.
        return await db.CashSessions.AsNoTracking().Include(x => x.OpenedBy).Include(x => x.ClosedBy)
            .OrderByDescending(x => x.Id).Take(take).ToListAsync();
    }
}

