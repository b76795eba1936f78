/*
 * Pairs a user id with an environment id as an immutable value.
 */
namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;

public record UserEnvironment(int UserId, string EnvironmentId);
