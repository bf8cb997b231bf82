/*
 * Exposes the caller's user id (null when unknown) and admin flag.
 */
namespace Dravidor.Messaging.Abstractions;

public interface IMessagingCurrentUser
{
    int? UserId { get; }
    bool IsAdmin { get; }
}
