namespace Dravonix.Escritorio;

using System.Reflection;
using System.Text.Json;

/// <summary>Marca un método que la página puede llamar por su nombre.</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class MetodoAttribute(string nombre) : Attribute
{
    public string Nombre => nombre;
    /// <summary><c>""</c> cualquiera; sin poner, un usuario con sesión; <c>"admin"</c>, un administrador con sesión.</summary>
    public string? Rol { get; set; }
    /// <summary>Corre en el hilo de la ventana (diálogos, impresión).</summary>
    public bool Ui { get; set; }
}

/// <summary>Un error cuyo texto es para el usuario: la página lo muestra tal cual.</summary>
public sealed class ErrorUsuario(string mensaje) : Exception(mensaje);

/// <summary>El puente entre la página y los <see cref="MetodoAttribute"/> de estos objetos.</summary>
public sealed class Puente(Sesion sesion, params object[] objetos)
{
    static readonly JsonElement SinArgs = JsonDocument.Parse("{}").RootElement;

    readonly Dictionary<string, (object Objeto, MethodInfo Info, MetodoAttribute Marca)> _metodos =
        (from o in objetos
         from m in o.GetType().GetMethods()
         let marca = m.GetCustomAttribute<MetodoAttribute>()
         where marca != null
         select (o, m, marca)).ToDictionary(x => x.marca.Nombre);

    /// <summary>Atiende un mensaje de la página <c>{id, metodo, args}</c> y da exactamente una respuesta.</summary>
    public async Task<string> Atender(string json, Func<Func<Task<object?>>, Task<object?>> enUi)
    {
        JsonElement? id = null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var raiz = doc.RootElement;
            if (raiz.TryGetProperty("id", out var i)) id = i.Clone();
            var nombre = raiz.GetProperty("metodo").GetString()!;
            if (!_metodos.TryGetValue(nombre, out var m)) throw new ErrorUsuario($"No existe la función «{nombre}».");
            if (m.Marca.Rol != "" && !sesion.Activa) throw new ErrorUsuario("Inicia sesión para continuar.");
            if (m.Marca.Rol is { Length: > 0 } rol && sesion.Rol != rol) throw new ErrorUsuario("No tienes permiso para hacer esto.");
            var args = raiz.TryGetProperty("args", out var a) && a.ValueKind != JsonValueKind.Null ? a : SinArgs;
            object?[] parametros = m.Info.GetParameters().Length == 0 ? [] : [args];

            async Task<object?> Llamar()
            {
                var r = m.Info.Invoke(m.Objeto, parametros);
                if (r is Task t) { await t; r = t.GetType().GetProperty("Result")!.GetValue(t); }
                return r;
            }
            var datos = m.Marca.Ui ? await enUi(Llamar) : await Task.Run(Llamar);
            return JsonSerializer.Serialize(new { id, ok = true, datos });
        }
        catch (Exception ex)
        {
            var e = ex is TargetInvocationException { InnerException: { } interno } ? interno : ex;
            if (e is not ErrorUsuario) Console.Error.WriteLine(e);
            return JsonSerializer.Serialize(new { id, ok = false,
                error = e is ErrorUsuario ? e.Message : "Algo salió mal. Intenta de nuevo." });
        }
    }
}
