/*
 * Maps a timeline change log entry to and from its API form: CreateChange validates an uploaded
 * change, and Create describes a stored one.
 */
using System.ComponentModel.DataAnnotations;
using Oblatix.ManicTime.Shared.Databases.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Server.Resources.V3;

/// <summary>A change of a timeline's change log; <see cref="ChangeId"/> is the server's (ignored in uploads).</summary>
public class V3ChangeResource
{
	public string? ChangeId { get; set; }

	/// <summary>"Create", "Update" or "Delete".</summary>
	public string? ChangeType { get; set; }

	public string? EntityType { get; set; }

	public string? EntityId { get; set; }

	public EntityValues? Values { get; set; }

	public Change CreateChange()
	{
		// Parsing ignores case, and IsDefined also rejects numeric strings such as "99" that
		// Enum.TryParse accepts for values outside the enum.
		if (!Enum.TryParse(ChangeType, true, out Shared.Timelines.ChangeLogs.ChangeType changeType) || !Enum.IsDefined(changeType))
		{
			throw new ValidationException($"Invalid change type '{ChangeType}'.");
		}

		if (string.IsNullOrEmpty(EntityType) || string.IsNullOrEmpty(EntityId))
		{
			throw new ValidationException("A change needs an entity type and an entity id.");
		}

		// The uploaded ChangeId is not passed on; the change is built with a null id.
		return new Change(null, changeType, EntityType, EntityId, Values);
	}

	public static V3ChangeResource Create(Change change)
	{
		return new V3ChangeResource
		{
			ChangeId = change.ChangeId?.Format(),
			ChangeType = change.ChangeType.ToString(),
			EntityType = change.EntityType,
			EntityId = change.EntityId,
			Values = change.Values
		};
	}
}
