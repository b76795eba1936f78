using Autofac;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Logging;

/// <summary>
/// Loggers for the services of the first container (startup services and other single instances), which are made before
/// the web host adds its own logging, filtered as the web host's and written to the application log.
/// </summary>
public class LoggingModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		// Categories starting with "Microsoft" are logged only from Warning up; all other
		// categories are logged at every level.
		builder.Register(_ => LoggerFactory.Create(a => a.AddFilter("Microsoft", LogLevel.Warning).AddProvider(new ApplicationLogLoggerProvider()))).As<ILoggerFactory>().SingleInstance();
		// One Logger<T> is made per T and shared, all of them using the single factory above.
		builder.RegisterGeneric(typeof(Logger<>)).As(typeof(ILogger<>)).SingleInstance();
	}
}
