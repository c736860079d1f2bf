/*
 * Persistence contract for one install token string: load (nullable), save and clear.
 */
using System.Threading.Tasks;

namespace drarenix.Tools;

public interface IInstallTokenStore
{
    Task<string?> LoadAsync();
    Task SaveAsync(string token);
    Task ClearAsync();
}
