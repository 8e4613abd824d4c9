namespace BuscarActualizacion.BasesDatos
{
    using Microsoft.Data.Sqlite;

    /// <summary>
    /// Conexión a la base de datos de Aire (userdata): solo lectura, sin crear el archivo
    /// </summary>
    internal class CSQLite : BatchSQL.BasesDatos.CMotorBD
    {
        public CSQLite(string path)
        {
            strConn = new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = SqliteOpenMode.ReadOnly,
                Password = global::BasesDatos.CMotorBD.GetPassSQL()
            }.ToString();
        }
    }
}
