/*
 * Shows the running download and installation as status text, a progress bar and a coloured log,
 * and saves that log to update.log at the end. Worker code such as CDescargar calls AñadirLogAsync
 * or QuitarLogAsync, which only enqueue under a lock. A 250 ms timer drains the queue and posts
 * each entry to the dispatcher, where AñadirLog turns the '#&' markup into styled runs in the
 * RichTextBox taken from the window's view model. TerminarAsync waits for the queue to empty,
 * writes the last line, saves the file and tells the window how to close.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace BuscarActualizacion;

/// <summary>
/// Lógica de interacción para CtlInstalacion.xaml
/// </summary>
internal partial class CtlInstalacion : UserControl
{
    /// <summary>
    /// Set to 1 by the button or SetCancelado and never reset here. Workers read it through
    /// GetCancelado, and TerminarAsync reads it to pick the final marker and close type.
    /// </summary>
    private int cancelar = 0;//0→Instalando, 1→Cancelar
    private readonly VInstalacionViewModel viVM;
    public bool Reiniciar { private get; set; }
    private readonly CtlInstalacionViewModel ciVM;
    private readonly SemaphoreSlim semTexto = new(1, 1);//Para evitar conflictos entre la interfaz gráfica y lo que reciban Editor y Descargar
    private readonly SemaphoreSlim semProgress = new(1, 1);//Para evitar aumentar el PB con cada pequeño cambio 
    private readonly System.Timers.Timer timerProcesarCola;
    /// <summary>
    /// Each entry is (text, count): count trailing inlines are removed and then the text is
    /// appended. A null text only removes.
    /// </summary>
    private readonly Queue<(string?, byte)> colaLog = [];
    private string versionAntigua = "";
    /// <summary>
    /// Set by the last negative EstadoAsync call. A value equal to it passes the throttle, and it
    /// is cleared when the bar reaches its maximum or in TerminarAsync.
    /// </summary>
    private long? maxProgress = null;
    public CtlInstalacion(VInstalacionViewModel vInstalacionVM)
    {
        InitializeComponent();
        viVM = vInstalacionVM;
        ciVM = (CtlInstalacionViewModel)DataContext;
        Expander1.Content = vInstalacionVM.RichDoc;
        timerProcesarCola = new System.Timers.Timer(250) { AutoReset = true };
        timerProcesarCola.Elapsed += TimerProcesarColaTick;
        timerProcesarCola.Start();
    }
    private void Button1_Click(object? sender, RoutedEventArgs e) => Interlocked.Exchange(ref cancelar, 1);
    //AÑADIR TEXTO A LA VENTANA (a la cola)-----------------------------------------------------------------------
    public void AñadirLogAsync(string linea, byte reemplazar)
    {
        lock (colaLog) colaLog.Enqueue((linea, reemplazar));
    }
    public void AñadirLogAsync(string linea)
    {
        lock (colaLog) colaLog.Enqueue((linea, 0));
    }
    public void QuitarLogAsync(byte reemplazar)//Quitar contenido del último párrafo (en la cola)
    {
        lock (colaLog) colaLog.Enqueue((null, reemplazar));
    }
    //Añadir a la ventana
    private void TimerProcesarColaTick(object? sender, EventArgs e)
    {
        // Stopping keeps ticks from overlapping and keeps Enabled false until every taken entry is
        // posted, which TerminarAsync relies on.
        timerProcesarCola.Stop();
        List<(string?, byte)> lcola = [];
        lock (colaLog)
            while (colaLog.Count > 0) lcola.Add(colaLog.Dequeue());
        while (lcola.Count > 0)
        {
            var tupla = lcola[0];
            // Each iteration declares its own tupla, so each lambda gets its own entry. Equal
            // priority keeps the posted entries in queue order.
            Dispatcher.InvokeAsync(() =>
            {
                semTexto.Wait();
                if (tupla.Item1 is null)
                {
                    // AñadirLog adds one Span per entry, so a count of 1 removes the whole
                    // previous entry.
                    while (tupla.Item2 > 0)
                    {
                        ((Paragraph)((RichTextBox)Expander1.Content).Document.Blocks.FirstBlock).Inlines.Remove(((Paragraph)((RichTextBox)Expander1.Content).Document.Blocks.FirstBlock).Inlines.LastInline);
                        tupla.Item2--;
                    }
                }
                else AñadirLog(tupla.Item1, tupla.Item2);
                semTexto.Release();
            }, DispatcherPriority.Background);
            lcola.RemoveAt(0);
        }
        timerProcesarCola.Start();
    }
    private void AñadirLog(string linea, byte reemplazar)
    {
        // Every line gets a '[time] ' prefix except one starting with the exception marker.
        if (!linea.StartsWith("#&ex")) linea = "[" + DateTime.Now.ToLongTimeString() + "] " + linea;
        // A segment may begin with one code (&b, &rojo, &err, &verde, &ok, &naranja, &warn, &ex,
        // &amarillo) that styles only that segment. Example: "Copiando#&ok" gives "[time]
        // Copiando" unstyled, then "OK" in green.
        var split = linea.Split('#');
        var span = new Span();
        Run? run = null;
        foreach (var item in split)
        {
            string nline = item;
            // This Run only carries the segment's style, which is copied onto the runs added
            // below.
            run ??= new Run { FontSize = 11 };
            // The checks are case-insensitive and tried in order, and only the first match
            // applies. &amarillo is drawn in DodgerBlue.
            if (nline.StartsWith("&b", StringComparison.CurrentCultureIgnoreCase))
            {
                run.FontWeight = FontWeights.Bold;
                nline = nline[2..];
            }
            else if (nline.StartsWith("&rojo", StringComparison.CurrentCultureIgnoreCase))
            {
                run.Foreground = Brushes.Red;
                nline = nline[5..];
            }
            else if (nline.StartsWith("&err", StringComparison.CurrentCultureIgnoreCase))
            {
                run.Foreground = Brushes.Red;
                nline = "ERROR" + nline[4..];
            }
            else if (nline.StartsWith("&verde", StringComparison.CurrentCultureIgnoreCase))
            {
                run.Foreground = Brushes.Green;
                nline = nline[6..];
            }
            else if (nline.StartsWith("&ok", StringComparison.CurrentCultureIgnoreCase))
            {
                run.Foreground = Brushes.Green;
                nline = "OK" + nline[3..];
            }
            else if (nline.StartsWith("&naranja", StringComparison.CurrentCultureIgnoreCase))
            {
                run.Foreground = Brushes.Orange;
                nline = nline[8..];
            }
            else if (nline.StartsWith("&warn", StringComparison.CurrentCultureIgnoreCase))
            {
                run.Foreground = Brushes.Orange;
                nline = "WARN" + nline[5..];
            }
            else if (nline.StartsWith("&ex", StringComparison.CurrentCultureIgnoreCase))
            {
                run.Foreground = Brushes.DarkRed;
                run.FontSize = 9;
                run.FontStyle = FontStyles.Italic;
                nline = "------------------------------------------------------------------------------------\n"
                        + nline[3..] + "\n------------------------------------------------------------------------------------";
            }
            else if (nline.StartsWith("&amarillo", StringComparison.CurrentCultureIgnoreCase))
            {
                run.Foreground = Brushes.DodgerBlue;
                nline = nline[9..];
            }
            // A segment left empty, such as the text before a leading '#', adds nothing.
            if (nline.Length == 0) continue;
            bool primero = true;
            // "a\r\nb" becomes a, empty, b after the split, giving a, break, break, b, which is a
            // blank line.
            nline = nline.Replace("\r\n", "\n\n");
            foreach (var itemiter in nline.Split('\n'))
            {
                if (primero) primero = false;
                else span.Inlines.Add(new LineBreak());
                if (itemiter.Length == 0) continue;
                span.Inlines.Add(new Run(itemiter)
                {
                    Foreground = run.Foreground,
                    Background = run.Background,
                    FontSize = run.FontSize,
                    FontStyle = run.FontStyle,
                    FontWeight = run.FontWeight
                });
            }
            run = null;
        }
        // The closing break lives inside the span, so removing one inline later removes the entry
        // with its break.
        span.Inlines.Add(new LineBreak());
        // Removing before adding lets a caller overwrite entries; for example, a count of 1
        // replaces the previous line.
        for (; reemplazar > 0; reemplazar--) ((Paragraph)((RichTextBox)Expander1.Content).Document.Blocks.FirstBlock).Inlines.Remove(((Paragraph)((RichTextBox)Expander1.Content).Document.Blocks.FirstBlock).Inlines.LastInline);
        ((Paragraph)((RichTextBox)Expander1.Content).Document.Blocks.FirstBlock).Inlines.Add(span);
        ((RichTextBox)Expander1.Content).ScrollToEnd();
    }
    //MÉTODOS PARA SERVIDOR---------------------------------------------------------------------------------
    public void Descargar()
    {
        AñadirLogAsync(Res.Traductor.log1);
        try
        {
            var cd = !viVM.Forzar ? new CDescargar(this, viVM.Licencia, viVM.Path) : new CDescargar(this, viVM.Path);
            cd.Iniciar();
        }
        catch (Exception ex)
        {
            viVM.MsjVentana("[3.1] " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            // With cancelar still 0, the final line is marked as an error.
            TerminarAsync(false);
        }
    }
    public bool GetCancelado() => Interlocked.CompareExchange(ref cancelar, 1, 1) == 1;
    public void SetCancelado() => Interlocked.Exchange(ref cancelar, 1);
    public void VerMensajeSync(string mensaje)
    {
        Dispatcher.Invoke(() => viVM.MsjVentana(mensaje, "Torbera", MessageBoxButton.OK, MessageBoxImage.Warning));
    }
    public async void EstadoAsync(long tam)//Cambiar estado de la barra de progreso (tam < 0 → nuevo máximo)
    {
        // Wait(0) takes the slot without blocking. While another call holds it, updates are
        // dropped unless they set a new maximum or equal maxProgress, so the bar still reaches its
        // end.
        bool res = semProgress.Wait(0);
        if (res || tam < 0 || tam == maxProgress)
        {
            // Example: EstadoAsync(-500) sets both maxima to 500. A later EstadoAsync(500) passes
            // even while throttled, and reaching the maximum clears maxProgress.
            if (tam < 0) maxProgress = -tam;
            await Dispatcher.InvokeAsync(() =>
            {
                if (tam < 0) ciVM.PbEstadoMax = -tam;
                else
                {
                    ciVM.PbEstado = tam;
                    if (tam == ciVM.PbEstadoMax) maxProgress = default;
                }
            });
            if (res)
            {
                // Holding the slot 200 ms after posting is what limits the refresh rate.
                Thread.Sleep(200);
                semProgress.Release();
            }
        }
    }
    public void DescargandoAsync(string version)
    {
        // Kept so InstalandoAsync can show the old and new versions together.
        versionAntigua = version;
        Dispatcher.Invoke(() =>
        {
            ciVM.TextoEstado = Res.Traductor.s2 + " v." + version;
            // Cancel is enabled only while downloading, and DescomprimiendoAsync disables it
            // again.
            Button1.IsEnabled = true;
        });
    }
    public void DescomprimiendoAsync()
    {
        Dispatcher.Invoke(() =>
        {
            ciVM.TextoEstado = Res.Traductor.String8;
            Button1.IsEnabled = false;
        });
    }
    public void InstalandoAsync(string version)
    {
        Dispatcher.Invoke(() =>
        {
            ciVM.TextoEstado = $"{Res.Traductor.String6} v.{versionAntigua} -> v.{version}";
        });
    }
    public void TerminarAsync(bool ok)
    {
        //Esperar a que se vacíe la cola
        while (true)
        {
            // Blocks the caller until the timer has drained the queue and posted every entry
            // (it is stopped while it posts), so the final line is written after every earlier one.
            lock (colaLog)
                if (colaLog.Count == 0 && timerProcesarCola.Enabled) break;
            Thread.Sleep(1000);
        }
        Dispatcher.Invoke(() =>
        {
            maxProgress = null;
            // 11 exceeds the maximum of 10, so the view model clamps it, leaving a full
            // determinate bar with its text hidden.
            ciVM.PbEstadoMax = 10;
            ciVM.PbEstado = 11;
            semTexto.Wait();
            // The marker colours the last word: green OK, orange WARN on cancel, otherwise red
            // ERROR.
            AñadirLog(Res.Traductor.log2 + (ok ? "#&ok" : cancelar == 1 ? "#&warn" : "#&err") + "\r\n", 0);
            semTexto.Release();
            // Runs after the final line so update.log holds the whole log. semTexto was released
            // just before because EscribirArchivoLog takes it too.
            EscribirArchivoLog();
            // Cancellation takes precedence. A restart is requested only when Reiniciar is set and
            // the install succeeded.
            if (cancelar == 1) viVM.CerrarAsync(TipoCierre.PasarAFinalCancelado);
            else if (Reiniciar && ok) viVM.CerrarAsync(TipoCierre.Reiniciar);
            else viVM.CerrarAsync(ok ? TipoCierre.PasarAFinalOk : TipoCierre.PasarAFinalError);
        }, DispatcherPriority.Background);// After the entries the timer posted at this priority
    }
    private void EscribirArchivoLog()
    {
        semTexto.Wait();
        // Delete and write failures are ignored, and the log is saved as plain text without
        // styling.
        if (File.Exists(viVM.Path + "\\update.log"))
        {
            try { File.Delete(viVM.Path + "\\update.log"); }
            catch { }
        }
        try
        {
            using var file = new FileStream(viVM.Path + "\\update.log", FileMode.Create);
            var doc = new TextRange(((RichTextBox)Expander1.Content).Document.ContentStart, ((RichTextBox)Expander1.Content).Document.ContentEnd);
            doc.Save(file, DataFormats.Text);
        }
        catch { }
        semTexto.Release();
    }
}
internal partial class CtlInstalacionViewModel : ObservableObject
{
    [ObservableProperty]
    private string textoEstado = "";
    /// <summary>
    /// Starts as Visible, the enum default, and changes only in cambiarPbEstado.
    /// </summary>
    private Visibility pbTextoEstadoVisible;
    public Visibility PbTextoEstadoVisible { get => pbTextoEstadoVisible; }
    [ObservableProperty]
    private double pbEstadoMax = 100;
    private double pbEstado = 0;
    public double PbEstado { get => pbEstado; set => cambiarPbEstado(value); }
    private bool pbEstadoIndeterminado = false;
    public bool PbEstadoIndeterminado { get => pbEstadoIndeterminado; }
    /// <summary>
    /// With a maximum of 10: a value of 5 shows the text and turns indeterminate off, 10 makes the
    /// bar indeterminate and hides the text, and 11 is clamped to 10 as determinate with the text
    /// hidden.
    /// </summary>
    private void cambiarPbEstado(double value)
    {
        if (value <= PbEstadoMax)
        {
            SetProperty(ref pbEstado, value, nameof(PbEstado));
            if (pbEstado < PbEstadoMax)
            {
                if (pbTextoEstadoVisible == Visibility.Hidden)
                    SetProperty(ref pbTextoEstadoVisible, Visibility.Visible, nameof(PbTextoEstadoVisible));
                if (pbEstadoIndeterminado)
                    SetProperty(ref pbEstadoIndeterminado, false, nameof(PbEstadoIndeterminado));
                return;
            }
            SetProperty(ref pbEstadoIndeterminado, true, nameof(PbEstadoIndeterminado));
            SetProperty(ref pbTextoEstadoVisible, Visibility.Hidden, nameof(PbTextoEstadoVisible));
            return;
        }
        SetProperty(ref pbEstado, PbEstadoMax, nameof(PbEstado));
        SetProperty(ref pbEstadoIndeterminado, false, nameof(PbEstadoIndeterminado));
        SetProperty(ref pbTextoEstadoVisible, Visibility.Hidden, nameof(PbTextoEstadoVisible));
    }
}
internal partial class VInstalacionModel : ObservableObject
{
    /// <summary>
    /// The generated property raises change notification whenever a new object is set.
    /// </summary>
    [ObservableProperty]
    private object contenido;
}
