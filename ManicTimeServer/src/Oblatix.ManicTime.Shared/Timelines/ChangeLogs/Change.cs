using Oblatix.ManicTime.Shared.Databases.Timelines;

namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>
/// One entry of a timeline's change log: an entity (an activity, a group, ...) of <see cref="EntityType"/> with
/// <see cref="EntityId"/> is created, updated (the given values replace the ones of that name) or deleted.
/// <see cref="ChangeId"/> is given by the server when it stores the change, growing along the log; null before.
/// </summary>
public record Change(RandomSequence? ChangeId, ChangeType ChangeType, string EntityType, string EntityId, EntityValues? Values);
