/*
 * Unpacks an update archive from the install folder into a temp subfolder on a worker thread, then
 * copies the extracted files over the install folder and deletes the archive. Log lines and
 * progress go to the CtlInstalacion window as each step starts and ends. The window then gets
 * TerminarAsync(true) or TerminarAsync(false). The temp subfolder is removed whatever the outcome.
 */
using UnRARLib;

namespace BuscarActualizacion;

/// <summary>
/// Installs aire&lt;version&gt;.rar from the install folder: extracts it into a working folder and
/// copies that over the install folder only once every file came out whole.
/// </summary>
internal class CInstalacion(CtlInstalacion ventana, string path, string nombrearchivo)
{
    public void Iniciar()
    {
        // The texts read below come through the UI dispatcher, so this pool thread can read them.
        Task.Run(Instalar);
    }

    private void Instalar()
    {
        // aire1_2_3.rar gives the version 1.2.3 and the working folder aire1_2_3.
        string nombre = Path.GetFileNameWithoutExtension(nombrearchivo);
        string version = nombre["aire".Length..].Replace('_', '.');
        string temporal = Path.Combine(Path.GetTempPath(), nombre);
        string paso = Res.Traductor.String8;

        ventana.DescomprimiendoAsync();
        ventana.AñadirLogAsync(paso + "... ");
        try
        {
            using (Unrar unrar = new())
            {
                // Before each entry the window gets its unpacked size negated, then, after each
                // read, the bytes written so far for that entry.
                unrar.NewFile += (s, e) => ventana.EstadoAsync(-e.fileInfo.UnpackedSize);
                unrar.ExtractionProgress += (s, e) => ventana.EstadoAsync(e.BytesExtracted);
                unrar.Open(Path.Combine(path, nombrearchivo));
                unrar.ExtractToDirectory(temporal);
            }
            ventana.AñadirLogAsync(paso + "... #&ok", 1);

            paso = Res.Traductor.String6 + " v." + version;
            ventana.InstalandoAsync(version);
            ventana.AñadirLogAsync(paso + "... ");
            foreach (string archivo in Directory.GetFiles(temporal, "*", SearchOption.AllDirectories))
            {
                string destino = Path.Combine(path, Path.GetRelativePath(temporal, archivo));
                Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
                File.Copy(archivo, destino, true);
            }
            ventana.AñadirLogAsync(paso + "... #&ok", 1);
            File.Delete(Path.Combine(path, nombrearchivo));
        }
        catch (Exception ex)
        {
            ventana.AñadirLogAsync(paso + "... #&err", 1);
            ventana.AñadirLogAsync("#&ex" + ex.Message);
            ventana.VerMensajeSync(Res.Traductor.fs2 + "\r" + "\r" + ex.Message);
            ventana.TerminarAsync(false);
            return;
        }
        finally
        {
            // This also runs after the return in catch; a failed delete is swallowed so it cannot
            // replace the result.
            try { Directory.Delete(temporal, true); } catch { }
        }
        ventana.TerminarAsync(true);
    }
}
