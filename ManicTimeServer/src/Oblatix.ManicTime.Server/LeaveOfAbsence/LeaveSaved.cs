/*
 * Describes one saved leave as its state before and after the save; either side may be missing,
 * but not both.
 */
using System;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence
{
    public class LeaveSaved
    {
        /// <summary>
        /// Prefers the id from before the save and falls back to the saved result.
        /// </summary>
        public int Id => LeaveBeforeSave?.Id ?? LeaveAfterSave!.Id;

        public Leave? LeaveBeforeSave { get; }
        public Leave? LeaveAfterSave { get; }

        public LeaveSaved(Leave? leaveBeforeSave, Leave? leaveAfterSave)
        {
            if (leaveBeforeSave == null && leaveAfterSave == null)
                throw new ArgumentNullException(nameof(leaveAfterSave));
            LeaveBeforeSave = leaveBeforeSave;
            LeaveAfterSave = leaveAfterSave;
        }
    }
}
