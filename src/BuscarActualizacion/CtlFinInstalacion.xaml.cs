/*
 * Shows the end screen of an installation in one of three states and closes the window when the
 * button is pressed. The first constructor handles success and cancellation. On success it loads
 * changelog.log into TextBox1, and on cancellation it applies the caution style and hides the
 * details. The second constructor handles failure and shows the passed log RichTextBox in the
 * expander. The ok field is fixed by the constructor and picks the close type.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace BuscarActualizacion;

/// <summary>
/// Lógica de interacción para CtlFinInstalacion.xaml
/// </summary>
internal partial class CtlFinInstalacion : UserControl
{
    private readonly VInstalacionViewModel viVM;
    private readonly CtlFinInstalacionViewModel cfiVM;
    private readonly bool ok = true;
    public CtlFinInstalacion(VInstalacionViewModel vInstalacionVM, bool cancelado, string path) //instalación correcta o cancelada
    {
        ok = !cancelado;
        viVM = vInstalacionVM;
        InitializeComponent();
        // The DataContext must already hold a CtlFinInstalacionViewModel once InitializeComponent
        // has run, or this cast throws.
        cfiVM = (CtlFinInstalacionViewModel)DataContext;
        if (ok) CargarLog(path);
        else
        {
            cfiVM.ResOk = false;
            cfiVM.ResWarn = true;
            Label1.Text = Res.Traductor.fs5;
            bdInfo.Background = (Brush)Application.Current.Resources["SystemFillColorCautionBackgroundBrush"];
            Expander1.Visibility = Visibility.Collapsed;
            tb1.Visibility = Visibility.Collapsed;
        }
    }
    public CtlFinInstalacion(VInstalacionViewModel vInstalacionVM, RichTextBox richDoc) //instalación errónea
    {
        ok = false;
        viVM = vInstalacionVM;
        InitializeComponent();
        cfiVM = (CtlFinInstalacionViewModel)DataContext;
        cfiVM.ResOk = false;
        cfiVM.ResError = true;
        Label1.Text = Res.Traductor.fs2;
        bdInfo.Background = (Brush)Application.Current.Resources["SystemFillColorCriticalBackgroundBrush"];
        tb1.Text = Res.Traductor.fs6;
        Expander1.Content = richDoc;
    }
    private void CargarLog(string path)
    {
        try
        {
            // Any failure to open or read the file is swallowed, leaving the text box unchanged.
            // Otherwise the whole file is appended as one run.
            using var sr = new StreamReader(path + "\\changelog.log");
            ((Paragraph)TextBox1.Document.Blocks.FirstBlock).FontSize = 12;
            ((Paragraph)TextBox1.Document.Blocks.FirstBlock).Inlines.Add(sr.ReadToEnd());
        }
        catch { }
    }
    private void Button1_Click(object sender, RoutedEventArgs e)
    {
        Dispatcher.InvokeAsync(() =>
        {
            viVM.CerrarAsync(ok ? TipoCierre.SalirOk : TipoCierre.SalirError);
        });
    }
}
internal partial class CtlFinInstalacionViewModel : ObservableObject
{
    /// <summary>
    /// After either constructor exactly one flag is true: ResOk alone on success, ResWarn on
    /// cancellation, ResError on failure.
    /// </summary>
    [ObservableProperty]
    private bool resOk = true;
    [ObservableProperty]
    private bool resWarn;
    [ObservableProperty]
    private bool resError;
}
