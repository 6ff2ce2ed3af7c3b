/*
 * Lists the account states the app tells apart, from signed out through to device limit.
 */
namespace Belvozo.Services.Account;
public enum AccountState { SignedOut, Active, NeedsSubscription, DeviceLimit }
