namespace BatchSQL.BasesDatos
{
    using System.Runtime.CompilerServices;
    using Microsoft.Data.Sqlite;

    /// <summary>
    /// Clase para la conexión
    /// </summary>
    abstract internal class CMotorBD : IDisposable
    {
        #region CLASS VAR

        // Cadena de conexión de la conexión
        protected string strConn = "";
        // Variable de conexión
        protected SqliteConnection? conDB;
        // Bool de cerrado de conexión
        private bool cerrado;

        #endregion

        #region DTOR

        // Metodo de cierre de la conexión
        protected virtual void Dispose(bool disposing)
        {
            /* if the instance isn't disposed */
            if (!this.cerrado)
            {
                // With disposing false the connection is left untouched.
                if (disposing)
                {
                    // Desconectar la conexión
                    this.Desconectar();
                }
            }
            // Set even on repeated calls, so later Dispose calls skip Desconectar.
            this.cerrado = true;
        }

        // Dispose de la clase
        public void Dispose()
        {
            // Dispose
            this.Dispose(true);
            // GC suppress finalize **
            GC.SuppressFinalize(this);
        }

        #endregion

        #region CLASS FUNCTIONS

        // Metodo para conectar
        private void Conectar()
        {

            // Si la conexión anterior sigue abierta, cerrarla
            if (conDB != null)
                Desconectar();

            // Intenta conectar a la base de datos 10 veces para evitar fallos de conexión concurrente
            for (byte i = 0; i < 10; i++)
            {
                // Inicializar la conexión
                conDB = new SqliteConnection(strConn);
                // A failed Open disposes that attempt's connection before the next one, so only
                // one connection object is ever held.
                try
                {
                    // Intenta abrir la conexión
                    conDB.Open();
                    return;
                }
                catch (Exception ex)
                {
                    // Cerrar la conexión
                    Desconectar();

                    //  Si es el último intento levanta una excepción de todas formas.
                    if (i == 9)
                        throw new Exception("[SQLite] " + ex.Message);
                    // Ten attempts give nine waits of 400 ms, about 3.6 s before the last error is
                    // thrown.
                    Thread.Sleep(400);
                }
            }
            // The tenth attempt always returns or throws, so this is reached only if the attempt
            // count changes.
            throw new TimeoutException();
        }

        // Metodo para desconectar
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected void Desconectar()
        {
            // Synchronized locks the instance, so a second concurrent caller sees null here and
            // does not dispose twice.
            if (conDB == null)
                return;
            // The field is cleared even if Dispose throws, so GetComando reconnects on the next
            // call.
            try {
                // Cerrar la conexión y liberar memoria
                conDB.Dispose();
            } finally {
                // En cualquier caso poner a null
                conDB = null;
            }
        }

        // Función que devuelve un comando
        public SqliteCommand GetComando()
        {
            // Si la conexión no existe
            if (conDB == null)
                Conectar();

            // Crear instancia del comando
            SqliteCommand? resultado = conDB?.CreateCommand();

            // Si no se pudo crear el comando lanzar una excepción
            // Discard
            _ = resultado ?? throw new Exception("CreateCommand null");

            // Devolver el comando guardado en resultado
            return resultado;
        }



        #endregion
    }
}
