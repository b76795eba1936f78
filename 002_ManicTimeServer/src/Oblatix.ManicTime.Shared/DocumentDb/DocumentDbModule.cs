using Autofac;

namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>The document store; every <see cref="IDocumentDatabase"/> is configured once the container is built.</summary>
public class DocumentDbModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<DocumentDatabaseWithCachingFactory>().SingleInstance();
		builder.RegisterBuildCallback(a =>
		{
			foreach (var documentDatabase in a.Resolve<IEnumerable<IDocumentDatabase>>())
			{
				documentDatabase.Configure();
			}
		});
	}
}
