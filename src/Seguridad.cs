/*
 * Checks a NIP's form and turns it into a salted PBKDF2-SHA256 hash, stored as "rounds.salt.hash"
 * in Base64. Verificar recomputes the hash with the rounds and salt read back from that string.
 */
namespace Dravonix.Escritorio;

using System.Security.Cryptography;

/// <summary>El NIP: sus reglas y su huella. El NIP mismo nunca se guarda.</summary>
public static class Seguridad
{
    const int Vueltas = 100_000;

    public static void ValidarNip(string nip)
    {
        if (nip.Length is < 4 or > 8 || nip.Any(c => c is < '0' or > '9'))
            throw new ErrorUsuario("El NIP debe tener de 4 a 8 dígitos.");
    }

    /// <summary>PBKDF2 con sal al azar: «vueltas.sal.huella».</summary>
    public static string Hash(string nip)
    {
        var sal = new byte[16];
        using (var azar = RandomNumberGenerator.Create()) azar.GetBytes(sal);
        return $"{Vueltas}.{Convert.ToBase64String(sal)}.{Convert.ToBase64String(Derivar(nip, sal, Vueltas))}";
    }

    public static bool Verificar(string nip, string guardado)
    {
        var partes = guardado.Split('.');
        var esperada = Convert.FromBase64String(partes[2]);
        // The rounds come from the stored text, so a hash made with another count still verifies.
        var huella = Derivar(nip, Convert.FromBase64String(partes[1]), int.Parse(partes[0]));
        var distinto = 0;
        // Every byte is compared before the result is decided, so the time taken does not depend
        // on where the first difference is.
        for (var i = 0; i < esperada.Length; i++) distinto |= esperada[i] ^ huella[i];
        return distinto == 0;
    }

    static byte[] Derivar(string nip, byte[] sal, int vueltas)
    {
        using var pbkdf2 = new Rfc2898DeriveBytes(nip, sal, vueltas, HashAlgorithmName.SHA256);
        return pbkdf2.GetBytes(32);
    }
}
