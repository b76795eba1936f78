using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security;
using Oblatix.ManicTime.Server.Helpers.Locking;
using Oblatix.ManicTime.Server.Modes;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
	public IUserSource CreateUserSource(string username, string? displayName = null, string? password = null, string? token = null, string? cookieSecret = null, string? lockSecret = null, string? passwordResetSecret = null)
	{
		return new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);
	}

	public async Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
	{
		return await UpdateDbUserAsync(serverUser, user => user.IsActive = false, cancellationToken);
	}

	public async Task<ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
	{
		var serverUser = await EnsureDbUserAsync(manicTimeUser, cancellationToken);

		return await UpdateDbUserAsync(serverUser, user => user.PasswordResetSecret = null, cancellationToken);
	}

	public async Task<ServerUser> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
	{
		var serverUser = await EnsureDbUserAsync(manicTimeUser, cancellationToken);

		return await UpdateDbUserAsync(serverUser, user => user.PasswordResetSecret = IdGenerator.NewId(IdGenerator.Medium).Value, cancellationToken);
	}

	public async Task<ServerUser> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
	{
		var serverUser = await EnsureDbUserAsync(manicTimeUser, cancellationToken);

		return await UpdateDbUserAsync(serverUser, user => user.PasswordResetSecret = null, cancellationToken);
	}

	public async Task ChangeUserEmailAsync(int userId, string? email, CancellationToken cancellationToken)
	{
		await UpdateDbUserAsync(userId, user => user.Email = email, cancellationToken);
	}

	public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default)
	{
		var limit = ModeHelper.GetLicenseUserLimitHard(Platform.Current.ModeManager.Mode);

		if (limit == null)
		{
			return true;
		}

		return await IsUserCountBelowLicenseLimitInternalAsync(limit.Value, cancellationToken);
	}

	public async Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken)
	{
		await UpdateDbUserAsync(userId, user =>
		{
			user.WasSendMailError = true;
			user.MailError = mailError;
		}, cancellationToken);
	}

	public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
	{
		var smallIds = IdGenerator.GetAllSmallIdsUpToCurrent(TimeSpan.FromDays(PasswordForgotSettings.PasswordResetLinkValidityTimeInDays));
		var mediumIds = IdGenerator.GetAllMediumIdsUpToCurrent(TimeSpan.FromDays(PasswordForgotSettings.PasswordResetLinkValidityTimeInDays));

		await Platform.Current.OnDatabaseContextAsync(async serverContext =>
		{
			var users = await serverContext.DataConnectionAdapter.Users
				.Where(su => su.PasswordResetSecret != null)
				.ToListAsync(cancellationToken);

			foreach (var user in users)
			{
				if (smallIds.Contains(user.PasswordResetSecret!) || mediumIds.Contains(user.PasswordResetSecret!))
				{
					user.PasswordResetSecret = null;
					await serverContext.DataConnectionAdapter.UpdateAsync(user, cancellationToken);
				}
			}
		});
	}

	[SupportedOSPlatform("windows")]
	private async Task UpdateNameFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
	{
		if(!OperatingSystem.IsWindows())
		{
			Debug.WriteLine($"{nameof(UpdateNameFromActiveDirectoryAsync)}: Got in Windows method but doesn't have any windows surrounding");
			return;
		}

		await NameFromActiveDirectoryHelper.UpdateUserNameFromActiveDiretoryAsync(user, cancellationToken);
	}

	private async Task RemoveAllUserReferencesAsync(int userId, CancellationToken cancellationToken)
	{
		await DeleteCustomWorkTimeSettingsAsync(userId, cancellationToken);
		await DeleteUserTimelinesAsync(userId, cancellationToken);
	}

	private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
	{
		await Platform.Current.OnDatabaseContextAsync(async db =>
		{
			await db.DataConnectionAdapter.CustomWorkTimeSettings.DeleteAsync(wts => wts.UserId == userId, cancellationToken);
		});
	}

	private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
	{
		await Platform.Current.OnDatabaseContextAsync(async db =>
		{
			var anyTimelines = await db.DataConnectionAdapter.Timelines.FirstOrDefaultAsync(ut => ut.UserId == userId, cancellationToken) != null;

			if (!anyTimelines)
			{
				return;
			}

			await db.DataConnectionAdapter.ExecuteAsync(
				"""
				DELETE FROM    `TimelineIntervals`
				WHERE          `TimelineId` IN (SELECT `TimelineId` FROM `Timelines` WHERE `UserId` = @UserId);
				""", cancellationToken,
				new Parameter<int>("UserId", userId));
			await db.DataConnectionAdapter.ExecuteAsync(
				"""
				DELETE FROM    `LeaveIntervalRevisions`
				WHERE          `LeaveIntervalRevisionId` IN (SELECT `ActiveLeaveIntervalRevisionId` FROM `Timelines` WHERE `UserId` = @UserId);
				""", cancellationToken,
				new Parameter<int>("UserId", userId));
			await db.DataConnectionAdapter.ExecuteAsync(
				"""
				DELETE FROM    `LeaveIntervalRevisions`
				WHERE          `LeaveIntervalId` IN (SELECT `LeaveIntervalId` FROM `LeaveIntervals`
													 WHERE `TimelineId` IN (SELECT `TimelineId` FROM `Timelines` WHERE `UserId` = @UserId));
				""", cancellationToken,
				new Parameter<int>("UserId", userId));
			await db.DataConnectionAdapter.ExecuteAsync(
				"""
				DELETE FROM    `LeaveIntervals`
				WHERE          `TimelineId` IN (SELECT `TimelineId` FROM `Timelines` WHERE `UserId` = @UserId);
				""", cancellationToken,
				new Parameter<int>("UserId", userId));
			await db.DataConnectionAdapter.ExecuteAsync(
				"""
				DELETE FROM    `Issues`
				WHERE          `TimelineId` IN (SELECT `TimelineId` FROM `Timelines` WHERE `UserId` = @UserId);
				""", cancellationToken,
				new Parameter<int>("UserId", userId));
			await db.DataConnectionAdapter.ExecuteAsync(
				"""
				DELETE FROM    `ActivityRevisions`
				WHERE          `ActivityRevisionId` IN (SELECT `ActiveActivityRevisionId` FROM `Timelines` WHERE `UserId` = @UserId);
				""", cancellationToken,
				new Parameter<int>("UserId", userId));
			await db.DataConnectionAdapter.ExecuteAsync(
				"""
				DELETE FROM    `ActivityRevisions`
				WHERE          `ActivityId` IN (SELECT `ActivityId` FROM `Activities`
												WHERE `TimelineId` IN (SELECT `TimelineId` FROM `Timelines` WHERE `UserId` = @UserId));
				""", cancellationToken,
				new Parameter<int>("UserId", userId));
			await db.DataConnectionAdapter.ExecuteAsync(
				"""
				DELETE FROM    `Activities`
				WHERE          `TimelineId` IN (SELECT `TimelineId` FROM `Timelines` WHERE `UserId` = @UserId);
				""", cancellationToken,
				new Parameter<int>("UserId", userId));
			await db.DataConnectionAdapter.ExecuteAsync(
				"""
				DELETE FROM    `Timelines`
				WHERE          `UserId` = @UserId;
				""", cancellationToken,
				new Parameter<int>("UserId", userId));

			Debug.WriteLine("Deleted user references");
		}, forceNonReadOnlyContext: true);
	}
}
