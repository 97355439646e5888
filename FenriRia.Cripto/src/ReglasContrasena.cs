namespace FenriRia.Cripto;

/// <summary>
/// Las reglas de la contraseña, en una sola fuente para que el diálogo del equipo y la página
/// del conector no se desfasen. Usa solo ASCII imprimible.
/// </summary>
public static class ReglasContrasena
{
    public const int Minimo = 8;
    public const int Maximo = 64;
    public const string Texto = "De 8 a 64 caracteres, con al menos una letra y un número. " +
                                "Solo letras sin acento (A–Z, a–z), números (0–9) y símbolos del teclado como ! @ # $ % & * - _ . + = ?  " +
                                "No se permiten espacios, ñ ni letras con acento.";

    // El nombre con el que se identifica la contraseña: obligatorio, hasta 30 caracteres y sin caracteres de control.
    public static string? ValidarNombre(string? n)
    {
        n = n?.Trim();
        if (string.IsNullOrEmpty(n)) return "Ponle un nombre a la contraseña (por ejemplo, Administrador o Supervisor).";
        // Measured after trimming, so surrounding spaces neither count toward the 30 nor cause a
        // rejection.
        if (n.Length > 30) return "El nombre puede tener hasta 30 caracteres.";
        if (n.Any(char.IsControl)) return "El nombre no puede tener saltos de línea.";
        return null;    // válido
    }

    public static string? Validar(string? c)
    {
        if (string.IsNullOrEmpty(c)) return "Escribe la contraseña.";
        // Length counts UTF-16 chars and is checked before the content.
        if (c.Length < Minimo) return $"Es muy corta: tiene {c.Length} caracteres y el mínimo es {Minimo}.";
        if (c.Length > Maximo) return $"Es muy larga: tiene {c.Length} caracteres y el máximo es {Maximo}.";
        foreach (char ch in c)
        {
            if (ch == ' ') return "No puede tener espacios.";
            if (ch is 'ñ' or 'Ñ') return "No puede tener ñ.";
            // Only '!' through '~' pass, which is printable ASCII without space. The two checks
            // above only give clearer messages.
            if (ch < '!' || ch > '~') return $"El carácter «{ch}» no está permitido (letras con acento u otros caracteres especiales).";
        }
        // The letter and digit checks run last, once every character is known to be ASCII.
        if (!c.Any(x => (x >= 'a' && x <= 'z') || (x >= 'A' && x <= 'Z'))) return "Debe tener al menos una letra.";
        if (!c.Any(x => x >= '0' && x <= '9')) return "Debe tener al menos un número.";
        return null;    // válida
    }
}
