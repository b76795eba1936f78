/*
 * Name and value of one command parameter, as recorded in a log entry.
 */
namespace Oblatix.ManicTime.Server.Database.Logging
{
    public class DatabaseCommandLogEntryParameter
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }
}
