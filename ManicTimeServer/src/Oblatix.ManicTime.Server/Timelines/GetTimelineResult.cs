using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Timelines;

/// <summary>A timeline with its owner and environment, and whether changes of it are being stored right now.</summary>
public record GetTimelineResult(Timeline Timeline, ServerUser Owner, TimelineEnvironment? TimelineEnvironment, bool IsUpdating);
