/*
 * Client information queries beyond the shared CRUD methods: active rows, lookup by code or
 * domain, subscriptions ending within a day window or already ended, a tier filter, and uniqueness
 * checks for code and domain.
 */
using Microsoft.EntityFrameworkCore;
using Models;

namespace DataLayer.Services;

public class ClientInformationRepository(OnlineEducationContext context) : CrudRepository<ClientInformation>(context)
{
    public async Task<IEnumerable<ClientInformation>> GetActiveClientInformationsAsync() =>
        await Set.AsNoTracking().Where(c => c.IsActive).ToListAsync();

    /// <summary>
    /// Code matches ignore case by upper-casing both sides; domains match exactly.
    /// </summary>
    public async Task<ClientInformation?> GetByCodeAsync(string code) =>
        await Set.AsNoTracking().FirstOrDefaultAsync(c => c.ClientInformationCode!.ToUpper() == code.ToUpper());

    public async Task<ClientInformation?> GetByDomainAsync(string domain) =>
        await Set.AsNoTracking().FirstOrDefaultAsync(c => c.Domain == domain);

    public async Task<IEnumerable<ClientInformation>> GetExpiringSubscriptionsAsync(int days)
    {
        var now = DateTime.UtcNow;
        // The window runs from now to now plus days, with both ends included; days 30 finds end
        // dates in the next 30 days, and a negative count finds nothing.
        var until = now.AddDays(days);
        return await Set.AsNoTracking()
            .Where(c => c.SubscriptionEndDate >= now && c.SubscriptionEndDate <= until)
            .ToListAsync();
    }

    public async Task<IEnumerable<ClientInformation>> GetExpiredClientInformationsAsync()
    {
        var now = DateTime.UtcNow;
        return await Set.AsNoTracking().Where(c => c.SubscriptionEndDate < now).ToListAsync();
    }

    public async Task<IEnumerable<ClientInformation>> GetBySubscriptionTierAsync(string tier) =>
        await Set.AsNoTracking().Where(c => c.SubscriptionTier == tier).ToListAsync();

    /// <summary>
    /// excludeId leaves that row out of the check; when it is null, every row counts.
    /// </summary>
    public Task<bool> ClientInformationCodeExistsAsync(string code, Guid? excludeId = null) =>
        Set.AnyAsync(c => c.ClientInformationCode!.ToUpper() == code.ToUpper() && c.Id != excludeId);

    public Task<bool> DomainExistsAsync(string domain, Guid? excludeId = null) =>
        Set.AnyAsync(c => c.Domain == domain && c.Id != excludeId);
}
