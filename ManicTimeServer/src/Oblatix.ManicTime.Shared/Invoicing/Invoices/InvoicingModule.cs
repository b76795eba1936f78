/*
 * Registers one shared InvoiceDatabase, resolvable both as itself and as an IDocumentDatabase.
 */
using Autofac;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Shared.Invoicing.Invoices;

public class InvoicingModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<InvoiceDatabase>()
			.As<IDocumentDatabase>()
			.AsSelf()
			.SingleInstance();
	}
}
