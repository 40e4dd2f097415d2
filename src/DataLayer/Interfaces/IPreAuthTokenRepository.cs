using Models;

namespace DataLayer.Interfaces;

public interface IPreAuthTokenRepository : ICrudRepository<PreAuthToken>
{
    /// <summary>Marks the token used and returns it with its User, once; null when unknown, used or expired.</summary>
    Task<PreAuthToken?> RedeemAsync(string token);
}
