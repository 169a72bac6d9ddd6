/*
 * Base for the tests. Each instance sets DRAVONIX_DATOS to a new temp folder before
 * Programa.Armar, so the app's data lands there. The helpers send page messages through a Puente
 * and check the reply's id and ok flag.
 */
using Dravonix.Escritorio;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dravonix.Escritorio.Pruebas;

/// <summary>Cada prueba arma el programa como su arranque, sobre una carpeta de datos temporal nueva.</summary>
public abstract class Prueba
{
    protected readonly string Datos = Path.Combine(Path.GetTempPath(), "dravonix-pruebas", Guid.NewGuid().ToString("N"));
    protected Puente Puente;
    int _id;

    protected Prueba()
    {
        // The variable is process-wide, which is why the assembly disables parallel tests.
        Environment.SetEnvironmentVariable("DRAVONIX_DATOS", Datos);
        Puente = Programa.Armar().Puente;
    }

    /// <summary>Manda lo que mandaría la página y da la respuesta.</summary>
    protected JsonElement Llamar(string metodo, object? args = null, Puente? puente = null)
    {
        // Ids count up per test instance, and the reply must echo the same id.
        var id = ++_id;
        // Responder runs Atender off the test thread and runs methods marked Ui directly, since
        // its enUi just calls the function.
        var r = Responder(JsonSerializer.Serialize(new { id, metodo, args }), puente ?? Puente);
        Assert.Equal(id, r.GetProperty("id").GetInt32());
        return r;
    }

    // Fuera del hilo de la prueba, que no atiende mensajes de ventana.
    protected static JsonElement Responder(string mensaje, Puente puente) =>
        JsonDocument.Parse(Task.Run(() => puente.Atender(mensaje, f => f())).Result).RootElement;

    protected JsonElement Ok(string metodo, object? args = null, Puente? puente = null)
    {
        var r = Llamar(metodo, args, puente);
        Assert.True(r.GetProperty("ok").GetBoolean(), r.ToString());
        return r.GetProperty("datos");
    }

    protected string Error(string metodo, object? args = null, Puente? puente = null)
    {
        var r = Llamar(metodo, args, puente);
        Assert.False(r.GetProperty("ok").GetBoolean(), r.ToString());
        return r.GetProperty("error").GetString()!;
    }

    protected void Configurar() =>
        Ok("inicio.configurar", new { usuario = "Ana", nip = "1234", config = new Dictionary<string, string> { ["negocio.nombre"] = "Tienda" } });

    /// <summary>
    /// Opens the data file reported by sistema.info; because that file exists, the schema is not
    /// run again.
    /// </summary>
    protected BaseDatos Base() => new(Ok("sistema.info").GetProperty("Datos").GetString()!, EsquemaComun.Sql);

    protected static List<string> Acciones(JsonElement bitacora) =>
        bitacora.EnumerateArray().Select(f => f.GetProperty("accion").GetString()!).ToList();
}
