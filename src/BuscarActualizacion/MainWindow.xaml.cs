using System.Diagnostics;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace BuscarActualizacion;

/// <summary>
/// Lógica de interacción para MainWindow.xaml
/// </summary>
internal partial class MainWindow : Window
{
    public MainWindow(string licencia, string path, bool forzar)
    {
        InitializeComponent();
        VInstalacionViewModel viVM = new(this, licencia, path, forzar);
        DataContext = viVM;
        // The window opens on CtlIniciar; once it is shown, the progress screen takes its place
        // and starts the update.
        ContentRendered += (s, e) =>
        {
            CtlInstalacion ctlInstalacion = new(viVM);
            viVM.Contenido = ctlInstalacion;
            ctlInstalacion.Descargar();
        };
    }
}

internal enum TipoCierre { PasarAFinalOk, PasarAFinalCancelado, PasarAFinalError, Reiniciar, SalirOk, SalirError }

internal class VInstalacionViewModel : VInstalacionModel
{
    private readonly Window ventana;
    public string Licencia { get; }
    public string Path { get; }
    public bool Forzar { get; }
    /// <summary>
    /// The log, shown by the progress screen and moved onto the final screen when the update fails.
    /// </summary>
    public RichTextBox RichDoc { get; } = new() { IsReadOnly = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Document = new FlowDocument(new Paragraph()) };

    public VInstalacionViewModel(Window ventana, string licencia, string path, bool forzar)
    {
        this.ventana = ventana;
        Licencia = licencia;
        Path = path;
        Forzar = forzar;
        Contenido = new CtlIniciar();
    }

    public void MsjVentana(string texto, string titulo, MessageBoxButton botones, MessageBoxImage imagen) => MessageBox.Show(ventana, texto, titulo, botones, imagen);

    public void CerrarAsync(TipoCierre tipo)
    {
        switch (tipo)
        {
            case TipoCierre.PasarAFinalOk:
                Contenido = new CtlFinInstalacion(this, false, Path);
                break;
            case TipoCierre.PasarAFinalCancelado:
                Contenido = new CtlFinInstalacion(this, true, Path);
                break;
            case TipoCierre.PasarAFinalError:
                // An element has one parent: the log leaves the progress screen's Frame first.
                ((CtlInstalacion)Contenido).Expander1.Content = null;
                Contenido = new CtlFinInstalacion(this, RichDoc);
                break;
            default:
                // Closing the window ends the application, and App.OnExit starts aire again.
                ventana.Close();
                break;
        }
    }

    /// <summary>
    /// Asks the licence server for the newest version and saves its answer as versionaire.json.
    /// True only when that version is newer than aire.exe; any failure gives false.
    /// </summary>
    public static async Task<bool> ComprobarVersionAsync(string path, string licencia)
    {
        try
        {
            using HttpClient cliente = new(new HttpClientHandler() { DefaultProxyCredentials = System.Net.CredentialCache.DefaultNetworkCredentials });
            cliente.Timeout = TimeSpan.FromMilliseconds(10000);
            await ConexionSegura.Asegurar(path, cliente);

            string respuesta = await cliente.GetStringAsync("https://aire.example/licencias/Version?sn=" + licencia);
            Version nueva = new(System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(respuesta)!["Version"]);
            File.WriteAllText(path + @"\versionaire.json", respuesta);

            FileVersionInfo aire = FileVersionInfo.GetVersionInfo(path + @"\aire.exe");
            return nueva > new Version(aire.FileMajorPart, aire.FileMinorPart, aire.FileBuildPart, aire.FilePrivatePart);
        }
        catch
        {
            return false;
        }
    }
}
