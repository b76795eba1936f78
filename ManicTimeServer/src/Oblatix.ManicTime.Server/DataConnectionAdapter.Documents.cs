/*
 * Adds the document store's records to the connection as a queryable table.
 */
using LinqToDB;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server;

public partial class DataConnectionAdapter
{
	public ITable<DocumentRecord> Documents => this.GetTable<DocumentRecord>();
}
