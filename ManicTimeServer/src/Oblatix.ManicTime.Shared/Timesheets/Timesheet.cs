using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.Timesheets;

/// <summary>A timesheet a user saved: its owner and the report's settings as the web UI sent them.</summary>
public class Timesheet
{
	public int Id { get; set; }

	public int OwnerId { get; set; }

	/// <summary>The settings (name, columns, totals, ...) the web UI keeps with it.</summary>
	[JsonExtensionData]
	public IDictionary<string, JToken> Settings { get; set; } = new Dictionary<string, JToken>();

	public Timesheet WithOwnerId(int ownerId)
	{
		// Settings is shared, not copied, so changing one timesheet's settings changes the other's
		// too.
		return new Timesheet { Id = Id, OwnerId = ownerId, Settings = Settings };
	}
}
