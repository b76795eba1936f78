using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Oblatix.ManicTime.Server.ClientStates;

/// <summary>What a desktop client last told of itself: its device and the stopwatch running there (null when none), at <see cref="UpdatedUtcTime"/>.</summary>
public record ClientState(int UserId, SystemEnvironment Environment, StopwatchStateResource? StopwatchState, DateTime UpdatedUtcTime);
