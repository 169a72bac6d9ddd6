/*
 * Manages user accounts, PIN sign-in, the shared `Sesion` object, the key–value `config` table and
 * the `bitacora` log. First-run setup creates the first administrator only while the users table
 * is empty, and fills the session. Sign-in and sign-out update that same session, which
 * `Registrar` then reads to stamp each log entry with the user's name. Failed sign-ins are counted
 * in memory on this instance, so a restart clears both the count and any lockout. Admin editing
 * keeps at least one active administrator and stops the current user from removing their own admin
 * access.
 */
namespace Dravonix.Escritorio;

using System.Text.Json;
using Microsoft.Data.Sqlite;

/// <summary>Usuarios, NIP, sesión y bitácora.</summary>
public sealed class Usuarios(BaseDatos db, Sesion sesion, Action<SqliteConnection, JsonElement>? alConfigurar = null)
{
    /// <summary>
    /// Consecutive failed sign-ins and the end of the current lockout; `DateTime.MinValue` means no
    /// lockout.
    /// </summary>
    int _fallos; DateTime _bloqueoHasta = DateTime.MinValue;

    /// <summary>Apuntes de bitácora que <i>cualquier</i> programa tiene que dejar: la
    /// tabla la define el kit, el cuaderno la llena.</summary>
    public static void Registrar(SqliteConnection c, Sesion s, string accion, string detalle = "") =>
        BaseDatos.Ejecutar(c, "INSERT INTO bitacora (usuario, accion, detalle) VALUES ($1,$2,$3)",
            [s.Nombre, accion, detalle]);

    // ---------- Inicio y sesión ----------

    [Metodo("sesion.estado", Rol = "")]
    public object Estado()
    {
        using var c = db.Abrir();
        // True only when no user rows exist, active or not.
        var primera = Convert.ToInt64(BaseDatos.Escalar(c, "SELECT COUNT(*) FROM usuarios")) == 0;
        return new
        {
            HayUsuarios = !primera,
            Sesion = sesion.Activa ? new { sesion.UsuarioId, sesion.Nombre, sesion.Rol } : null,
            Usuarios = BaseDatos.Filas(c, "SELECT id, nombre, rol FROM usuarios WHERE activo = 1 ORDER BY nombre"),
            Config = Config(c),
        };
    }

    /// <summary>
    /// Builds a dictionary from every row of the config table, cast to strings.
    /// </summary>
    public static Dictionary<string, string> Config(SqliteConnection c) =>
        BaseDatos.Filas(c, "SELECT clave, valor FROM config")
            .ToDictionary(f => (string)f["clave"]!, f => (string)f["valor"]!);

    [Metodo("inicio.configurar", Rol = "")]
    public object Configurar(JsonElement a)
    {
        using var c = db.Abrir();
        // Once any user exists, setup refuses to run again.
        if (Convert.ToInt64(BaseDatos.Escalar(c, "SELECT COUNT(*) FROM usuarios")) > 0)
            throw new ErrorUsuario("La aplicación ya está configurada.");

        var nombre = Args.Str(a, "usuario", 80, requerido: true, etiqueta: "tu nombre");
        var nip = Args.Str(a, "nip");
        Seguridad.ValidarNip(nip);
        // Config, the admin row, the hook's writes and the log entry commit together; if any step
        // throws, the transaction is disposed without a commit and the writes are rolled back.
        using var t = c.BeginTransaction();
        // The "config" object is required here; each value is stored as trimmed text.
        foreach (var campo in a.GetProperty("config").EnumerateObject())
            BaseDatos.Ejecutar(c, "INSERT OR REPLACE INTO config (clave, valor) VALUES ($1,$2)",
                [campo.Name, campo.Value.ToString().Trim()]);
        var id = BaseDatos.Insertar(c, "INSERT INTO usuarios (nombre, rol, nip) VALUES ($1,'admin',$2)",
            [nombre, Seguridad.Hash(nip)]);
        // The session is filled before `Registrar` so the log entry carries the new
        // administrator's name.
        sesion.UsuarioId = id; sesion.Nombre = nombre; sesion.Rol = "admin";
        // The optional hook runs on the same connection inside the transaction and receives the
        // full setup arguments.
        alConfigurar?.Invoke(c, a);
        Registrar(c, sesion, "INICIO", "Configuración inicial");
        t.Commit();
        return Estado();
    }

    [Metodo("sesion.entrar", Rol = "")]
    public object Entrar(JsonElement a)
    {
        if (DateTime.Now < _bloqueoHasta)
            throw new ErrorUsuario($"Demasiados intentos. Espera {(int)(_bloqueoHasta - DateTime.Now).TotalSeconds + 1} segundos.");
        using var c = db.Abrir();
        // Inactive users cannot sign in.
        var u = BaseDatos.Fila(c, "SELECT id, nombre, rol, nip FROM usuarios WHERE id = $1 AND activo = 1",
            Args.Long(a, "id"));
        // An unknown id and a wrong PIN give the same message, and both count as a failure.
        if (u == null || !Seguridad.Verificar(Args.Str(a, "nip"), (string)u["nip"]!))
        {
            // On the fifth consecutive failure sign-in is blocked for 30 seconds and the counter
            // starts again from zero.
            if (++_fallos >= 5) { _bloqueoHasta = DateTime.Now.AddSeconds(30); _fallos = 0; }
            throw new ErrorUsuario("NIP incorrecto.");
        }
        _fallos = 0;
        sesion.UsuarioId = (long)u["id"]!; sesion.Nombre = (string)u["nombre"]!; sesion.Rol = (string)u["rol"]!;
        Registrar(c, sesion, "ENTRADA");
        return Estado();
    }

    [Metodo("sesion.salir")]
    public object Salir() { sesion.UsuarioId = null; sesion.Nombre = ""; sesion.Rol = ""; return Estado(); }

    [Metodo("sesion.cambiarNip")]
    public object CambiarNip(JsonElement a)
    {
        using var c = db.Abrir();
        // The current PIN is checked against the row of the signed-in user before the new one is
        // validated and stored as a hash.
        var nip = (string)BaseDatos.Escalar(c, "SELECT nip FROM usuarios WHERE id = $1", [sesion.UsuarioId])!;
        if (!Seguridad.Verificar(Args.Str(a, "actual"), nip))
            throw new ErrorUsuario("Tu NIP actual no es correcto.");
        var nuevo = Args.Str(a, "nuevo");
        Seguridad.ValidarNip(nuevo);
        BaseDatos.Ejecutar(c, "UPDATE usuarios SET nip = $1 WHERE id = $2", [Seguridad.Hash(nuevo), sesion.UsuarioId]);
        Registrar(c, sesion, "NIP", "Cambió su NIP");
        return true;
    }

    // ---------- Usuarios (admin) ----------

    [Metodo("usuarios.listar", Rol = "admin")]
    public object Listar()
    {
        using var c = db.Abrir();
        // Active users are listed first, then by name.
        return BaseDatos.Filas(c, "SELECT id, nombre, rol, activo, creado FROM usuarios ORDER BY activo DESC, nombre");
    }

    [Metodo("usuarios.guardar", Rol = "admin")]
    public object Guardar(JsonElement a)
    {
        using var c = db.Abrir();
        long? id = Args.LongONull(a, "id");
        var nombre = Args.Str(a, "nombre", 80, requerido: true, etiqueta: "el nombre");
        var rol = Args.Str(a, "rol", 20, requerido: true, etiqueta: "el rol");
        var activo = Args.Bool(a, "activo");
        var nip = Args.Str(a, "nip");
        // On an edit, an empty PIN keeps the existing one; a PIN that is given must pass
        // validation in both cases.
        if (nip.Length > 0) Seguridad.ValidarNip(nip);
        if (id == null)
        {
            if (nip.Length == 0) throw new ErrorUsuario("Asigna un NIP al usuario nuevo.");
            // New users are always created active, whatever `activo` says.
            id = BaseDatos.Insertar(c, "INSERT INTO usuarios (nombre, rol, nip, activo) VALUES ($1,$2,$3,1)",
                [nombre, rol, Seguridad.Hash(nip)]);
            Registrar(c, sesion, "USUARIO", $"Alta de {nombre} ({rol})");
            return id;
        }

        if (id == sesion.UsuarioId && (!activo || rol != "admin"))
            throw new ErrorUsuario("No puedes quitarte el acceso de administrador a ti mismo.");
        // Counts the other active admins; if none remain and this edit would deactivate or demote
        // the user, the change is refused. For example, with one active admin, changing that
        // admin's role fails.
        if (Convert.ToInt64(BaseDatos.Escalar(c, "SELECT COUNT(*) FROM usuarios WHERE rol = 'admin' AND activo = 1 AND id <> $1", [id])) == 0 && (!activo || rol != "admin"))
            throw new ErrorUsuario("Debe quedar al menos un administrador activo.");
        BaseDatos.Ejecutar(c, "UPDATE usuarios SET nombre = $1, rol = $2, activo = $3 WHERE id = $4", [nombre, rol, activo ? 1 : 0, id]);
        if (nip.Length > 0) BaseDatos.Ejecutar(c, "UPDATE usuarios SET nip = $1 WHERE id = $2", [Seguridad.Hash(nip), id]);
        Registrar(c, sesion, "USUARIO", "Cambios en " + nombre + (nip.Length > 0 ? " (NIP nuevo)" : ""));
        return id;
    }

    // ---------- Configuración ----------

    [Metodo("config.guardar", Rol = "admin")]
    public object GuardarConfig(JsonElement a)
    {
        using var c = db.Abrir();
        using var t = c.BeginTransaction();
        // String values are trimmed; other JSON values are stored as their raw text, so the number
        // 5 becomes "5".
        foreach (var campo in a.EnumerateObject())
            BaseDatos.Ejecutar(c, "INSERT OR REPLACE INTO config (clave, valor) VALUES ($1,$2)",
                [campo.Name, campo.Value.ValueKind == JsonValueKind.String ? campo.Value.GetString()!.Trim() : campo.Value.ToString()]);
        // The log records only which keys changed, not their values.
        Registrar(c, sesion, "CONFIG", string.Join(", ", a.EnumerateObject().Select(p => p.Name)));
        t.Commit();
        return Config(c);
    }

    /// <summary>Configuración propia de <b>esta</b> computadora (claves «estacion.»), no de
    /// la empresa. No exige rol administrador: son preferencias del equipo.</summary>
    [Metodo("config.estacion")]
    public object Estacion(JsonElement a)
    {
        using var c = db.Abrir();
        // Only keys starting with "estacion." are stored, and the rest are silently ignored; this
        // runs without a transaction and writes no log entry.
        foreach (var campo in a.EnumerateObject().Where(p => p.Name.StartsWith("estacion.")))
            BaseDatos.Ejecutar(c, "INSERT OR REPLACE INTO config (clave, valor) VALUES ($1,$2)",
                [campo.Name, campo.Value.ToString()]);
        return Config(c);
    }

    [Metodo("bitacora.listar", Rol = "admin")]
    public object Bitacora()
    {
        using var c = db.Abrir();
        // Returns only the 300 most recent entries, newest first by id.
        return BaseDatos.Filas(c, "SELECT fecha, usuario, accion, detalle FROM bitacora ORDER BY id DESC LIMIT 300");
    }
}
