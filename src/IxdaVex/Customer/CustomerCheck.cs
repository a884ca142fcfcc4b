/*
 * Pairs an Id, Name and optional Action with a cancellable async Collect delegate that yields a
 * Collection.
 */
using MachineCare.Core;

namespace IxdaVex.Customer;

public sealed record CustomerCheck(
    string Id, string Name, string? Action,
    Func<CancellationToken, Task<Collection>> Collect);
