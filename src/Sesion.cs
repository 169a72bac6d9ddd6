namespace Dravonix.Escritorio;

/// <summary>Quién tiene abierta la sesión en este programa.</summary>
public sealed class Sesion
{
    public long? UsuarioId { get; set; }
    public string Nombre { get; set; } = "";
    public string Rol { get; set; } = "";
    public bool Activa => UsuarioId != null;
}
