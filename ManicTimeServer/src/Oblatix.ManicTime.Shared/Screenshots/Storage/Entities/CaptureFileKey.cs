namespace Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;

/// <summary>What identifies a screenshot: when it was taken and its size.</summary>
public record CaptureFileKey(DateTimeOffset Time, int? Width, int? Height)
{
	/// <summary>The clock time it was taken at, on its computer.</summary>
	public DateTime LocalTime() => Time.DateTime;
}
