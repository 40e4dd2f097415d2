/*
 * Redeems a login token: a guarded update marks it used, then a second read returns it with its
 * User.
 */
using DataLayer.Interfaces;
using Microsoft.EntityFrameworkCore;
using Models;

namespace DataLayer.Services;

public class PreAuthTokenRepository(OnlineEducationContext context) : CrudRepository<PreAuthToken>(context), IPreAuthTokenRepository
{
    public async Task<PreAuthToken?> RedeemAsync(string token)
    {
        var now = DateTime.UtcNow;

        // One statement marks it used, so two requests can't both redeem it.
        var redeemed = await Set
            .Where(t => t.Token == token && t.UsedAt == null && t.ExpiresAt > now)
            .ExecuteUpdateAsync(s => s.SetProperty(t => t.UsedAt, now));
        // Zero rows means the token is unknown, already used or expired at now.
        if (redeemed == 0) return null;

        // The row exists after the update, so FirstAsync finds it.
        return await Set.AsNoTracking().Include(t => t.User).FirstAsync(t => t.Token == token);
    }
}
