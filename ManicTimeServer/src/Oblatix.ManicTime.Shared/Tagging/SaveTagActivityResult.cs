using Oblatix.ManicTime.Shared.Reporting.ActivityReport;

namespace Oblatix.ManicTime.Shared.Tagging;

/// <summary>The activities of the range that was read for tagging, as they are after it.</summary>
public record SaveTagActivityResult(ActivitiesBatch ActivitiesAfterUpdate);
