/*
 * Reads a version number from versionaire.json in the target folder and gets the matching "aire"
 * archive into that folder, either by downloading it from the licence server or, when no licence
 * is given, by reusing a copy already there. Either way the archive name goes to CInstalacion,
 * which carries on from there. Iniciar runs the chosen path on a pool thread. Progress, log lines
 * and errors all go through the CtlInstalacion window, and every failure ends with
 * TerminarAsync(false).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;

namespace BuscarActualizacion
{
	class CDescargar
	{
		private readonly CtlInstalacion ventana;
		private readonly string path;
		/// <summary>
		/// Keeps its empty default when the two-argument constructor is used, and an empty value is
		/// what sends Iniciar to the offline path.
		/// </summary>
		private readonly string licencia = "";

		public CDescargar(CtlInstalacion ventana, string path)
		{
			this.ventana = ventana;
			this.path = path;
		}

		public CDescargar(CtlInstalacion ventana, string licencia, string path)
		{
			this.ventana = ventana;
			this.licencia = licencia;
			this.path = path;
		}

		/// <summary>
		/// Returns at once. The work runs through Task.Run, so the caller learns the outcome only
		/// through the window callbacks.
		/// </summary>
		public void Iniciar()
		{

			if (!string.IsNullOrEmpty(licencia))
			{
				System.Threading.Tasks.Task.Run(() => DescargarArchivoAsync());
			}
			else
			{
				System.Threading.Tasks.Task.Run(() => ForzarArchivoAsync());
			}
		}

		//! Obtiene y descomprime la última versión
		private async void DescargarArchivoAsync()
		{
			string version;
			string nombrearchivo;

			try
			{
				// A missing file, bad JSON, a null result or a missing "Version" key all end up in
				// the catch below.
				Dictionary<string, string> JSONDatosVersion = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path + @"\versionaire.json")) ?? throw new Exception("Version null");
				version = JSONDatosVersion["Version"];
			}
			catch (Exception e)
			{
				ventana.AñadirLogAsync(Res.Traductor.log31 + "... #&err");
				ventana.AñadirLogAsync("#&ex" + e.Message);
				ventana.VerMensajeSync(Res.Traductor.String1 + "\r" + "\r" + e.Message);
				ventana.TerminarAsync(false);
				return;
			}

			// Dots become underscores, so version "2.1.3" gives "aire2_1_3.rar". The same form is
			// used in the query and in the offline path.
			nombrearchivo = "aire" + version.Replace(".", "_") + ".rar";

			ventana.DescargandoAsync(version);
			ventana.AñadirLogAsync(Res.Traductor.log31b + " (v." + version + ")... ");

			string comprobacion = "";

			// Generar comprobación con base en licencia
			int aleatorio = System.Security.Cryptography.RandomNumberGenerator.GetInt32(255);
			// GetInt32(255) yields 0 to 254, so both parts fall in 0 to 15. For example, 200 gives
			// "12" and "8".
			string aleatorioc1 = (aleatorio >> 4).ToString();
			string aleatorioc2 = (aleatorio & 15).ToString();

			// The licence must have at least 10 characters. The two random parts are spliced in
			// after characters 4 and 8, as in "ABCD" + "12" + "EFGH" + "8" + "IJ".
			string cadena = licencia.Substring(0, 4) + aleatorioc1 + licencia.Substring(4, 4) + aleatorioc2 + licencia.Substring(8, 2);
			comprobacion = Globales.Criptografia.CifrarMensaje(cadena, Res.Traductor.String1);

			HttpClient? cliente = null;
			HttpResponseMessage? respuesta = null;
			BinaryReader? readerstream = null;
			BinaryWriter? writerstream = null;
			try
			{
				// Descargar archivo

				cliente = new HttpClient(new HttpClientHandler() { DefaultProxyCredentials = System.Net.CredentialCache.DefaultNetworkCredentials });
				cliente.Timeout = TimeSpan.FromMilliseconds(10000);
				// Runs before any request, so the client is set up by ConexionSegura before the
				// download starts.
				await ConexionSegura.Asegurar(path, cliente);

				respuesta = await cliente.GetAsync("https://aire.example/licencias/Descarga?sn=" + licencia + "&v=" + version.Replace(".", "_") + "&cd=" + Uri.EscapeDataString(comprobacion), HttpCompletionOption.ResponseHeadersRead);
				// A body of exactly one byte is treated as a refusal, even when the status code
				// reports success.
				if ((!respuesta.IsSuccessStatusCode) || (respuesta.Content.Headers.ContentLength == 1))
				{
					throw new Exception("[" + respuesta.StatusCode + "] " + respuesta.ReasonPhrase + "\nContent-Length: " + respuesta.Content.Headers.ContentLength + "\n" + Res.Traductor.String4);
				}

				readerstream = new BinaryReader(respuesta.Content.ReadAsStream());

				// The negated total goes first and the running byte counts follow. An unknown
				// length is sent as 0.
				ventana.EstadoAsync(-(respuesta.Content.Headers.ContentLength ?? 0));
				byte[] buffer = new byte[1024];
				int leido = 0;
				writerstream = new BinaryWriter(File.Open(path + @"\" + nombrearchivo, FileMode.Create));
				int escrito = 0;
				do
				{
					// Cancellation is checked before each 1024-byte read, and the partial archive
					// is deleted before returning.
					if (ventana.GetCancelado())
					{
						ventana.EstadoAsync(0);
						writerstream.Close();
						try { File.Delete(path + @"\" + nombrearchivo); } catch { }
						ventana.AñadirLogAsync(Res.Traductor.log31b + " (v." + version + ")... #&warn", 1);
						ventana.TerminarAsync(false);
						return;
					}
					// The loop stops only when Read returns 0, so the last pass writes nothing.
					leido = readerstream.Read(buffer, 0, buffer.Length);
					writerstream.Write(buffer, 0, leido);
					escrito += leido;
					ventana.EstadoAsync(escrito);
				} while (leido > 0);
				ventana.EstadoAsync(respuesta.Content.Headers.ContentLength ?? 0);

			}
			catch (Exception error)
			{
				ventana.AñadirLogAsync(Res.Traductor.log31b + " (v." + version + ")... #&err", 1);
				ventana.AñadirLogAsync("#&ex" + error.Message);
				ventana.VerMensajeSync(Res.Traductor.String1 + "\r" + "\r" + error.Message);
				ventana.TerminarAsync(false);
				return;
			}
			finally
			{
				// Each close sits in its own try, so a failure there cannot stop the later
				// disposals.
				if (writerstream != null)
				{
					try { writerstream.Close(); } catch { }
				}
				if (readerstream != null)
				{
					try { readerstream.Close(); } catch { }
				}
				if (respuesta != null)
				{
					try { respuesta.Dispose(); } catch { }
				}
				try { cliente?.Dispose(); } catch { }
			}

			// Reached only after the whole stream has been written without error or cancellation.
			ventana.AñadirLogAsync(Res.Traductor.log31b + " (v." + version + ")... #&ok", 1);

			// Descomprimir archivo

			CInstalacion ci = new(ventana, path, nombrearchivo);
			ci.Iniciar();
		}

		//! Descomprime la última versión si existe en el directorio
		private void ForzarArchivoAsync()
		{
			string version;
			string nombrearchivo;

			try
			{
				Dictionary<string, string> JSONDatosVersion = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path + @"\versionaire.json")) ?? throw new Exception("datos nulos");
				version = JSONDatosVersion["Version"].Replace(".", "_");
			}
			catch (Exception e)
			{
				ventana.AñadirLogAsync("Inicio forzado... #&err");
				ventana.AñadirLogAsync("#&ex" + "Error al leer el archivo de versión:\n" + e.Message);
				ventana.VerMensajeSync("Error al leer el archivo de version:" + "\n" + "\n" + e.Message);
				ventana.TerminarAsync(false);
				return;
			}

			nombrearchivo = "aire" + version + ".rar";

			// No download happens here, so the archive must already be in the folder under the
			// name built from the version file.
			if (!File.Exists(path + @"\" + nombrearchivo))
			{
				ventana.AñadirLogAsync("Inicio forzado... #&err");
				ventana.AñadirLogAsync("#&exNo existe el archivo para forzar");
				ventana.VerMensajeSync("No existe el archivo para forzar");
				ventana.TerminarAsync(false);
				return;
			}

			ventana.AñadirLogAsync("#&naranja- Inicio forzado -");

			CInstalacion ci = new(ventana, path, nombrearchivo);
			ci.Iniciar();
		}
	}
}
