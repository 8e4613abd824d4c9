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

    // A wrong key fails the padding or the checksum: both give "Error", with no exception.
    [Fact]
    public void OtraClaveNoDevuelveElMensaje()
    {
        string cifrado = Criptografia.CifrarMensaje("ABCD7EFGH12X", "mensaje");

        Assert.Equal("Error", Criptografia.DescifrarMensaje("ZZZZ7EFGH12X", cifrado));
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
