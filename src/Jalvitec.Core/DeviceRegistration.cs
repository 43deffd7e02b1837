/*
 * Holds a registered device's identifier and its subscription URL.
 */
namespace Jalvitec.Core;

public sealed record DeviceRegistration(string Id, string SubscriptionUrl);
