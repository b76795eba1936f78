/*
 * No-op context returned when command logging is off, so callers can use and dispose it without
 * checking.
 */
using System;

namespace Oblatix.ManicTime.Server.Database.Logging
{
    public class NullDatabaseCommandLogContext : IDatabaseCommandLogContext
    {
        public void Dispose()
        {
        }

        public void SetRowsAffected(int rowsAffected)
        {
        }

        public void SetError(Exception error)
        {
        }
    }
}
