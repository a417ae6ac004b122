using System.Collections.Generic;
using System.Data.SqlClient;
using MyFunction_Class;
using Xunit;

// The tests share the stand-ins' database and mail accounts, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AppuntamentiSync.Tests
{
    /// <summary>
    /// Rows for the tests, written through the program's own Class_Function into the database that
    /// `bash stubs/stubs.sh run` starts (the program's default connection string).
    /// </summary>
    static class StandIns
    {
        public const string StringaDB = "Data Source=127.0.0.1,1433;Initial Catalog=AppuntamentiSync;User ID=sa;Password=sa;Encrypt=False";
        public static readonly Class_Function MyFunction = new Class_Function();

        public static List<SqlParameter> Parametri(params object[] nameValue)
        {
            List<SqlParameter> list = new List<SqlParameter>();
            for (int i = 0; i < nameValue.Length; i += 2)
                list.Add(new SqlParameter((string)nameValue[i], nameValue[i + 1]));
            return list;
        }

        public static string Scalar(string sql, params object[] nameValue) => MyFunction.EseguiScalarQueryParameters(sql, Parametri(nameValue), StringaDB);

        public static void Query(string sql, params object[] nameValue) => MyFunction.EseguiQueryParameters(sql, Parametri(nameValue), StringaDB);

        /// <summary>A new Utenti row; returns its Id_Utente.</summary>
        public static string NuovoUtente(bool sincronizza, string username = "perito@example.it", string password = "perito", string email = null)
        {
            Query("INSERT INTO Utenti (UsernameSM, PasswordSM, EmailSM, SincronizzaSM) VALUES (@u, @p, @e, @s)",
                "@u", username, "@p", password, "@e", email ?? username, "@s", sincronizza);
            return Scalar("SELECT MAX(Id_Utente) FROM Utenti");
        }
    }
}
