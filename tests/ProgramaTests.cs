/*
 * Runs the built program under mono as a child process, with the WebView2 stub turning standard
 * input and output into the page. It checks start-up, setup, printing and PDF output, then the
 * stub's log on standard error. A second test builds windows in-process and checks that size and
 * position are saved and read back, and that an off-screen position is not restored as saved.
 */
using System.Diagnostics;
using System.Text;

namespace Dravonix.Escritorio.Pruebas;

/// <summary>El programa entero: su arranque, su ventana y la página, que en el sustituto de WebView2
/// es la entrada estándar.</summary>
public class ProgramaTests : Prueba
{
    [Fact]
    public void ArrancaAtiendeLaPaginaImprimeYGuardaPdf()
    {
        var inicio = new ProcessStartInfo("mono", $"\"{typeof(Programa).Assembly.Location}\"")
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        // Points the program's data at this test's fresh folder, where it then creates
        // escritorio/datos.db.
        inicio.EnvironmentVariables["DRAVONIX_DATOS"] = Datos;
        inicio.EnvironmentVariables["DRAVONIX_DEPURAR"] = "9222";
        var errores = new StringBuilder();
        var pdf = Path.Combine(Datos, "ticket.pdf");
        using (var p = Process.Start(inicio)!)
        {
            p.ErrorDataReceived += (_, e) => { lock (errores) errores.AppendLine(e.Data); };
            p.BeginErrorReadLine();
            // Relies on one response line per message: it writes a line, then waits up to a minute
            // for the next output line.
            JsonElement Mandar(string json)
            {
                p.StandardInput.WriteLine(json);
                p.StandardInput.Flush();
                var linea = p.StandardOutput.ReadLineAsync();
                Assert.True(linea.Wait(TimeSpan.FromMinutes(1)), "sin respuesta a " + json);
                return JsonDocument.Parse(linea.Result!).RootElement;
            }
            try
            {
                Assert.False(Mandar("""{"id":1,"metodo":"sesion.estado"}""").GetProperty("datos").GetProperty("HayUsuarios").GetBoolean());
                Assert.True(File.Exists(Path.Combine(Datos, "escritorio", "datos.db")));
                Mandar("""{"id":2,"metodo":"inicio.configurar","args":{"usuario":"Ana","nip":"1234","config":{}}}""");
                // The test expects these 50 copies to show up in the log as 10.
                Assert.True(Mandar("""{"id":3,"metodo":"sistema.imprimir","args":{"papel":"ticket58","altoMm":100,"copias":50}}""").GetProperty("ok").GetBoolean());
                Assert.StartsWith("La impresora “Nadie” no está disponible.",
                    Mandar("""{"id":4,"metodo":"sistema.imprimir","args":{"impresora":"Nadie"}}""").GetProperty("error").GetString());
                Assert.Equal(pdf, Mandar(JsonSerializer.Serialize(new { id = 5, metodo = "sistema.pdf", args = new { papel = "ticket80", altoMm = 2000, ruta = pdf } }))
                    .GetProperty("datos").GetString());
            }
            finally { p.Kill(); }
            // Waiting after Kill lets the asynchronous stderr reader finish before the log is
            // checked.
            p.WaitForExit();
        }
        // 80 mm is 80 / 25.4 × 72 ≈ 226.77 points; the 2000 mm height appears as 2880 points,
        // which is 40 in.
        Assert.Contains("/MediaBox [0 0 226.77 2880]", File.ReadAllText(pdf));
        lock (errores)
        {
            Assert.Contains("imprime 2.283 x 4.337 in, 10 copias", errores.ToString());
            // The stub logs "no existe" when the page navigates to a mapped file that is not
            // there.
            Assert.DoesNotContain("no existe", errores.ToString());
        }
    }

    [Fact]
    public void LaVentanaRecuerdaTamanoYPosicion()
    {
        var ventana = Programa.Armar().Ventana;
        Assert.Equal(("DRAVONIX Escritorio", FormWindowState.Maximized), (ventana.Text, ventana.WindowState));
        ventana.Show();
        ventana.WindowState = FormWindowState.Normal;
        ventana.Bounds = new Rectangle(40, 30, 1100, 700);
        ventana.Close();
        Assert.Equal(new Rectangle(40, 30, 1100, 700), Programa.Armar().Ventana.Bounds);

        File.WriteAllText(Path.Combine(Datos, "escritorio", "ventana.json"), """{"X":-9000,"Y":-9000,"W":1100,"H":700,"Max":false}""");
        Assert.NotEqual(-9000, Programa.Armar().Ventana.Left);
    }
}
