using SQLite;

namespace MeltaNor
{
    /// <summary>
    /// Implemented by the platform head: opens the app's SQLite file.
    /// </summary>
    public interface IDatabaseConnection
    {
        SQLiteConnection DbConnection();
    }
}
