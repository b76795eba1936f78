using System.ComponentModel.DataAnnotations;

namespace Oblatix.ManicTime.Server.ClientSettings;

/// <summary>Checks a client settings DTO against its data annotations.</summary>
public static class DtoValidator
{
	/// <summary>Throws <see cref="ValidationException"/> when a property of <paramref name="dto"/> breaks its annotations.</summary>
	public static void Validate(object dto)
	{
		// validateAllProperties makes every annotation count; without it only [Required] is
		// checked. Properties holding nested objects are not walked into.
		Validator.ValidateObject(dto, new ValidationContext(dto), validateAllProperties: true);
	}
}
