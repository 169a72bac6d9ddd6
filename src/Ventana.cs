using System.Diagnostics;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Dravonix.Escritorio;

/// <summary>Ventana principal: un WebView2 que ocupa toda la ventana.</summary>
public sealed class Ventana : Form
{
    private readonly AppEscritorio _app;
    private readonly Puente _puente;
    private readonly WebView2 _web = new()
    {
        Dock = DockStyle.Fill,
        DefaultBackgroundColor = Color.FromArgb(246, 247, 251),
    };

    /// <summary>Núcleo del WebView2.</summary>
    public CoreWebView2 Web => _web.CoreWebView2;
    private readonly string _estadoVentana;

    public Ventana(AppEscritorio app, Puente puente)
    {
        _app = app;
        _puente = puente;
        _estadoVentana = Path.Combine(app.CarpetaDatos, "ventana.json");
        Text = app.Nombre;
        Icon = app.Icono;
        MinimumSize = new Size(1024, 680);
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1366, 820);
        BackColor = Color.FromArgb(246, 247, 251);

        Controls.Add(_web);

        RestaurarPosicion();
        Load += async (_, _) => await Iniciar();
        FormClosing += (_, _) => GuardarPosicion();
    }

    private async Task Iniciar()
    {
        var opciones = new CoreWebView2EnvironmentOptions { Language = "es-MX" };
        // En pruebas automáticas se activa el puerto de depuración para inspeccionar el DOM. NUNCA en entrega.
        if (int.TryParse(Environment.GetEnvironmentVariable("DRAVONIX_DEPURAR"), out var puerto))
            opciones.AdditionalBrowserArguments = $"--remote-debugging-port={puerto}";
        var entorno = await CoreWebView2Environment.CreateAsync(
            null, Path.Combine(_app.CarpetaDatos, "WebView2"), opciones);

        await _web.EnsureCoreWebView2Async(entorno);
        // Herramientas de desarrollo, menú contextual y atajos del navegador solo con el puerto de depuración activo.
        var dev = puerto > 0;
        var nucleo = _web.CoreWebView2;
        nucleo.Settings.AreDevToolsEnabled = dev;
        nucleo.Settings.AreDefaultContextMenusEnabled = dev;
        nucleo.Settings.IsStatusBarEnabled = false;
        nucleo.Settings.IsSwipeNavigationEnabled = false;
        nucleo.Settings.IsGeneralAutofillEnabled = false;
        nucleo.Settings.IsPasswordAutosaveEnabled = false;
        nucleo.Settings.AreBrowserAcceleratorKeysEnabled = dev;

        // La interfaz se sirve desde el disco propio del programa, nunca desde Internet.
        nucleo.SetVirtualHostNameToFolderMapping(
            "app.dravonix", Path.Combine(AppContext.BaseDirectory, "wwwroot"),
            CoreWebView2HostResourceAccessKind.Deny);

        nucleo.NewWindowRequested += (_, e) => { e.Handled = true; AbrirExterno(e.Uri); };
        nucleo.NavigationStarting += (_, e) =>
        {
            // Toda navegación fuera del host virtual se cancela y pasa al navegador del sistema:
            // la ventana solo muestra páginas de la carpeta wwwroot local.
            if (!e.Uri.StartsWith("https://app.dravonix/")) { e.Cancel = true; AbrirExterno(e.Uri); }
        };
        nucleo.WebMessageReceived += async (_, e) =>
        {
            // La página recibe una sola respuesta por mensaje; no se manda si la ventana se cerró
            // mientras se esperaba.
            var respuesta = await _puente.Atender(e.WebMessageAsJson, EnUi);
            if (!IsDisposed) nucleo.PostWebMessageAsJson(respuesta);
        };

        nucleo.Navigate("https://app.dravonix/index.html");
    }

    /// <summary>Ejecuta una función asíncrona en el hilo de la interfaz y espera su resultado.</summary>
    private Task<object?> EnUi(Func<Task<object?>> f)
    {
        var tcs = new TaskCompletionSource<object?>();
        // BeginInvoke manda el trabajo al hilo de la interfaz y la tarea termina cuando f termina:
        // desde cualquier hilo se puede esperar; una excepción de f falla la tarea en vez de
        // llegar al ciclo de mensajes.
        BeginInvoke(new Action(async () =>
        {
            try { tcs.SetResult(await f()); }
            catch (Exception ex) { tcs.SetException(ex); }
        }));
        return tcs.Task;
    }

    private static void AbrirExterno(string uri)
    {
        // Solo dejar salir enlaces http(s)/mailto/tel; cualquier otro esquema se ignora.
        if (uri.StartsWith("https://") || uri.StartsWith("http://") || uri.StartsWith("mailto:") || uri.StartsWith("tel:"))
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
    }

    /// <summary>Imprime la página; con dialogo=true muestra el diálogo de impresión del navegador.</summary>
    public async Task<bool> Imprimir(string? impresora, double anchoPulgadas, double altoPulgadas, bool dialogo, int copias = 1)
    {
        var nucleo = _web.CoreWebView2;
        // Con diálogo devuelve true enseguida: el usuario aún no ha impreso nada.
        if (dialogo) { nucleo.ShowPrintUI(CoreWebView2PrintDialogKind.Browser); return true; }

        var ajustes = nucleo.Environment.CreatePrintSettings();
        ajustes.ShouldPrintBackgrounds = true;
        ajustes.ShouldPrintHeaderAndFooter = false;
        ajustes.MarginTop = ajustes.MarginBottom = ajustes.MarginLeft = ajustes.MarginRight = 0;
        ajustes.PageWidth = anchoPulgadas;
        ajustes.PageHeight = altoPulgadas;
        // Entre 1 y 10 copias.
        ajustes.Copies = Math.Clamp(copias, 1, 10);
        // Sin nombre de impresora se usa la predeterminada.
        if (!string.IsNullOrWhiteSpace(impresora)) ajustes.PrinterName = impresora;
        var resultado = await nucleo.PrintAsync(ajustes);
        return resultado switch
        {
            CoreWebView2PrintStatus.Succeeded => true,
            CoreWebView2PrintStatus.PrinterUnavailable => throw new ErrorUsuario($"La impresora “{impresora}” no está disponible. Revisa que esté encendida y conectada."),
            _ => throw new ErrorUsuario("No se pudo imprimir. Revisa la impresora en Configuración."),
        };
    }

    /// <summary>Guarda la página como PDF con el tamaño de papel indicado.</summary>
    public async Task<bool> GuardarPdf(string ruta, double anchoPulgadas, double altoPulgadas)
    {
        var ajustes = _web.CoreWebView2.Environment.CreatePrintSettings();
        ajustes.ShouldPrintBackgrounds = true;
        ajustes.ShouldPrintHeaderAndFooter = false;
        ajustes.MarginTop = ajustes.MarginBottom = ajustes.MarginLeft = ajustes.MarginRight = 0;
        ajustes.PageWidth = anchoPulgadas;
        ajustes.PageHeight = altoPulgadas;
        return await _web.CoreWebView2.PrintToPdfAsync(ruta, ajustes);
    }

    // --- recordar tamaño y posición de la ventana ---------------------------------
    private sealed record Estado(int X, int Y, int W, int H, bool Max);

    private void RestaurarPosicion()
    {
        try
        {
            // La primera vez, sin archivo guardado, la ventana abre maximizada.
            if (!File.Exists(_estadoVentana)) { WindowState = FormWindowState.Maximized; return; }
            var e = JsonSerializer.Deserialize<Estado>(File.ReadAllText(_estadoVentana));
            if (e is null) return;
            var r = new Rectangle(e.X, e.Y, e.W, e.H);
            // Los límites guardados valen solo si tocan el área de trabajo de algún monitor: una
            // ventana guardada en un monitor ya desconectado no abre fuera de la pantalla.
            if (Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(r)))
            {
                StartPosition = FormStartPosition.Manual;
                Bounds = r;
            }
            if (e.Max) WindowState = FormWindowState.Maximized;
        }
        catch { }
    }

    private void GuardarPosicion()
    {
        // Los errores de lectura y escritura se ignoran: no recordar la posición nunca debe
        // impedir abrir o cerrar la ventana.
        try
        {
            // Maximizada o minimizada, RestoreBounds tiene el tamaño normal: ese se guarda para
            // la próxima vez.
            var r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            File.WriteAllText(_estadoVentana, JsonSerializer.Serialize(new Estado(r.X, r.Y, r.Width, r.Height, WindowState == FormWindowState.Maximized)));
        }
        catch { }
    }
}
