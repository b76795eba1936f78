namespace Oblatix.ManicTime.Server.WorkFreeDays.Models;

/// <summary>The countries the holiday web API has public holidays for, and the one chosen in the settings (null when none).</summary>
public record WorkFreeDaysCountryViewModel(WorkFreeDaysCountry[] Countries, WorkFreeDaysCountry? SelectedCountry);
