/*
 * Maps leave records between the stored document shape and the Leave model, carrying the dates as
 * text and the timestamp as its formatted string.
 */
using System;
using System.Globalization;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

public class LeaveDto
{
    public int Id { get; set; }

    public int UserId { get; set; }

    public int LeaveTypeId { get; set; }

    /// <summary>
    /// From and To hold dates as invariant "yyyy-MM-dd" text, written by Create and read back by
    /// CreateLeave.
    /// </summary>
    public string From { get; set; }

    public string To { get; set; }

    public string? Timestamp { get; set; }

    public DateTime UpdatedUtcTime { get; set; }

    public Leave CreateLeave()
    {
        // ParseExact throws FormatException when From or To is not exactly in that format.
        return new (Id, UserId, LeaveTypeId, DateOnly.ParseExact(From, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None), DateOnly.ParseExact(To, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None), RandomSequence.Parse(Timestamp), UpdatedUtcTime);
    }

    public static LeaveDto Create(Leave leave)
    {
        return new ()
        {
            Id = leave.Id, UserId = leave.UserId, LeaveTypeId = leave.LeaveTypeId, From = leave.From.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), To = leave.To.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), Timestamp = leave.Timestamp?.Format(), UpdatedUtcTime = leave.UpdatedUtcTime
        };
    }
}
