namespace Dravonix.Escritorio;

/// <summary>El arranque: arma el kit y abre la ventana.</summary>
public static class Programa
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.Run(Armar().Ventana);
    }

    /// <summary>La base, la sesión, los métodos de la página, el puente y la ventana, unidos.</summary>
    public static (Ventana Ventana, Puente Puente) Armar()
    {
        var app = new AppEscritorio
        {
            Id = "escritorio",
            Nombre = "DRAVONIX Escritorio",
            Version = typeof(Programa).Assembly.GetName().Version!.ToString(3),
            Icono = SystemIcons.Application,
        };
        var db = new BaseDatos(Path.Combine(app.CarpetaDatos, "datos.db"), EsquemaComun.Sql);
        var sesion = new Sesion();
        Ventana? ventana = null;
        var puente = new Puente(sesion, new Usuarios(db, sesion), new Sistema(app, db, "usuarios", () => ventana!));
        return (ventana = new Ventana(app, puente), puente);
    }
}
