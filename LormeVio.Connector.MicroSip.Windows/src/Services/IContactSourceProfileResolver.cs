/*
 * Looks up contact-source profiles, either as the full effective list or as a single profile by
 * id, with null when no profile has that id.
 */
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface IContactSourceProfileResolver
{
    Task<IReadOnlyList<ContactSourceProfile>> GetEffectiveProfilesAsync(CancellationToken cancellationToken);
    Task<ContactSourceProfile?> GetByIdAsync(string profileId, CancellationToken cancellationToken);
}
