/*
 * Exposes operating-system services to the app's callable methods: system information, printing,
 * PDF export, database backup and restore, picking a file and returning its bytes, and opening
 * files or the data folder with the system's default program. Paper sizes come from one shared
 * table in inches, and printing and PDF export turn the `papel` and `altoMm` arguments into a
 * width and height the same way. Dialogs and output go through the window returned by `ventana`,
 * while backup and restore are handed to `BaseDatos`.
 */
namespace Dravonix.Escritorio;

using System.Diagnostics;
using System.Drawing.Printing;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

/// <summary>Archivos, papeles, impresión: lo que necesita acceso al sistema operativo.</summary>
public sealed class Sistema(AppEscritorio app, BaseDatos db, string tablaFirma, Func<Ventana> ventana)
{
    // Papeles estándar, en pulgadas (ancho, alto).
    static readonly Dictionary<string, (double W, double H)> Papeles = new()
    {
        ["ticket58"]    = (58 / 25.4, 11.0),
        ["ticket80"]    = (80 / 25.4, 11.0),
        ["carta"]       = (8.5, 11.0),
        ["mediacarta"]  = (8.5, 5.5),
    };

    // ---------- Sistema ----------

    [Metodo("sistema.info", Rol = "")]
    public object Info()
    {
        return new
        {
            app.Nombre,
            app.Version,
            Datos = db.Ruta,
            Impresoras = PrinterSettings.InstalledPrinters.Cast<string>().ToArray(),
            // La impresora predeterminada de Windows.
            ImpresoraPredeterminada = new PrinterSettings().PrinterName,
            // El motor que pinta el sistema.
            Navegador = CoreWebView2Environment.GetAvailableBrowserVersionString(),
        };
    }

    [Metodo("sistema.imprimir", Ui = true)]
    public async Task<object> Imprimir(JsonElement a)
    {
        // An unknown paper name falls back to letter size, 8.5 by 11 inches; a name that starts
        // with "ticket" but is not in the table keeps that 8.5-inch width and only gets the
        // computed height.
        var papel = Papeles.GetValueOrDefault(Args.Str(a, "papel", 500), Papeles["carta"]);
        var alto = papel.H;
        if (Args.Str(a, "papel", 500).StartsWith("ticket"))
        {
            // El ticket mide lo que el sistema calculó: se imprime ese alto y nada más.
            var mm = Args.Dec(a, "altoMm", 200);
            // Millimetres become inches plus 0.4 of margin, clamped to 2–40 inches; for example
            // 120 mm gives 4.72 + 0.4 = 5.12 inches, and 20 mm gives 1.19 and is raised to 2.
            alto = Math.Clamp((double)mm / 25.4 + 0.4/*márgenes*/, 2, 40);
        }
        await ventana().Imprimir(Args.StrONull(a, "impresora", 500), papel.W, alto,
            Args.Bool(a, "dialogo"), (int)Args.Long(a, "copias", 1));
        return true;
    }

    [Metodo("sistema.pdf", Ui = true)]
    public async Task<object?> Pdf(JsonElement a)
    {
        // When DRAVONIX_DEPURAR is set and a `ruta` is given, the PDF goes straight to that path
        // with no dialog and is not opened, and the result is the path or null.
        var prueba = Environment.GetEnvironmentVariable("DRAVONIX_DEPURAR") != null ? Args.StrONull(a, "ruta", 400) : null;
        if (prueba != null)
        {
            var papelP = Papeles.GetValueOrDefault(Args.Str(a, "papel", 500), Papeles["carta"]);
            var altoP = papelP.H;
            if (Args.Str(a, "papel", 500).StartsWith("ticket"))
                altoP = Math.Clamp((double)Args.Dec(a, "altoMm", 200) / 25.4 + 0.4, 2, 40);
            return await ventana().GuardarPdf(prueba, papelP.W, altoP) ? prueba : null;
        }
        using var d = new SaveFileDialog
        {
            Filter = "Documento PDF|*.pdf",
            FileName = Limpiar(Args.Str(a, "nombre", 120)) + ".pdf",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        // Cancelling the dialog returns null instead of raising an error.
        if (d.ShowDialog(ventana()) != DialogResult.OK) return null;
        var papel = Papeles.GetValueOrDefault(Args.Str(a, "papel", 500), Papeles["carta"]);
        var alto = papel.H;
        if (Args.Str(a, "papel", 500).StartsWith("ticket"))
        {
            var mm = Args.Dec(a, "altoMm", 200);
            alto = Math.Clamp((double)mm / 25.4 + 0.4, 2, 40);
        }
        // A failed save becomes a user-facing error; only a successful save is opened and its path
        // returned.
        if (!await ventana().GuardarPdf(d.FileName, papel.W, alto))
            throw new ErrorUsuario("No se pudo guardar el PDF.");
        // Se abre enseguida, como ante cualquier documento.
        Process.Start(AlSistema(d.FileName));
        return d.FileName;
    }

    [Metodo("sistema.respaldar", Rol = "admin", Ui = true)]
    public object? Respaldar()
    {
        using var d = new SaveFileDialog
        {
            Filter = "Respaldo de DRAVONIX|*.db",
            FileName = $"{app.Id}-respaldo-{DateTime.Now:yyyy-MM-dd-HHmm}.db",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        if (d.ShowDialog(ventana()) != DialogResult.OK) return null;
        db.Respaldar(d.FileName);
        return d.FileName;
    }

    [Metodo("sistema.restaurar", Rol = "admin", Ui = true)]
    public object? Restaurar()
    {
        using var d = new OpenFileDialog
        {
            Filter = "Respaldo de DRAVONIX|*.db",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        if (d.ShowDialog(ventana()) != DialogResult.OK) return null;
        // Un respaldo de seguridad del estado actual, por si se eligió mal.
        db.Respaldar(Path.Combine(app.CarpetaDatos, $"antes-de-restaurar-{DateTime.Now:yyyyMMdd-HHmmss}.db"));
        db.Restaurar(d.FileName, tablaFirma);
        return d.FileName;
    }

    [Metodo("sistema.elegirArchivo", Ui = true)]
    public object? ElegirArchivo(JsonElement a)
    {
        // Any filter value other than "imagen" gets the broad documents list plus an "all files"
        // entry.
        var filtro = Args.Str(a, "filtro", 500) switch
        {
            "imagen" => "Imágenes|*.png;*.jpg;*.jpeg;*.webp;*.gif;*.bmp",
            _ => "Documentos e imágenes|*.pdf;*.png;*.jpg;*.jpeg;*.webp;*.gif;*.doc;*.docx;*.xls;*.xlsx;*.txt" +
                 "|Todos los archivos|*.*",
        };
        using var d = new OpenFileDialog
        {
            Filter = filtro,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        if (d.ShowDialog(ventana()) != DialogResult.OK) return null;
        var info = new FileInfo(d.FileName);
        var max = Args.Long(a, "maxMB", 20);
        // The limit is in megabytes of 1024 × 1024 bytes; for example `maxMB` 20 allows up to
        // 20,971,520 bytes.
        if (info.Length > max * 1024 * 1024)
            throw new ErrorUsuario($"El archivo pesa {info.Length / (1024.0 * 1024):0.#} MB; el máximo es {max} MB.");
        // The whole file is read into memory and returned as Base64, with a MIME type chosen from
        // its extension.
        return new { Nombre = info.Name, Tipo = Mime(info.Extension), Tamano = info.Length,
            Datos = Convert.ToBase64String(File.ReadAllBytes(d.FileName)) };
    }

    [Metodo("sistema.abrir")]
    public object Abrir(JsonElement a)
    {
        // A una carpeta temporal propia del programa.
        var carpeta = Path.Combine(Path.GetTempPath(), "DRAVONIX", app.Id);
        Directory.CreateDirectory(carpeta);
        // The name is cleaned of invalid filename characters, and an existing file with the same
        // name in the folder is overwritten.
        var ruta = Path.Combine(carpeta, Limpiar(Args.Str(a, "nombre", 200, requerido: true, etiqueta: "el nombre")));
        File.WriteAllBytes(ruta, Convert.FromBase64String(Args.Str(a, "datos", int.MaxValue, requerido: true, etiqueta: "el archivo")));
        Process.Start(AlSistema(ruta));
        return true;
    }

    [Metodo("sistema.carpetaDatos", Rol = "admin")]
    public object CarpetaDatos()
    {
        Process.Start(AlSistema(app.CarpetaDatos));
        return true;
    }

    // Mono (Linux) no entrega archivos ni carpetas a xdg-open con UseShellExecute: se le llama directo.
    static ProcessStartInfo AlSistema(string ruta) => Environment.OSVersion.Platform == PlatformID.Unix
        ? new ProcessStartInfo("xdg-open", $"\"{ruta}\"") : new ProcessStartInfo(ruta) { UseShellExecute = true };

    static string Limpiar(string nombre)
    {
        // Each invalid character becomes '-'; for example "a:b" becomes "a-b".
        foreach (var c in Path.GetInvalidFileNameChars()) nombre = nombre.Replace(c, '-');
        // An empty name becomes "documento".
        return nombre.Length == 0 ? "documento" : nombre;
    }

    /// <summary>
    /// The extension includes its dot and is compared in lower case, so ".PNG" maps to "image/png";
    /// anything else is "application/octet-stream".
    /// </summary>
    public static string Mime(string ext) => ext.ToLowerInvariant() switch
    {
        ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".webp" => "image/webp",
        ".gif" => "image/gif", ".bmp" => "image/bmp", ".pdf" => "application/pdf", ".txt" => "text/plain",
        ".doc" => "application/msword",
        ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        ".xls" => "application/vnd.ms-excel",
        ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        _ => "application/octet-stream",
    };
}
