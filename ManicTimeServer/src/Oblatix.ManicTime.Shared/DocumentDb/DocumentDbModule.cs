using Autofac;

namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>
/// The document database; when the container is built, its schema is brought up to date and every registered
/// <see cref="IDocumentDatabase"/> is configured, so all are ready before the startup services and requests use them.
/// </summary>
public class DocumentDbModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<DocumentDatabase>().AsSelf().SingleInstance();
		builder.RegisterType<DocumentDatabaseWithCachingFactory>().AsSelf().SingleInstance();

		builder.RegisterBuildCallback(scope =>
		{
			// Blocks until the schema upgrade ends; a failure here fails the container build.
			scope.Resolve<DocumentDatabase>().InitializeAsync(CancellationToken.None).GetAwaiter().GetResult();
			// Each store registers its document types here, so later reads and writes find a
			// configuration.
			foreach (var documentDatabase in scope.Resolve<IEnumerable<IDocumentDatabase>>())
			{
				documentDatabase.Configure();
			}
		});
	}
}
