using Wpf.Ui.Controls;

namespace FenriRia.App.Views;

/// <summary>
/// Lee la contraseña de un <see cref="PasswordBox"/> de forma unificada:
/// cuando está mostrando la clave (ojo), usa el texto (que incluye los
/// espacios de borde); si no, usa <c>Password</c>.
/// </summary>
public static class LeerContrasena
{
    /// <summary>
    /// Empty revealed text falls back to Password, so a field revealed with no typing still returns
    /// the stored value.
    /// </summary>
    public static string Contrasena(this PasswordBox pb)
        => pb.IsPasswordRevealed && !string.IsNullOrEmpty(pb.Text)
            ? pb.Text
            : pb.Password;
}
