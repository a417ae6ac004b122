using SynchronizationNS;
using Xunit;
using static AppuntamentiSync.Tests.StandIns;

namespace AppuntamentiSync.Tests
{
    public class DatabaseTests
    {
        [Fact]
        public void EseguiScalarQueryParameters_GivesFirstColumnOrEmpty()
        {
            string id = NuovoUtente(true);
            // Two columns are selected but only the first column of the first row comes back.
            Assert.Equal("perito@example.it", Scalar("SELECT UsernameSM, PasswordSM FROM Utenti WHERE Id_Utente=@Id", "@Id", id));
            // A bit column comes back as the text "True". A query that finds no row gives ""
            // rather than null.
            Assert.Equal("True", Scalar("SELECT SincronizzaSM FROM Utenti WHERE Id_Utente=@Id", "@Id", id));
            Assert.Equal("", Scalar("SELECT UsernameSM FROM Utenti WHERE Id_Utente=@Id", "@Id", "-1"));
        }

        [Fact]
        public void EseguiQueryParameters_ChangesTheRow()
        {
            string id = NuovoUtente(true);
            Query("UPDATE Utenti SET PasswordSM=@p WHERE Id_Utente=@Id", "@p", "nuova", "@Id", id);
            Assert.Equal("nuova", Scalar("SELECT PasswordSM FROM Utenti WHERE Id_Utente=@Id", "@Id", id));
        }

        [Fact]
        public void GetConfigurationValue_GivesStoredValueOrEmpty()
        {
            // The row is written with a plain insert, and GetConfigurationValue finds it by Nome.
            // An unknown name gives "".
            Query("INSERT INTO Configurazione (Nome, Valore) VALUES (@n, @v)", "@n", "ProvaConfigurazione", "@v", "42");
            Assert.Equal("42", MyFunction.GetConfigurationValue("ProvaConfigurazione", StringaDB));
            Assert.Equal("", MyFunction.GetConfigurationValue("NonEsiste", StringaDB));
        }

        [Fact]
        public void SalvaDiario_WritesADiaryRowDatedNow()
        {
            // Arguments in order: description, note, claim id, user id, type. The type and ids are
            // then used to find the row.
            MyFunction.SalvaDiario("Sopralluogo eliminato", "nota", "777", "5", "sopralluogo", StringaDB);
            Assert.Equal("Sopralluogo eliminato", Scalar("SELECT Descrizione FROM Diario WHERE Id_Sinistro=@s AND Tipo=@t AND Id_Utente=@u", "@s", 777, "@t", "sopralluogo", "@u", 5));
            // Only the day is compared, so the check holds whatever time of day the row was
            // written.
            Assert.Equal(System.DateTime.Today.ToString("yyyyMMdd"), System.DateTime.Parse(Scalar("SELECT Data FROM Diario WHERE Id_Sinistro=@s", "@s", 777)).ToString("yyyyMMdd"));
        }

        [Fact]
        public void CheckCredentials_RefusesEmptyIdAndUsersWithoutSync()
        {
            SynchronizationClass sync = new SynchronizationClass();
            // An empty id gives -98. A user whose SincronizzaSM is false gives -2.
            Assert.Equal(-98, sync.CheckCredentials(""));
            Assert.Equal(-2, sync.CheckCredentials(NuovoUtente(false)));
        }
    }
}
