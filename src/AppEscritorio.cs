namespace Dravonix.Escritorio;

/// <summary>Cada programa declara quién es y toma del kit todo lo de escritorio.</summary>
public sealed class AppEscritorio
{
    /// <summary>Carpeta de sus datos: <c>%LOCALAPPDATA%\DRAVONIX\&lt;id&gt;</c>.</summary>
    public required string Id { get; init; }
    public required string Nombre { get; init; }
    public required string Version { get; init; }
    public required Icon Icono { get; init; }
    /// <summary>Roles que el cuaderno reconoce; el kit suma el suyo.</summary>
    public string[] Roles { get; init; } = ["admin"];

    public string CarpetaDatos
    {
        get
        {
            // Carpeta alterna de datos (p.ej. unidad compartida): DRAVONIX_DATOS=Z:\
            var alterna = Environment.GetEnvironmentVariable("DRAVONIX_DATOS");
            // An empty DRAVONIX_DATOS counts as unset. Either way the Id is appended, so each
            // program gets its own subfolder, e.g. Z:\<Id> or the local app data path plus
            // DRAVONIX\<Id>.
            return Path.Combine(alterna is { Length: > 0 } ? alterna
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DRAVONIX"), Id);
        }
    }
}
