/*
 * Copies a server user's id and display name into the owner form that the timeline resources
 * embed.
 */
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Resources.V3;

/// <summary>The owner of a timeline.</summary>
public class V3UserResource
{
	public int UserId { get; set; }

	public string? DisplayName { get; set; }

	public static V3UserResource Create(ServerUser user)
	{
		return new V3UserResource { UserId = user.UserId, DisplayName = user.DisplayName };
	}
}
