/*
 * Shared enums for firewall decisions and alert types, plus a contract for refreshing.
 */
namespace Belvozo;

public enum FirewallState { Ask, Allowed, Blocked }
public enum AlertKind { NewApp, FirstConnect, Blocked, Allowed, NewDevice, Info }

public interface IRefreshable
{
    void Refresh();
}
