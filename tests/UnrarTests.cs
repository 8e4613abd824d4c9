/*
 * Exercises Unrar on the prueba.rar fixture: full extraction with its events, cancellation from a
 * progress handler, rejection of a non-RAR file, and a CRC failure from one flipped byte. Each
 * test extracts into its own new temp folder.
 */
using SharpCompress.Common;
using UnRARLib;

namespace Tests;

public class UnrarTests
{
    // prueba.rar: RAR 4, stored entries a.txt, b.txt (1700 bytes) and sub\c.txt.
    static readonly string Archivo = Path.Combine(AppContext.BaseDirectory, "Datos", "prueba.rar");

    [Fact]
    public void ExtraeCadaArchivoConSuContenidoYSusEventos()
    {
        string destino = Directory.CreateTempSubdirectory().FullName;
        List<string> nuevos = [];
        Dictionary<string, double> porcentajes = [];
        using Unrar unrar = new();
        unrar.NewFile += (s, e) => nuevos.Add(e.fileInfo.FileName);
        // Each file keeps only its last progress value, so 100 means its final read reached the
        // full size.
        unrar.ExtractionProgress += (s, e) => porcentajes[e.FileName] = e.PercentComplete;

        unrar.Open(Archivo);
        unrar.ExtractToDirectory(destino);

        Assert.Equal("primero\r\n", File.ReadAllText(Path.Combine(destino, "a.txt")));
        Assert.Equal(string.Concat(Enumerable.Repeat("segundo archivo\r\n", 100)), File.ReadAllText(Path.Combine(destino, "b.txt")));
        Assert.Equal("en subcarpeta\r\n", File.ReadAllText(Path.Combine(destino, "sub", "c.txt")));
        Assert.Equal(3, nuevos.Count);
        Assert.All(nuevos, n => Assert.Equal(100d, porcentajes[n]));
    }

    [Fact]
    public void ContinueOperationFalseDetieneLaExtraccion()
    {
        string destino = Directory.CreateTempSubdirectory().FullName;
        int nuevos = 0;
        using Unrar unrar = new();
        unrar.NewFile += (s, e) => nuevos++;
        // Clears the flag on the very first progress event, so extraction stops inside the first
        // entry's first read, after one NewFile.
        unrar.ExtractionProgress += (s, e) => e.ContinueOperation = false;

        unrar.Open(Archivo);

        Assert.Throws<OperationCanceledException>(() => unrar.ExtractToDirectory(destino));
        Assert.Equal(1, nuevos);
    }

    [Fact]
    public void ArchivoQueNoEsRarSeRechaza()
    {
        string falso = Path.Combine(Directory.CreateTempSubdirectory().FullName, "aire1_0_0.rar");
        File.WriteAllText(falso, "esto no es un archivo RAR");
        using Unrar unrar = new();

        // IsRarFile rejects the text before any stream is opened, even though the name looks like
        // an update archive.
        Assert.Throws<InvalidFormatException>(() => unrar.Open(falso));
    }

    [Fact]
    public void ArchivoDañadoFallaAlExtraer()
    {
        byte[] datos = File.ReadAllBytes(Archivo);
        datos[600] ^= 0xFF;  // inside b.txt's data (bytes 103 to 1802): its CRC no longer matches
        string dañado = Path.Combine(Directory.CreateTempSubdirectory().FullName, "aire1_0_0.rar");
        File.WriteAllBytes(dañado, datos);
        using Unrar unrar = new();
        unrar.Open(dañado);

        // Open succeeds because the headers are intact; the mismatch shows up only when b.txt's
        // data is read during extraction.
        Assert.Throws<InvalidFormatException>(() => unrar.ExtractToDirectory(Path.GetDirectoryName(dañado)!));
    }
}
