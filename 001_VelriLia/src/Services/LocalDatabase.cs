using SQLite;

namespace VelriLia.Services;

/// <summary>Opens a SQLite database file, creating its folder; callers share the file through
/// sqlite-net's connection pool, so a busy writer is waited for instead of failing.</summary>
public static class LocalDatabase
{
    public static SQLiteAsyncConnection Open(string path,
        SQLiteOpenFlags flags = SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var db = new SQLiteAsyncConnection(path, flags);
        db.GetConnection().BusyTimeout = TimeSpan.FromSeconds(10);
        return db;
    }
}
