/*
 * Open returns a SQLite connection for the storage code to use.
 */
using Microsoft.Data.Sqlite;

namespace DorteRia.Core.Storage;

public interface ISqliteConnectionFactory
{
    SqliteConnection Open();
}
