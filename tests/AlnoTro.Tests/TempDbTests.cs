using DatabaseCore;
using Xunit;

namespace AlnoTro.Tests;

/// <summary>
/// A database made by DBManager.InitDB in a fresh temp folder before each test, named DbName,
/// and closed and removed after it.
/// </summary>
public abstract class TempDbTests : IAsyncLifetime
{
    protected readonly string _dir = Path.Combine(Path.GetTempPath(), "alnotro-" + Guid.NewGuid().ToString("N"));
    protected DBManager _db;

    protected virtual string DbName => "t.db";

    public virtual async Task InitializeAsync()
    {
        _db = new DBManager { ExportDir = _dir };
        Assert.True(await _db.InitDB(DbName, true), string.Join("\n", _db.ErrorMessages));
    }

    public async Task DisposeAsync()
    {
        await _db.CloseDB();
        try { Directory.Delete(_dir, true); } catch { }
    }
}
