/*
 * Filter for leave lookups: optional user ids (null means any) and an inclusive date range.
 */
using System;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence
{
    public record LeaveQuery(int[]? UserIds, DateOnly From, DateOnly To)
    {
    }
}
