namespace Oblatix.ManicTime.Shared.Timelines;

public interface ITimelineService
{
	Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken = default);
}
