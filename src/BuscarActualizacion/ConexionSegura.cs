using System.Net.Http;

namespace BuscarActualizacion;

internal static class ConexionSegura
{
    /// <summary>
    /// Before the first request, checks that the client reaches the licence server over HTTPS: a
    /// proxy or certificate fault throws here with its message, and an error status throws naming
    /// it.
    /// </summary>
    public static async Task Asegurar(string path, HttpClient cliente)
    {
        using HttpResponseMessage respuesta = await cliente.GetAsync("https://aire.example/", HttpCompletionOption.ResponseHeadersRead);
        if (!respuesta.IsSuccessStatusCode)
            throw new Exception("[" + respuesta.StatusCode + "] " + respuesta.ReasonPhrase);
    }
}
