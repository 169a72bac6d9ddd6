namespace Dravonix.Escritorio;

/// <summary>Esquema base de la base de datos.</summary>
public static class EsquemaComun
{
    /// <summary>
    /// Las fechas se guardan como texto en hora local, y el detalle vacío por omisión deja escribir en
    /// la bitácora sin detalle.
    /// </summary>
    public const string Sql = """
        CREATE TABLE usuarios (
          id INTEGER PRIMARY KEY AUTOINCREMENT,
          nombre TEXT NOT NULL,
          rol TEXT NOT NULL,
          nip TEXT NOT NULL,
          activo INTEGER NOT NULL DEFAULT 1,
          creado TEXT NOT NULL DEFAULT (datetime('now','localtime'))
        );
        CREATE TABLE config (clave TEXT PRIMARY KEY, valor TEXT NOT NULL);
        CREATE TABLE bitacora (
          id INTEGER PRIMARY KEY AUTOINCREMENT,
          fecha TEXT NOT NULL DEFAULT (datetime('now','localtime')),
          usuario TEXT NOT NULL,
          accion TEXT NOT NULL,
          detalle TEXT NOT NULL DEFAULT ''
        );
        """;
}
