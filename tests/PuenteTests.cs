/*
 * Drives the program through Puente with the messages the page would send, each test starting on
 * an empty data folder. The tests cover first setup, sessions and lockout, users and admin guards,
 * settings, the log, system calls, rejected messages and backup restore.
 */
namespace Dravonix.Escritorio.Pruebas;

/// <summary>Los trabajos por el puente, con los mensajes que manda la página.</summary>
public class PuenteTests : Prueba
{
    [Fact]
    public void PrimeraConfiguracion()
    {
        // sesion.estado answers without a session, and HayUsuarios is false before the first
        // setup.
        Assert.False(Ok("sesion.estado").GetProperty("HayUsuarios").GetBoolean());
        Configurar();
        var estado = Ok("sesion.estado");
        Assert.Equal("admin", estado.GetProperty("Sesion").GetProperty("Rol").GetString());
        Assert.Equal("Tienda", estado.GetProperty("Config").GetProperty("negocio.nombre").GetString());
        using (var c = Base().Abrir())
            Assert.NotEqual("1234", (string)BaseDatos.Escalar(c, "SELECT nip FROM usuarios")!);
        // The log lists the newest entries first, so after setup its only entry is INICIO.
        Assert.Equal(["INICIO"], Acciones(Ok("bitacora.listar")));
        Assert.Equal("La aplicación ya está configurada.", Error("inicio.configurar", new { usuario = "Otro", nip = "9999", config = new { } }));
    }

    [Fact]
    public void EntrarYSalir()
    {
        Configurar();
        Ok("sesion.salir");
        // Ana got id 1 as the first row of the new users table.
        Assert.Equal("NIP incorrecto.", Error("sesion.entrar", new { id = 1, nip = "0000" }));
        Assert.Equal("Ana", Ok("sesion.entrar", new { id = 1, nip = "1234" }).GetProperty("Sesion").GetProperty("Nombre").GetString());
        Assert.Equal("ENTRADA", Acciones(Ok("bitacora.listar"))[0]);
        Ok("sesion.salir");
        // sesion.cambiarNip needs a session, so Puente refuses it before the method runs.
        Assert.Equal("Inicia sesión para continuar.", Error("sesion.cambiarNip", new { actual = "1234", nuevo = "5678" }));
    }

    [Fact]
    public void CincoFallosBloquean()
    {
        Configurar();
        Ok("sesion.salir");
        // Five wrong NIPs lock the user, so the sixth try fails even with the right NIP.
        for (var i = 0; i < 5; i++) Error("sesion.entrar", new { id = 1, nip = "9999" });
        Assert.StartsWith("Demasiados intentos.", Error("sesion.entrar", new { id = 1, nip = "1234" }));
    }

    [Fact]
    public void CambiarNip()
    {
        Configurar();
        Assert.Equal("Tu NIP actual no es correcto.", Error("sesion.cambiarNip", new { actual = "0000", nuevo = "5678" }));
        // The current NIP is right, but the new one has a letter, so it fails the 4-to-8-digit
        // rule.
        Assert.Equal("El NIP debe tener de 4 a 8 dígitos.", Error("sesion.cambiarNip", new { actual = "1234", nuevo = "12a4" }));
        Ok("sesion.cambiarNip", new { actual = "1234", nuevo = "5678" });
        Ok("sesion.salir");
        Ok("sesion.entrar", new { id = 1, nip = "5678" });
    }

    [Fact]
    public void Usuarios()
    {
        Configurar();
        // Without an id, usuarios.guardar creates the user and returns its new id; with an id, it
        // updates that user.
        var id = Ok("usuarios.guardar", new { nombre = "Beto", rol = "cajero", nip = "4321" }).GetInt64();
        Ok("usuarios.guardar", new { id, nombre = "Roberto", rol = "cajero", activo = false });
        var beto = Ok("usuarios.listar").EnumerateArray().Single(u => u.GetProperty("id").GetInt64() == id);
        // activo comes back from SQLite as the integer 0.
        Assert.Equal(("Roberto", 0), (beto.GetProperty("nombre").GetString(), beto.GetProperty("activo").GetInt32()));
        Assert.Equal(["USUARIO", "USUARIO"], Acciones(Ok("bitacora.listar")).Take(2));
        // Sending nip on an update sets a new NIP, which the login below uses.
        Ok("usuarios.guardar", new { id, nombre = "Roberto", rol = "cajero", activo = true, nip = "8765" });
        Ok("sesion.salir");
        Ok("sesion.entrar", new { id, nip = "8765" });
        // Beto is a cajero, so the admin-only list is refused.
        Assert.Equal("No tienes permiso para hacer esto.", Error("usuarios.listar"));
    }

    [Fact]
    public void GuardasDeAdministrador()
    {
        Configurar();
        Assert.Equal("No puedes quitarte el acceso de administrador a ti mismo.",
            Error("usuarios.guardar", new { id = 1, nombre = "Ana", rol = "cajero", activo = true }));
        var beto = Ok("usuarios.guardar", new { nombre = "Beto", rol = "admin", nip = "4321" }).GetInt64();
        // Otra ventana sobre los mismos datos: Beto le quita el rol a Ana mientras Ana sigue dentro.
        var otra = Programa.Armar().Puente;
        Ok("sesion.entrar", new { id = beto, nip = "4321" }, otra);
        Ok("usuarios.guardar", new { id = 1, nombre = "Ana", rol = "cajero", activo = true }, otra);
        // Ana's Sesion in this Puente still says admin, so the call passes Puente's role check.
        // The method itself refuses it, because demoting Beto would leave no active admin.
        Assert.Equal("Debe quedar al menos un administrador activo.",
            Error("usuarios.guardar", new { id = beto, nombre = "Beto", rol = "cajero", activo = true }));
    }

    [Fact]
    public void Configuracion()
    {
        Configurar();
        // The value is trimmed before saving, and the reply is the saved settings.
        Assert.Equal("Súper", Ok("config.guardar", new Dictionary<string, object> { ["negocio.nombre"] = " Súper " })
            .GetProperty("negocio.nombre").GetString());
        Assert.Equal("CONFIG", Acciones(Ok("bitacora.listar"))[0]);
        var id = Ok("usuarios.guardar", new { nombre = "Beto", rol = "cajero", nip = "4321" }).GetInt64();
        Ok("sesion.salir");
        Ok("sesion.entrar", new { id, nip = "4321" });
        Assert.Equal("No tienes permiso para hacer esto.", Error("config.guardar", new Dictionary<string, object> { ["negocio.nombre"] = "X" }));
        // A cajero may save station settings. The reply shows estacion.impresora stored while
        // negocio.nombre keeps "Súper", so the other key was not applied.
        var config = Ok("config.estacion", new Dictionary<string, object> { ["estacion.impresora"] = "Caja", ["negocio.nombre"] = "X" });
        Assert.Equal(("Caja", "Súper"), (config.GetProperty("estacion.impresora").GetString(), config.GetProperty("negocio.nombre").GetString()));
    }

    [Fact]
    public void BitacoraDeLoMasNuevoA300()
    {
        Configurar();
        // Writes 310 entries straight into the database, bypassing Puente.
        using (var c = Base().Abrir())
            for (var i = 1; i <= 310; i++) Escritorio.Usuarios.Registrar(c, new Sesion { Nombre = "Ana" }, "PRUEBA", i.ToString());
        var bitacora = Ok("bitacora.listar");
        // The list stops at 300 entries and starts with the newest one, the 310th.
        Assert.Equal(300, bitacora.GetArrayLength());
        Assert.Equal("310", bitacora[0].GetProperty("detalle").GetString());
    }

    [Fact]
    public void InformacionSinSesion()
    {
        var info = Ok("sistema.info");
        // sistema.info works without a session, and Version is the assembly version cut to three
        // parts.
        Assert.Equal(("DRAVONIX Escritorio", "1.0.0"), (info.GetProperty("Nombre").GetString(), info.GetProperty("Version").GetString()));
        Assert.True(File.Exists(info.GetProperty("Datos").GetString()));
        Assert.NotEmpty(info.GetProperty("Navegador").GetString()!);
    }

    [Fact]
    public void AbrirDocumento()
    {
        Configurar();
        // The slash in the name becomes a dash in the file written under the temp folder.
        Ok("sistema.abrir", new { nombre = "nota/1.txt", datos = Convert.ToBase64String([104, 111, 108, 97]) });
        Assert.Equal("hola", File.ReadAllText(Path.Combine(Path.GetTempPath(), "DRAVONIX", "escritorio", "nota-1.txt")));
    }

    [Fact]
    public void CarpetaDeDatosSoloAdmin()
    {
        // Without a session the call is refused; after setup the admin gets true.
        Assert.Equal("Inicia sesión para continuar.", Error("sistema.carpetaDatos"));
        Configurar();
        Assert.True(Ok("sistema.carpetaDatos").GetBoolean());
    }

    [Fact]
    public void MensajesQueNoSirven()
    {
        Assert.Equal("No existe la función «nada».", Error("nada"));
        Assert.Equal("Inicia sesión para continuar.", Error("usuarios.listar"));
        // With no metodo, GetProperty throws an error that is not an ErrorUsuario, so the reply is
        // the generic message. It still carries id 5, because the id is read first.
        var r = Responder("{\"id\":5}", Puente);
        Assert.Equal((5, false, "Algo salió mal. Intenta de nuevo."),
            (r.GetProperty("id").GetInt32(), r.GetProperty("ok").GetBoolean(), r.GetProperty("error").GetString()));
    }

    [Fact]
    public void ArgumentosRechazados()
    {
        // The blank name trims to empty, so it counts as missing.
        Assert.Equal("Falta tu nombre.", Error("inicio.configurar", new { usuario = " ", nip = "1234", config = new { } }));
        Assert.Equal("Revisa tu nombre: admite a lo más 80 caracteres.", Error("inicio.configurar", new { usuario = new string('a', 81), nip = "1234" }));
        // A JSON string that is not an integer fails Args.Long.
        Assert.Equal("Revisa id: no es un número entero.", Error("sesion.entrar", new { id = "uno", nip = "1234" }));
    }

    [Fact]
    public void RestaurarRespaldo()
    {
        Configurar();
        var db = Base();
        var respaldo = Path.Combine(Datos, "respaldo.db");
        // The backup is taken while Ana is the only user.
        db.Respaldar(respaldo);
        Ok("usuarios.guardar", new { nombre = "Beto", rol = "cajero", nip = "4321" });

        var texto = Path.Combine(Datos, "texto.db");
        File.WriteAllText(texto, "no soy una base de datos");
        var ajena = Path.Combine(Datos, "ajena.db");
        new BaseDatos(ajena, "CREATE TABLE otra (x INTEGER)");
        // A text file fails to open as SQLite, and a database without a usuarios table lacks the
        // mark. Both give the same message, and the live data keeps its two users.
        foreach (var archivo in new[] { texto, ajena })
            Assert.Equal("El archivo no es un respaldo de este programa.", Assert.Throws<ErrorUsuario>(() => db.Restaurar(archivo, "usuarios")).Message);
        Assert.Equal(2, Ok("usuarios.listar").GetArrayLength());

        // Restaurar is called on BaseDatos directly; afterwards only Ana, from the backup,
        // remains.
        db.Restaurar(respaldo, "usuarios");
        Assert.Equal(1, Ok("usuarios.listar").GetArrayLength());
    }
}
