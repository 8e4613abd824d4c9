using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Diagnostics;
using UnRARLib;
using System.IO;
using BuscarActualizacion.Res;
using BuscarActualizacion.BasesDatos;

namespace BuscarActualizacion
{
    /// <summary>
    /// Lógica de interacción para App.xaml
    /// <para>Nomenclatura 1: Inicio</para>
    /// <para> 1.1 | GetLicencia(string path)</para>
    /// <para> 1.2 | IniciarAsync()</para>
    /// <para>Nomenclatura 2: PreInicio</para>
    /// <para> 2.1 | PreInicio(string comando)</para>
    /// <para> 2.2 | PreInicio(string comando)</para>
    /// <para> 2.3 | PreInicio(string comando)</para>
    /// <para> 2.4 | IniciarAsync()</para>
    /// </summary>
    public partial class App : Application
    {
        internal bool SalirAAire { get; set; } = true;
        string licencia = "";
        string pathAire = ".";

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Spanish, Catalan, Galician and Basque UI cultures all switch to the Spanish
            // dictionary.
            if (Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName == "es" ||
                Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName == "ca" ||
                Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName == "gl" ||
                Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName == "eu")
            {
                // This replaces the merged dictionary at index 1. App.xaml must declare at least
                // two, or RemoveAt throws.
                Current.Resources.MergedDictionaries.RemoveAt(1);
                Current.Resources.MergedDictionaries.Add(new ResourceDictionary()
                { Source = new Uri("/Res/Diccionario.es.xaml", UriKind.Relative) });
            }

            // Determinar si están en ejecución otro proceso de la aplicación
            // y finalizar la ejecución si éste se lanzó en primer lugar.
            if (!CerrarProcesos())
            {
                MessageBox.Show(Traductor.String12, Traductor.s1, MessageBoxButton.OK, MessageBoxImage.Information);
                SalirAAire = false;
                Shutdown();
                return;
            }

            // Only the "ba_continuar" launch with a readable licence goes on to the window. Every
            // other form ends here, and OnExit still relaunches aire unless SalirAAire was
            // cleared.
            if (!await IniciarAsync())
            {
                Shutdown();
                return;
            }

            bool forzar = false;
            try
            {
                // Only the four-argument launch built by PreInicio has this flag, as "0" or "1". A
                // missing index or a bad number leaves forzar false.
                forzar = byte.Parse(Environment.GetCommandLineArgs()[3]) == 1;
            }
            catch
            {
            }

            // iniciar la ventana de la aplicación
            MainWindow = new MainWindow(licencia, pathAire, forzar);
            MainWindow.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);
            if (SalirAAire)
            {
                // Lanzar el proceso Aire al finalizar.
                try
                {
                    // pathAire stays "." unless the launch carried the original folder as its
                    // second argument.
                    Process.Start(new ProcessStartInfo()
                    {
                        FileName = pathAire + @"\aire.exe",
                        Arguments = "1",
                        WorkingDirectory = pathAire,
                        UseShellExecute = false
                    });
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
        }

        /// <summary>
        /// Esperar a que terminen otros procesos de la aplicación y cerrar los procesos Aire.
        /// </summary>
        /// <returns>false, si queda otro proceso en ejecución.</returns>
        static bool CerrarProcesos()
        {
            // Determinar si están en ejecución otro proceso de la aplicación
            // y finalizar la ejecución si éste se lanzó en primer lugar.
            byte retardos = 0;
            // Each wait lasts at most 10 × 500 ms = 5 s. The count includes this process, so more
            // than one means another copy is running.
            while (Process.GetProcessesByName("buscaractualizacion").Length > 1 && retardos < 10)
            {
                Thread.Sleep(500);
                retardos += 1;
            }
            if (Process.GetProcessesByName("buscaractualizacion").Length > 1) return false;

            retardos = 0;
            // aire processes get the same 5 s to exit on their own before the rest are killed.
            while (Process.GetProcessesByName("aire").Length > 0 && retardos < 10)
            {
                Thread.Sleep(500);
                retardos += 1;
            }

            foreach (Process proceso in Process.GetProcessesByName("aire"))
            {
                try
                {
                    proceso.Kill();
                }
                catch
                {
                    // One failed Kill returns at once and leaves any later aire processes running.
                    return false;
                }
            }

            if (Process.GetProcessesByName("aire").Length > 0) return false;

            // This is checked again because another updater copy may have started during the
            // waits.
            return Process.GetProcessesByName("buscaractualizacion").Length == 1;
        }

        /// <summary>
        /// The start mode comes from the arguments: none, "ba_forzar", "ba_admin", or "ba_continuar
        /// &lt;folder&gt; &lt;0|1&gt;". Returns true only when this run should show the window.
        /// </summary>
        async Task<bool> IniciarAsync()
        {
            // buscaractualizacion (como administrador) [busca en \userdata]
            if (Environment.GetCommandLineArgs().Length == 2 && Environment.GetCommandLineArgs()[1].Equals("ba_forzar", StringComparison.CurrentCultureIgnoreCase))
            {
                // This is tested before the general two-argument branch, so that branch only sees
                // "ba_admin". PreInicio always returns false, so aire is not relaunched from here.
                SalirAAire = PreInicio("ba_forzar"); return false; // false implica que se termina esta ejecución
            }

            // buscaractualizacion (como usuario) [busca en \userdata comparando la versión]
            if (Environment.GetCommandLineArgs().Length == 1)
            {
                string? nLicencia = GetLicencia(".\\userdata");
                // A null or empty licence skips the version check and leaves SalirAAire true, so
                // aire restarts on exit.
                bool lanzarAdmin = !string.IsNullOrEmpty(nLicencia);
                if (lanzarAdmin) lanzarAdmin = await VInstalacionViewModel.ComprobarVersionAsync(Directory.GetCurrentDirectory(), nLicencia);
                if (lanzarAdmin)
                {
                    if (MessageBox.Show(Traductor.String11, Traductor.s1, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        using Process nProceso = new();
                        nProceso.StartInfo.FileName = "BuscarActualizacion.exe";
                        nProceso.StartInfo.Arguments = "ba_admin";
                        nProceso.StartInfo.WorkingDirectory = Directory.GetCurrentDirectory();
                        nProceso.StartInfo.UseShellExecute = true;
                        nProceso.StartInfo.Verb = "runas";
                        try
                        {
                            nProceso.Start();
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("[1.2] " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        // This is cleared even when Start throws, for example when the elevation
                        // prompt is refused. Answering No leaves SalirAAire true.
                        SalirAAire = false;
                    }
                }
            }
            else if (Environment.GetCommandLineArgs().Length == 2)
            {
                // buscaractualizacion ba_admin [busca en \userdata, y se copia en el sistema temporal]
                if (Environment.GetCommandLineArgs()[1].Equals("ba_admin", StringComparison.CurrentCultureIgnoreCase))
                    SalirAAire = PreInicio("ba_admin"); // false implica que se termina esta ejecución
            }
            else if (Environment.GetCommandLineArgs().Length == 4)
            {
                // Argument 2 is the original install folder passed by PreInicio. GetLicencia runs
                // before the command is compared, so a read error is shown even for a command
                // other than "ba_continuar".
                pathAire = Environment.GetCommandLineArgs()[2];
                
                // buscaractualizacion ba_(continuar | forzar) [busca en el sistema temporal]
                if (GetLicencia(pathAire + "\\userdata") is string nLicencia && Environment.GetCommandLineArgs()[1].Equals("ba_continuar", StringComparison.CurrentCultureIgnoreCase))
                {
                    licencia = nLicencia;
                    return true;
                }
            }
            else
            {
                MessageBox.Show("[2.4] " + new NotImplementedException().Message, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            return false;
        }

        /// <summary>
        /// Copies the updater and unrar.dll into the temp folder, overwriting older copies. It then
        /// starts that copy with ba_continuar "&lt;current folder&gt;" and 1 for "ba_forzar", 0
        /// otherwise. Always returns false: a failed copy stops before the launch, and a failed
        /// launch is only reported.
        /// </summary>
        static bool PreInicio(string comando)
        {
            // Copiar la propia aplicación en el sistema temporal.
            try
            {
                File.Copy("buscaractualizacion.exe", Path.GetTempPath() + @"\buscaractualizacion.exe", true);
            }
            catch (Exception ex)
            {
                MessageBox.Show("[2.1] " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // Copiar también la librería unrar.dll para descomprimir el archivo con la nueva versión.
            try
            {
                File.Copy(@".\terceros\unrar.dll", Path.GetTempPath() + @"\unrar.dll", true);
            }
            catch (Exception ex)
            {
                MessageBox.Show("[2.2] " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // Ejecutar la propia aplicación a modo temporal.
            try
            {
                Process.Start(new ProcessStartInfo()
                {
                    FileName = "buscaractualizacion.exe",
                    Arguments = "ba_continuar \"" + Directory.GetCurrentDirectory() + "\" " + (comando.Equals("ba_forzar", StringComparison.CurrentCultureIgnoreCase) ? '1' : '0'),
                    WorkingDirectory = Path.GetTempPath(),
                    UseShellExecute = true,
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("[2.3] " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            return false;
        }

        static string? GetLicencia(string path)
        {
            string? licencia;

            try
            {
                using CSQLite sql = new(path);
                using var cmd = sql.GetComando();
                // consultar número de licencia
                cmd.CommandText = "SELECT num_licencia FROM contadores WHERE idx = 1";
                // No matching row gives null with no message. A NULL value or a non-text column
                // fails the cast and is reported.
                licencia = (string)cmd.ExecuteScalar()!;
            }
            catch (Exception ex)
            {
                MessageBox.Show("[1.1] " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return null;
            }

            return licencia;
        }
    }
}
