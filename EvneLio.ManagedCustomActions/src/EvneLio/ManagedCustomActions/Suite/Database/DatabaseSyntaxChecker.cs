/*
 * Validates connection data before database work. Each check runs inside a StackTracer scope and
 * throws ValidationException with an installer text id on bad input. It records a true return
 * value only when the input passes.
 */
using EvneLio.ManagedCustomActions.SuiteExtension;
using EvneLio.Utilities;

namespace EvneLio.ManagedCustomActions.Suite.Database
{
	public class DatabaseSyntaxChecker
	{
		protected ILogger Logger { get; }

		public DatabaseSyntaxChecker(ILogger logger)
		{
			Logger = logger;
		}

		public void CheckCatalogSyntax(ConnectionData connectionData)
		{
			using (IStackTracer tracer = new StackTracer(Logger, "catalog: " + connectionData.Catalog))
			{
				if (string.IsNullOrWhiteSpace(connectionData.Catalog))
				{
					throw new ValidationException(InstallerTextId.IDS_ERROR_EMPTYCATALOGNAME);
				}
				else
				{
					// Rejected characters are pipe, apostrophe, asterisk, question mark, closing
					// bracket, tab, carriage return, line feed, bell and backspace. For example,
					// "Share'Scan" fails at the apostrophe.
					var invalidChars = "|'*?]\t\r\n\u0007\u0008".ToCharArray();

					if (connectionData.Catalog.IndexOfAny(invalidChars) >= 0)
						throw new ValidationException(InstallerTextId.IDS_ERROR_INVALIDCATALOGNAME);
				}

				tracer.ReturnValue<bool>(true);
			}
		}

		public void CheckSqlServerName(ConnectionData connectionData)
		{
			using (IStackTracer tracer = new StackTracer(Logger, "serverHost: " + connectionData.ServerHost))
			{
				// Only blank or whitespace-only hosts are rejected; the host's format is not
				// checked.
				if (string.IsNullOrWhiteSpace(connectionData.ServerHost))
					throw new ValidationException(InstallerTextId.IDS_ERROR_EMPTYHOST);

				tracer.ReturnValue<bool>(true);
			}
		}
	}
}
