/*
 * Exposes a generated user id and a generated username as read-only strings.
 */
namespace ValsaNia.Contracts.Features.ErrorHandling;

public interface IUserIdentityService
{
    string GeneratedUserId { get; }
    string GeneratedUsername { get; }
}
