namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.DayView;

/// <summary>A user whose tags the signed-in user may edit.</summary>
public record ChooseUserForTaggingViewModel(string Username, string DisplayName, string UserId);
