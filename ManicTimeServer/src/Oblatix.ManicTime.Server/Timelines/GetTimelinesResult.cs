using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Timelines;

/// <summary>Timelines with their environments and their owners by user id.</summary>
public record GetTimelinesResult(Timeline[] Timelines, TimelineEnvironment[] TimelineEnvironments, IReadOnlyDictionary<int, ServerUser> Users);
