namespace Dravonix.Escritorio;

using Microsoft.Data.Sqlite;

/// <summary>La base de datos SQLite del programa. Los parámetros van por posición: $1, $2…</summary>
public sealed class BaseDatos
{
    public string Ruta { get; }

    /// <summary>Una base nueva nace, con su carpeta, con el esquema dado.</summary>
    public BaseDatos(string ruta, string esquema)
    {
        Ruta = ruta;
        if (File.Exists(ruta)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
        using var c = Abrir();
        Ejecutar(c, esquema);
    }

    public SqliteConnection Abrir()
    {
        var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Ruta }.ToString());
        c.Open();
        return c;
    }

    // CreateCommand toma la transacción abierta en la conexión.
    static SqliteCommand Comando(SqliteConnection c, string sql, object?[] p)
    {
        var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        for (var i = 0; i < p.Length; i++) cmd.Parameters.AddWithValue("$" + (i + 1), p[i] ?? DBNull.Value);
        return cmd;
    }

    public static int Ejecutar(SqliteConnection c, string sql, params object?[] p)
    {
        using var cmd = Comando(c, sql, p);
        return cmd.ExecuteNonQuery();
    }

    public static object? Escalar(SqliteConnection c, string sql, params object?[] p)
    {
        using var cmd = Comando(c, sql, p);
        return cmd.ExecuteScalar() is var r and not DBNull ? r : null;
    }

    /// <summary>Inserta y da el id de la fila nueva.</summary>
    public static long Insertar(SqliteConnection c, string sql, params object?[] p)
    {
        Ejecutar(c, sql, p);
        return (long)Escalar(c, "SELECT last_insert_rowid()")!;
    }

    public static List<Dictionary<string, object?>> Filas(SqliteConnection c, string sql, params object?[] p)
    {
        using var cmd = Comando(c, sql, p);
        using var r = cmd.ExecuteReader();
        var filas = new List<Dictionary<string, object?>>();
        while (r.Read())
        {
            var fila = new Dictionary<string, object?>();
            for (var i = 0; i < r.FieldCount; i++) fila[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
            filas.Add(fila);
        }
        return filas;
    }

    public static Dictionary<string, object?>? Fila(SqliteConnection c, string sql, params object?[] p) =>
        Filas(c, sql, p).FirstOrDefault();

    /// <summary>Copia coherente de la base en uso, con el respaldo en línea de SQLite.</summary>
    public void Respaldar(string destino)
    {
        using var c = Abrir();
        using var d = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = destino, Pooling = false }.ToString());
        c.BackupDatabase(d);
    }

    /// <summary>La base en uso toma el contenido de un respaldo que tenga la tabla <paramref name="tablaFirma"/>.</summary>
    public void Restaurar(string origen, string tablaFirma)
    {
        using var o = new SqliteConnection(new SqliteConnectionStringBuilder
            { DataSource = origen, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        bool firmado;
        try
        {
            o.Open();
            firmado = Convert.ToInt64(Escalar(o, "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = $1", tablaFirma)) > 0;
        }
        catch (SqliteException) { firmado = false; }
        if (!firmado) throw new ErrorUsuario("El archivo no es un respaldo de este programa.");
        using var c = Abrir();
        o.BackupDatabase(c);
    }
}
