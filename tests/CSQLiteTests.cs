/*
 * Checks CSQLite against a real userdata file: one test builds it with a plain SqliteConnection
 * and reads the licence back through GetComando, the other points it at a missing path.
 */
using BuscarActualizacion.BasesDatos;
using Microsoft.Data.Sqlite;

namespace Tests;

public class CSQLiteTests
{
    [Fact]
    public void LeeLaLicenciaDeUserdata()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "userdata");
        // The fixture is written and closed before CSQLite opens it.
        using (SqliteConnection con = new("Data Source=" + path))
        {
            con.Open();
            using SqliteCommand crear = con.CreateCommand();
            crear.CommandText = "CREATE TABLE contadores (idx INTEGER, num_licencia TEXT); INSERT INTO contadores VALUES ($idx, $licencia)";
            crear.Parameters.AddWithValue("$idx", 1);
            crear.Parameters.AddWithValue("$licencia", "ABCDEFGH12");
            crear.ExecuteNonQuery();
        }

        // As App.GetLicencia reads it.
        using CSQLite sql = new(path);
        using var cmd = sql.GetComando();
        cmd.CommandText = "SELECT num_licencia FROM contadores WHERE idx = 1";

        Assert.Equal("ABCDEFGH12", (string)cmd.ExecuteScalar()!);
    }

    [Fact]
    public void UserdataQueNoExisteFallaSinCrearlo()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "userdata");

        using CSQLite sql = new(path);
        // ReadOnly mode does not create a missing database, so opening fails and GetComando
        // reports it as an Exception whose message starts with [SQLite].
        Exception ex = Assert.Throws<Exception>(() => sql.GetComando());

        Assert.StartsWith("[SQLite]", ex.Message);
        Assert.False(File.Exists(path));
    }
}
