using System.Threading.Tasks;

namespace drarenix.Tools.Addons;

// Platform-agnostic persistence contract for add-on state.
public interface IAddonStore
{
    /// <summary>
    /// Returns null when nothing has been saved.
    /// </summary>
    Task<AddonAccountState?> LoadAsync();
    Task SaveAsync(AddonAccountState state);
    Task ClearAsync();
}
