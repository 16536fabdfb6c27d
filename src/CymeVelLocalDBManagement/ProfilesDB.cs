/*
 * Opens or creates a SQLite profiles file, makes sure its two tables exist with plain SQL, then
 * wraps the same file in an Entity Framework ObjectContext built from embedded model resources.
 * The static constructor registers the SQLite provider once per AppDomain, before any instance
 * builds its context.
 */
using System;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.EntityClient;
using System.Data.SQLite;
using System.Data.SQLite.EF6;

namespace CymeVelLocalDBManagement
{
  public class ProfilesDB
  {
    /// <summary>
    /// One Users row per login, plus UserSidSettings rows linking a login to a sid; IF NOT EXISTS
    /// lets every construction rerun this on an existing file.
    /// </summary>
    private const string Schema =
      "CREATE TABLE IF NOT EXISTS Users (Login nvarchar PRIMARY KEY NOT NULL, Password nvarchar NOT NULL, " +
      "PasswordType int NOT NULL, AutoLogService bit NOT NULL);" +
      "CREATE TABLE IF NOT EXISTS UserSidSettings (Id integer PRIMARY KEY AUTOINCREMENT NOT NULL, " +
      "UserLogin nvarchar NOT NULL REFERENCES Users (Login) ON DELETE CASCADE, Sid nvarchar NOT NULL, AutoLogGui bit NOT NULL);";

    static ProfilesDB()
    {
      DbConfiguration.SetConfiguration(new ProfilesDbConfiguration());
    }

    public ProfilesDB(string path)
    {
      // SQLite enforces foreign keys only when a connection enables them, so this flag is what
      // makes ON DELETE CASCADE work, for the entity connection too.
      var connectionString = new SQLiteConnectionStringBuilder { DataSource = path, ForeignKeys = true }.ToString();
      using (var connection = new SQLiteConnection(connectionString))
      using (var command = connection.CreateCommand())
      {
        connection.Open();
        command.CommandText = Schema;
        command.ExecuteNonQuery();
      }
      // The provider name must match the one registered in ProfilesDbConfiguration.
      ProfilesEntities = new ProfilesEntities(new EntityConnectionStringBuilder
      {
        Metadata = "res://*/Profiles.csdl|res://*/Profiles.ssdl|res://*/Profiles.msl",
        Provider = "System.Data.SQLite.EF6",
        ProviderConnectionString = connectionString
      }.ToString());
    }

    public ProfilesEntities ProfilesEntities { get; private set; }

    private sealed class ProfilesDbConfiguration : DbConfiguration
    {
      public ProfilesDbConfiguration()
      {
        SetProviderFactory("System.Data.SQLite.EF6", SQLiteProviderFactory.Instance);
        SetProviderServices("System.Data.SQLite.EF6",
          (DbProviderServices)((IServiceProvider)SQLiteProviderFactory.Instance).GetService(typeof(DbProviderServices)));
      }
    }
  }
}
