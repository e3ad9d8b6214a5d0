/*
 * Compacts and creates Jet .mdb databases through late-bound COM objects, and declares plain row
 * classes for study, factor, zone and worker figures. Compaction writes a compacted copy to a
 * fresh file beside the source and then copies it back over the source. Creation makes an empty
 * file with ADOX, then opens it through OleDb and runs script statements one line at a time. Both
 * methods resolve file names against the application's base directory.
 */
using System;
using System.Windows;
using System.IO;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Data.Common;
using System.Reflection;

namespace Welronia.Fpsico.Helpers
{
    public class JetUtilities
    {
        /// <summary>
        /// {0} takes the database file path; this format names only the Jet 4.0 provider and
        /// carries no password entry.
        /// </summary>
        public const string AccessOleDbConnectionStringFormat = "Data Source={0};Provider=Microsoft.Jet.OLEDB.4.0;";

        /// <summary>
        /// Compacta el archivo jet.
        /// </summary>
        /// <param name="fileName">Nombre del archivo de origen.</param>
        /// <returns>True si lo logra compactar, caso contrario false.</returns>
        public static bool CompactJetDatabase(string fileName)
        {
            object objJet = null;
            try
            {
                // Plain concatenation, so fileName must be relative to the base directory, for
                // example a name like "data.mdb" placed directly under it.
                string sourceDb = AppDomain.CurrentDomain.BaseDirectory + fileName;

                var folder = Path.GetDirectoryName(sourceDb);
                // The "N" format gives 32 hex digits without hyphens. The result is a new file
                // name in the same folder as the source.
                var restoreFileName = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".mdb");

                // GetTypeFromProgID returns null when the ProgID is not registered, and
                // CreateInstance then throws into the catch below.
                objJet = Activator.CreateInstance(Type.GetTypeFromProgID("JRO.JetEngine"));
                // The first string is the source and the second the destination. Both carry the
                // program password, so the compacted copy keeps it, and Engine Type=5 writes it in
                // Jet 4.0 format.
                object[] parameters = new object[] { string.Format("Provider=Microsoft.Jet.OLEDB.4.0;Jet OLEDB:Database Password=" + Constants.DatabasePassword + ";Data source={0}; Persist Security Info=False",
                    sourceDb), string.Format("Provider=Microsoft.Jet.OLEDB.4.0;Jet OLEDB:Database Password=" + Constants.DatabasePassword + ";Data source={0}; Jet OLEDB:Engine Type=5", restoreFileName) };
                objJet.GetType().InvokeMember("CompactDatabase", BindingFlags.InvokeMethod, null, objJet, parameters);
                // La copia sobrescribe el original, que así no se pierde si la copia falla.
                File.Copy(restoreFileName, sourceDb, true);
                File.Delete(restoreFileName);

                return true;
            }
            catch (Exception ex)
            {
                // Every failure is logged, shown to the user and rethrown, so callers receive
                // either true or the exception.
                App.LogCurrentException(ex);
                MessageBox.Show(String.Format("Error: {0} ", ex.Message));
                throw;
            }
            finally
            {
                // This runs on success and on failure, releasing the COM wrapper whenever one was
                // created.
                if (objJet != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(objJet);
            }
        }

        /// <summary>
        /// Crea un archivo jet con la contraseña del programa y ejecuta en él las sentencias de los scripts.
        /// </summary>
        /// <param name="fileName">Nombre del archivo, en la carpeta del programa.</param>
        /// <param name="scriptFiles">Scripts SQL de la carpeta del programa, una sentencia por línea.</param>
        public static void CreateJetDatabase(string fileName, params string[] scriptFiles)
        {
            // Engine Type=5 is appended so that ADOX creates the file in Jet 4.0 format.
            string connectionString = Constants.GetConnectionstring(App.Current.CurrentProvider, Path.GetFileNameWithoutExtension(fileName)) +
                ";Jet OLEDB:Engine Type=5";

            object catalog = Activator.CreateInstance(Type.GetTypeFromProgID("ADOX.Catalog"));
            try
            {
                // Create makes the file and returns an open ADO connection. That connection is
                // closed and released here, before OleDb opens the same file below.
                object activeConnection = catalog.GetType().InvokeMember("Create", BindingFlags.InvokeMethod, null, catalog, new object[] { connectionString });
                activeConnection.GetType().InvokeMember("Close", BindingFlags.InvokeMethod, null, activeConnection, null);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(activeConnection);
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(catalog);
            }

            // The same connection string is reused, so the scripts run against the newly created
            // file.
            using (var connection = new System.Data.OleDb.OleDbConnection(connectionString))
            {
                connection.Open();
                foreach (string scriptFile in scriptFiles)
                {
                    // Each line is one whole statement; a statement cannot span lines.
                    foreach (string statement in File.ReadAllLines(AppDomain.CurrentDomain.BaseDirectory + scriptFile))
                    {
                        if (string.IsNullOrWhiteSpace(statement)) continue;
                        // "  CREATE TABLE T (Id INT);" becomes "CREATE TABLE T (Id INT)". TrimEnd
                        // removes every trailing semicolon.
                        using (var command = new System.Data.OleDb.OleDbCommand(statement.Trim().TrimEnd(';'), connection))
                        {
                            // A failing statement throws and skips the remaining lines and
                            // scripts, while the statements already run stay in the file.
                            command.ExecuteNonQuery();
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Row of totals per study, factor and zone. It holds values only, so Percent is whatever the
    /// code that fills it sets.
    /// </summary>
    public class ValoracionResumenEstudio
    {
        public int StudyId { get; set; }
        public short FactorId { get; set; }
        public string Code { get; set; }
        public int TotalWeight { get; set; }
        public short ZoneId { get; set; }
        public int Workers { get; set; }
        public double Percent { get; set; }
    }

    /// <summary>
    /// Worker count for one factor and zone pair.
    /// </summary>
    public class TrabajadoresFactorYRiesgo
    {
        public short FactorId { get; set; }
        public short ZoneId { get; set; }
        public int Workers { get; set; }
    }

    /// <summary>
    /// One sample value for a factor with its rank label.
    /// </summary>
    public class SamplesFactor
    {
        public short FactorId { get; set; }
        public double Sample { get; set; }
        public string Rank { get; set; }
    }

    /// <summary>
    /// Stored summary statistics per factor; nothing is computed here.
    /// </summary>
    public class StatisticData
    {
        public short FactorId { get; set; }
        public double Mean { get; set; }
        public string Rank { get; set; }
        public double Median { get; set; }
        public double StandardDeviation { get; set; }
    }

    /// <summary>
    /// Answer count for one question and answer under a factor, keyed by survey, question, answer
    /// and template ids.
    /// </summary>
    public class PreguntasPorFactor
    {
        public string Code { get; set; }
        public string Pregunta { get; set; }
        public string Respuesta { get; set; }
        public int Count { get; set; }
        public int QuestionId { get; set; }
        public int AnswerId { get; set; }
        public string AU { get; set; }

        public int SurveyId { get; set; }
        public short FactorId { get; set; }
        public int AnswerTemplateId { get; set; }

    }

    /// <summary>
    /// Same totals as ValoracionResumenEstudio, plus survey, AU fields and the MinorValue flag.
    /// </summary>
    public class ComparativoResumen
    {
        public int StudyId { get; set; }
        public int SurveyId { get; set; }
        public short FactorId { get; set; }
        public string Code { get; set; }
        public int TotalWeight { get; set; }
        public short ZoneId { get; set; }
        public int Workers { get; set; }
        public double Percent { get; set; }
        public string AU { get; set; }
        public int AUId { get; set; }
        public bool MinorValue { get; set; }
    }
}
