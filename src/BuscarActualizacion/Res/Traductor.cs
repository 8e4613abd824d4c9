using System.Windows;

namespace BuscarActualizacion.Res;

/// <summary>
/// The texts of the merged dictionary that App.OnStartup leaves at index 1 (English, or Spanish),
/// each read by its key, on the UI thread, when it is shown.
/// </summary>
internal static class Traductor
{
    public static string s1 => Texto(nameof(s1));
    public static string s2 => Texto(nameof(s2));
    public static string String1 => Texto(nameof(String1));
    public static string String4 => Texto(nameof(String4));
    public static string String6 => Texto(nameof(String6));
    public static string String8 => Texto(nameof(String8));
    public static string String11 => Texto(nameof(String11));
    public static string String12 => Texto(nameof(String12));
    public static string log1 => Texto(nameof(log1));
    public static string log2 => Texto(nameof(log2));
    public static string log31 => Texto(nameof(log31));
    public static string log31b => Texto(nameof(log31b));
    public static string fs2 => Texto(nameof(fs2));
    public static string fs5 => Texto(nameof(fs5));
    public static string fs6 => Texto(nameof(fs6));

    private static string Texto(string clave) => Application.Current.Dispatcher.Invoke(() => (string)Application.Current.Resources[clave]);
}
