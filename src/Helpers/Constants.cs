using System;

namespace Welronia.Fpsico.Helpers
{
    public static class Constants
    {
        /// <summary>
        /// Contraseña de las bases de datos Jet del programa (fpsico.mdb, template.mdb y exportaciones).
        /// </summary>
        public const string DatabasePassword = "Fpsico41Jet";

        /// <summary>
        /// Líneas de las instrucciones por defecto: cada nombre es una clave de los diccionarios de idioma.
        /// </summary>
        public enum instructionsList
        {
            Instructions1,
            Instructions2,
            Instructions3,
            Instructions4,
            Instructions5
        }

        public static string GetConnectionstring(string provider, string name)
        {
            return string.Format("Provider={0};Data Source={1}{2}.mdb;Jet OLEDB:Database Password={3};OLE DB Services=-4",
                provider, AppDomain.CurrentDomain.BaseDirectory, name, DatabasePassword);
        }
    }
}
