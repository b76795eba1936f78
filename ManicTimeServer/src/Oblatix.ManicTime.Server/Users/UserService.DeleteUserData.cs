/*
 * Part of UserService that creates user source objects, checks the user count against the license
 * limit, and deletes a user's stored rows. DeleteUserTimelinesAsync runs a fixed series of DELETE
 * statements inside one database context callback. It removes child tables before Timelines,
 * because every subquery finds the user's rows by going through Timelines. If Timelines were
 * deleted earlier, the later statements would match nothing.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security;
using LinqToDB;
using LinqToDB.Async;
using Oblatix.ManicTime.Server.Modes;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
	/// <summary>
	/// Passes every argument straight to ManicTimeUser; optional values the caller leaves out are
	/// passed as null.
	/// </summary>
	public IUserSource CreateUserSource(string username, string? displayName = null, string? password = null, string? token = null, string? cookieSecret = null, string? lockSecret = null, string? passwordResetSecret = null)
	{
		return new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);
	}

	public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default)
	{
		var limit = ModeHelper.GetLicenseUserLimitHard(Platform.Current.ModeManager.Mode);

		// A null hard limit for the current mode means there is no cap, so the check passes
		// without counting users.
		if (limit == null)
		{
			return true;
		}

		return await IsUserCountBelowLicenseLimitInternalAsync(limit.Value, cancellationToken);
	}

	private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
	{
		await Platform.Current.OnDatabaseContextAsync(async db =>
		{
			// Removes every settings row whose UserId matches; if no rows match, nothing is
			// changed.
			await db.DataConnectionAdapter.CustomWorkTimeSettings.DeleteAsync(wts => wts.UserId == userId, cancellationToken);
		});
	}

	private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
	{
		// forceNonReadOnlyContext is set to true because every statement in this callback writes.
		await Platform.Current.OnDatabaseContextAsync(async db =>
		{
			var anyTimelines = await db.DataConnectionAdapter.Timelines.FirstOrDefaultAsync(ut => ut.UserId == userId, cancellationToken) != null;

			// If the user has no timelines, all nine DELETE statements are skipped.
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
			// Revisions referenced by a timeline's ActiveLeaveIntervalRevisionId go first, then
			// those tied to the timelines' leave intervals. Both run before LeaveIntervals is
			// emptied, because the second subquery reads LeaveIntervals.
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
			// Follows the same order as the leave revisions: active revisions, then revisions
			// found through Activities, and Activities itself after both.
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
			// Timelines is deleted last because each earlier subquery finds this user's rows
			// through it.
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
