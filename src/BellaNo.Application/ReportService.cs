/*
 * Computes sales reports for a time window and the home dashboard from sales, returns, purchases
 * and products. BuildAsync checks permissions and delegates to BuildInternalAsync. That method
 * queries the database, then aggregates in memory, optionally limited to one user's sales.
 * DashboardAsync calls it for today, yesterday and the last seven days. It then adds a percentage
 * change and the latest completed sales.
 */
using Microsoft.EntityFrameworkCore;
using BellaNo.Domain;
using BellaNo.Infrastructure;

namespace BellaNo.Application;

public sealed class ReportService(IDbContextFactory<ClickDbContext> f, UserSession s, TimeProvider c) : ServiceBase(f, s, c)
{
    public async Task<SalesReport> BuildAsync(ReportPeriod period)
    {
        // Throws unless the user holds Reports. Cost and profit figures are filled in only with
        // CostPrices as well.
        Session.Require(Permission.Reports);
        bool canProfit = Session.Has(Permission.CostPrices);
        return await BuildInternalAsync(period, canProfit);
    }

    private async Task<SalesReport> BuildInternalAsync(ReportPeriod period, bool withProfit, int? userId = null)
    {
        await using var db = await DbAsync();
        // Periods are half-open [From, To). Held sales are excluded, while cancelled ones stay in
        // and are counted separately below.
        var q = db.Sales.AsNoTracking().Include(x => x.User).Include(x => x.Lines)
            .Where(x => x.Status != SaleStatus.Hold && x.CompletedAt >= period.From && x.CompletedAt < period.To);
        if (userId.HasValue) q = q.Where(x => x.UserId == userId);
        var sales = await q.ToListAsync();

        var rq = db.SaleReturns.AsNoTracking().Include(x => x.User).Include(r => r.Sale)
            .Where(r => r.CreatedAt >= period.From && r.CreatedAt < period.To);
        if (userId.HasValue) rq = rq.Where(r => r.Sale!.UserId == userId);
        var returns = await rq.ToListAsync();

        decimal gross = sales.Sum(x => x.Total);
        decimal refunds = returns.Sum(r => r.RefundAmount);
        decimal net = gross - refunds;
        // The cost of returned goods is subtracted, so profit follows net revenue.
        decimal cost = sales.Sum(x => x.TotalCost) - returns.Sum(r => r.CostAmount);

        var daily = new List<DayPoint>();
        // One point per calendar day, capped at 400 days. Each point is that day's sales total
        // minus that day's refunds.
        for (var day = period.From.Date; day < period.To && daily.Count < 400; day = day.AddDays(1))
            daily.Add(new(day, sales.Where(x => x.CompletedAt!.Value.Date == day).Sum(x => x.Total)
                - returns.Where(r => r.CreatedAt.Date == day).Sum(r => r.RefundAmount)));

        var topProducts = sales.SelectMany(x => x.Lines).GroupBy(l => l.ProductId).Select(g =>
        {
            decimal net = g.Sum(l => l.Quantity - l.ReturnedQuantity);
            // Revenue is prorated by the share of quantity not returned. For example, LineTotal
            // 300, quantity 3 and 1 returned gives 200. Zero-quantity lines contribute 0, which
            // avoids dividing by zero.
            decimal netRevenue = g.Sum(l => l.Quantity == 0 ? 0 : l.LineTotal * (l.Quantity - l.ReturnedQuantity) / l.Quantity);
            decimal netCost = g.Sum(l => (l.Quantity - l.ReturnedQuantity) * l.UnitCost);
            return new ProductStat(g.Key, g.First().ProductName, net, Money.Round(netRevenue), withProfit ? Money.Round(netRevenue - netCost) : 0);
        }).ToList();
        var allProducts = await db.Products.AsNoTracking().Where(p => p.IsActive).Select(p => new { p.Id, p.Name, p.Quantity, p.PurchasePrice }).ToListAsync();
        var soldById = topProducts.ToDictionary(x => x.ProductId);
        // Only active products are listed. Products never sold get zero stats, so they sort first,
        // ties ordered by name.
        var leastSold = allProducts.Select(p => soldById.TryGetValue(p.Id, out var s) ? s : new ProductStat(p.Id, p.Name, 0, 0, 0))
            .OrderBy(x => x.Quantity).ThenBy(x => x.Name).Take(10).ToList();

        // Sales without a user are grouped under "?". Returns are matched to a group by the UserId
        // of its first sale.
        var empStats = sales.GroupBy(x => x.User?.DisplayName ?? "?").Select(g => new EmployeeStat(g.Key, g.Count(), g.Sum(x => x.Total),
            g.Count(x => x.Status == SaleStatus.Cancelled), returns.Count(r => r.Sale?.UserId == g.First().UserId))).OrderByDescending(x => x.Revenue).ToList();

        // Purchase totals are loaded and then summed in memory.
        var purchaseSum = await db.Purchases.AsNoTracking().Where(p => p.Date >= period.From && p.Date < period.To).Select(p => p.Total).ToListAsync();
        return new SalesReport
        {
            Period = period,
            SalesCount = sales.Count(x => x.Status == SaleStatus.Completed),
            GrossSales = gross,
            Discounts = sales.Sum(x => x.DiscountTotal),
            Refunds = refunds,
            NetRevenue = net,
            CostOfGoods = withProfit ? cost : null,
            GrossProfit = withProfit ? net - cost : null,
            AverageTicket = sales.Count == 0 ? 0 : Money.Round(gross / sales.Count),
            Purchases = purchaseSum.Sum(),
            ReturnsCount = returns.Count(r => r.Sale?.CancelledAt != r.CreatedAt),
            CancellationsCount = sales.Count(x => x.Status == SaleStatus.Cancelled),
            StockValue = allProducts.Where(p => p.Quantity > 0).Sum(p => p.Quantity * p.PurchasePrice),
            Daily = daily, TopProducts = topProducts.OrderByDescending(x => x.Quantity).Take(10).ToList(), LeastSold = leastSold,
            Employees = empStats
        };
    }

    public async Task<Dashboard> DashboardAsync()
    {
        // Throws when no user is signed in.
        var cur = Session.Current ?? throw new PermissionDeniedException("Aucun utilisateur connecté.");
        bool full = cur.Has(Permission.Reports), canProfit = full && cur.Has(Permission.CostPrices);
        // Without Reports, every figure and the recent list cover only the current user's sales.
        int? userId = full ? null : cur.Id;
        var today = await BuildInternalAsync(ReportPeriod.For(PeriodKind.Today, Now), canProfit, userId);
        // Profit is computed only for today. The comparison periods need only revenue.
        var yesterday = await BuildInternalAsync(ReportPeriod.For(PeriodKind.Yesterday, Now), false, userId);
        // From six days before today up to the start of tomorrow: seven days including today.
        var week = await BuildInternalAsync(new ReportPeriod(Now.Date.AddDays(-6), Now.Date.AddDays(1), "7 jours"), false, userId);
        // Percent change rounded to one decimal, for example today 1500 against yesterday 1000
        // gives 50.0. It is null when yesterday's revenue is 0.
        decimal? change = yesterday.NetRevenue == 0 ? null : Math.Round((today.NetRevenue - yesterday.NetRevenue) / yesterday.NetRevenue * 100, 1);
        await using var db = await DbAsync();
        var q = db.Sales.AsNoTracking().Include(x => x.Lines).Where(x => x.Status == SaleStatus.Completed);
        if (userId.HasValue) q = q.Where(x => x.UserId == userId);
        // The five highest-Id completed sales, used as the most recent ones.
        var recent = await q.OrderByDescending(x => x.Id).Take(5).ToListAsync();
        return new Dashboard(today.NetRevenue, today.GrossProfit, change, today.SalesCount, !full, week.Daily, recent);
    }
}
