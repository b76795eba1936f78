/*
 * Registers one shared CategoryDatabase as ICategoryDatabase, and a DefaultCategoriesSaver for
 * each lifetime scope.
 */
using Autofac;
using Oblatix.ManicTime.Shared.Categories;

namespace Oblatix.ManicTime.Server.Categories;

public class CategoriesModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<CategoryDatabase>().As<ICategoryDatabase>().SingleInstance();
		builder.RegisterType<DefaultCategoriesSaver>().InstancePerLifetimeScope();
	}
}
