using System.Globalization;
using Microsoft.AspNetCore.Mvc.ModelBinding.Validation;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Server.WorkFreeDays.Models;

/// <summary>A work-free day as the web UI saves it: the date comes as text and is read when the controller takes it (FormatException when it is no date).</summary>
public class SaveWorkFreeDayDto
{
	[JsonProperty("date")]
	public string DateText { get; set; } = "";

	/// <summary>
	/// Parsed again on every read and never bound or validated. Only the text travels as JSON.
	/// </summary>
	[JsonIgnore, ValidateNever]
	public DateTime Date => DateTime.Parse(DateText, CultureInfo.InvariantCulture);

	public string Name { get; set; } = "";
}
