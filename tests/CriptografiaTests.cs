using System.Security.Cryptography;
using Globales;

namespace Tests;

public class CriptografiaTests
{
    // The check code that CDescargar sends: a key built from the licence, the message encrypted with it.
    [Fact]
    public void DescifrarDevuelveElMensajeCifradoConLaMismaClave()
    {
        string cifrado = Criptografia.CifrarMensaje("ABCD7EFGH12X", "La descarga ha fallado");

        Assert.Equal("La descarga ha fallado", Criptografia.DescifrarMensaje("ABCD7EFGH12X", cifrado));
    }

    // A wrong key fails the padding (the exception passes through) or the checksum ("Error").
    [Fact]
    public void OtraClaveNoDevuelveElMensaje()
    {
        string cifrado = Criptografia.CifrarMensaje("ABCD7EFGH12X", "mensaje");

        string resultado;
        try { resultado = Criptografia.DescifrarMensaje("ZZZZ7EFGH12X", cifrado); }
        catch (CryptographicException) { resultado = "Error"; }

        Assert.Equal("Error", resultado);
    }

    [Theory]
    [InlineData("esto no es base64!")]  // not base64
    [InlineData("AAA=")]                // shorter than the IV length field
    [InlineData("AAAAZA==")]            // IV length (100) beyond the text
    public void TextoInvalidoDaError(string texto)
    {
        Assert.Equal("Error", Criptografia.DescifrarMensaje("ABCD7EFGH12X", texto));
    }
}
