// SUSTITUTO de Microsoft.Web.WebView2 (el motor de navegador Edge WebView2, que fuera de Windows no
// corre). Solo tiene los tipos y miembros que usan Ventana.cs y Sistema.cs, declarados como en el SDK.
// No pinta nada: la "página" es la entrada estándar (un JSON por línea = un mensaje de la página) y
// cada respuesta que el programa le manda sale como una línea en la salida estándar.
using System.Drawing;
using System.Drawing.Printing;
using System.Text;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny }
    public enum CoreWebView2PrintDialogKind { Browser }
    public enum CoreWebView2PrintStatus { Succeeded, PrinterUnavailable }

    public class CoreWebView2EnvironmentOptions
    {
        public string AdditionalBrowserArguments { get; set; }
        public string Language { get; set; }
    }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        /// <summary>
        /// This stub returns fixed text; the real call reports the version of the installed
        /// WebView2 runtime.
        /// </summary>
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null) =>
            "sustituto de WebView2 (sin motor de navegador)";

        public CoreWebView2PrintSettings CreatePrintSettings() => new();
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsSwipeNavigationEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
    }

    public class CoreWebView2PrintSettings
    {
        public bool ShouldPrintBackgrounds { get; set; }
        public bool ShouldPrintHeaderAndFooter { get; set; }
        public double MarginTop { get; set; }
        public double MarginBottom { get; set; }
        public double MarginLeft { get; set; }
        public double MarginRight { get; set; }
        public double PageWidth { get; set; } = 8.5;
        public double PageHeight { get; set; } = 11;
        public int Copies { get; set; } = 1;
        public string PrinterName { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
    {
        public string Uri { get; } = uri;
        public bool Cancel { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs(string json) : EventArgs
    {
        public string WebMessageAsJson { get; } = json;
    }

    public class CoreWebView2(CoreWebView2Environment entorno, Control control)
    {
        readonly Dictionary<string, string> _carpetas = new(StringComparer.OrdinalIgnoreCase);
        bool _leyendo;

        public CoreWebView2Environment Environment { get; } = entorno;
        public CoreWebView2Settings Settings { get; } = new();

#pragma warning disable CS0067 // Nada abre ventanas nuevas sin motor.
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
#pragma warning restore CS0067
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath,
            CoreWebView2HostResourceAccessKind accessKind) => _carpetas[hostName] = folderPath;

        /// <summary>
        /// This stub loads no page. It only raises NavigationStarting and logs a mapped file that
        /// does not exist, and on its first call it starts reading standard input as page messages.
        /// The real control renders the address.
        /// </summary>
        public void Navigate(string uri)
        {
            var e = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, e);
            if (e.Cancel) return;
            var u = new Uri(uri);
            if (_carpetas.TryGetValue(u.Host, out var carpeta)
                && !File.Exists(Path.Combine(carpeta, Uri.UnescapeDataString(u.AbsolutePath.TrimStart('/')))))
                Console.Error.WriteLine($"WebView2 (sustituto): no existe {u.AbsolutePath} en {carpeta}");
            if (_leyendo) return;
            _leyendo = true;
            // La página: cada línea de la entrada estándar es un mensaje, entregado en el hilo de la ventana.
            new Thread(() =>
            {
                while (Console.In.ReadLine() is { } linea)
                {
                    var mensaje = linea;
                    if (mensaje.Trim().Length > 0)
                        control.BeginInvoke(new Action(() => WebMessageReceived?.Invoke(this, new(mensaje))));
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The real control delivers the message to the page's script; here it becomes a line on
        /// standard output.
        /// </summary>
        public void PostWebMessageAsJson(string webMessageAsJson) => Console.Out.WriteLine(webMessageAsJson);

        public void ShowPrintUI(CoreWebView2PrintDialogKind printDialogKind) =>
            Console.Error.WriteLine($"WebView2 (sustituto): diálogo de impresión ({printDialogKind})");

        /// <summary>
        /// This stub prints nothing. It only checks that a named printer is installed and logs the
        /// settings, while the real call sends the page to the printer.
        /// </summary>
        public Task<CoreWebView2PrintStatus> PrintAsync(CoreWebView2PrintSettings printSettings)
        {
            var nombre = printSettings.PrinterName;
            if (!string.IsNullOrEmpty(nombre) && !PrinterSettings.InstalledPrinters.Cast<string>().Contains(nombre))
                return Task.FromResult(CoreWebView2PrintStatus.PrinterUnavailable);
            Console.Error.WriteLine(FormattableString.Invariant(
                $"WebView2 (sustituto): imprime {printSettings.PageWidth:0.###} x {printSettings.PageHeight:0.###} in, {printSettings.Copies} copias, impresora «{nombre}»"));
            return Task.FromResult(CoreWebView2PrintStatus.Succeeded);
        }

        /// <summary>Escribe un PDF válido de una página en blanco del tamaño pedido.</summary>
        public Task<bool> PrintToPdfAsync(string ResultFilePath, CoreWebView2PrintSettings printSettings)
        {
            string[] objetos =
            [
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                FormattableString.Invariant(
                    $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {printSettings.PageWidth * 72:0.##} {printSettings.PageHeight * 72:0.##}] >>"),
            ];
            var pdf = new StringBuilder("%PDF-1.4\n");
            var posiciones = new List<int>();
            for (var i = 0; i < objetos.Length; i++)
            {
                posiciones.Add(pdf.Length);
                pdf.Append($"{i + 1} 0 obj\n{objetos[i]}\nendobj\n");
            }
            var xref = pdf.Length;
            pdf.Append($"xref\n0 {objetos.Length + 1}\n0000000000 65535 f \n");
            foreach (var p in posiciones) pdf.Append($"{p:D10} 00000 n \n");
            pdf.Append($"trailer\n<< /Size {objetos.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            try { File.WriteAllText(ResultFilePath, pdf.ToString(), Encoding.ASCII); }
            catch (IOException) { return Task.FromResult(false); }
            return Task.FromResult(true);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            // The environment is passed on as given, so a null one leaves Environment null; the
            // real control creates a default environment instead.
            CoreWebView2 ??= new CoreWebView2(environment, this);
            return Task.CompletedTask;
        }
    }
}
