using System;
using System.Security.Cryptography;
using System.Text;

namespace Welronia.Fpsico.Views
{
    /// <summary>
    /// Contraseña tal como la guarda la tabla Parameter: Base64 del SHA-1 de sus bytes ASCII (vacía si no se escribe).
    /// </summary>
    public static class PasswordHash
    {
        public static string Compute(string password)
        {
            if (string.IsNullOrEmpty(password))
            {
                return string.Empty;
            }
            using (var sha = SHA1.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(new ASCIIEncoding().GetBytes(password)));
            }
        }
    }
}
