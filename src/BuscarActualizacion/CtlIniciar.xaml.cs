using System.Windows;
using System.Windows.Controls;

namespace BuscarActualizacion;

/// <summary>
/// Lógica de interacción para CtlIniciar.xaml
/// </summary>
public partial class CtlIniciar : UserControl
{
    public CtlIniciar()
    {
        InitializeComponent();
    }
    /// <summary>
    /// The "..." indicator stays hidden until the one-second fade-in finishes.
    /// </summary>
    private void Storyboard_Completed(object? sender, EventArgs e) => pb.Visibility = Visibility.Visible;
}
