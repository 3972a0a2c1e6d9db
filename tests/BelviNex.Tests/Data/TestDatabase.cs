using BelviNex.Core.Logic;
using BelviNex.Data.Infrastructure;

namespace BelviNex.Tests.Data;

/// <summary>A fresh SQLite file in a temporary folder, deleted at the end of the test.</summary>
public sealed class TestDatabase : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("belvinex-db-").FullName;
    public SqliteDatabase Db { get; }
    public IClock Clock { get; } = new SystemClock();

    public TestDatabase() => Db = new SqliteDatabase(new DatabaseOptions { Path = Path.Combine(Folder, "test.db") });

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, true);
    }
}
