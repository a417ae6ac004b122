using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using SynchronizationNS;
using Xunit;
using static AppuntamentiSync.Tests.StandIns;

namespace AppuntamentiSync.Tests
{
    /// <summary>
    /// The batch sync (AggiornaCalendarioDaSM_ALL), the on-demand one (AggiornaCalendarioDaSM) and
    /// the program itself, against both stand-ins.
    /// </summary>
    public class SyncTests
    {
        const string User = "perito@example.it", Password = "perito";
        private readonly SynchronizationClass sync = new SynchronizationClass();
        /// <summary>
        /// A fresh owner address per test, so each test sees only its own server events and counts
        /// such as "3 events" are not disturbed.
        /// </summary>
        private readonly string agenda = "agenda." + Guid.NewGuid().ToString("N") + "@example.it";

        // Server times come back shifted forward by one hour, two in daylight saving time.
        static DateTime OraLocale(DateTime server) => server.AddHours(TimeZoneInfo.Local.IsDaylightSavingTime(server) ? 2 : 1);

        /// <summary>
        /// Invariant culture, month first, minutes only. For example, 2 March 2026 09:00 gives
        /// "03/02/2026 09:00".
        /// </summary>
        static string Ora(DateTime data) => data.ToString("MM/dd/yyyy HH:mm", CultureInfo.InvariantCulture);

        /// <summary>
        /// Owner defaults to this test's agenda. Returns the guid so the test can find the event
        /// again.
        /// </summary>
        string Evento(string subject, DateTime inizio, string description = "", string owner = null)
        {
            string guid = Guid.NewGuid().ToString("N");
            sync.AggiungiCalendario(User, Password, owner ?? agenda, new[] { "subject", "startDate", "endDate", "description" }, new[] { subject, Ora(inizio), Ora(inizio.AddHours(1)), description }, guid);
            return guid;
        }

        /// <summary>
        /// Subject "Vecchio" and description "vecchia" make an update by the sync visible. The
        /// caller's hash lets a test mark the row as stale.
        /// </summary>
        static string Appuntamento(string utente, string guid, string hash, DateTime inizio, int sinistro = 0, int danneggiato = 0)
        {
            Query("INSERT INTO Appuntamenti (Id_Utente, Subject, Descrizione, Inizio, Fine, Guid, Hash, Id_Sinistro, Id_Danneggiato) VALUES (@u, @s, @d, @i, @f, @g, @h, @sin, @dan)",
                "@u", utente, "@s", "Vecchio", "@d", "vecchia", "@i", inizio, "@f", inizio.AddHours(1), "@g", guid, "@h", hash, "@sin", sinistro, "@dan", danneggiato);
            // MAX is only safe because no other test inserts at the same time.
            return Scalar("SELECT MAX(Id_Appuntamento) FROM Appuntamenti");
        }

        /// <summary>
        /// Date and times are stored as "yyyyMMdd" and "HHmm" strings, the form read back by the
        /// update checks.
        /// </summary>
        static string Sopralluogo(string appuntamento, int sinistro, int danneggiato)
        {
            Query("INSERT INTO Sopralluoghi (Id_Appuntamento, Id_Sinistro, Id_Danneggiato, DataSopralluogo, InizioSopralluogo, FineSopralluogo) VALUES (@a, @s, @d, @data, @i, @f)",
                "@a", appuntamento, "@s", sinistro, "@d", danneggiato, "@data", "20260101", "@i", "0900", "@f", "1000");
            return Scalar("SELECT MAX(Id_Sopralluogo) FROM Sopralluoghi");
        }

        /// <summary>
        /// The finally restores the real console even if the sync throws, so later output does not
        /// go to a discarded writer.
        /// </summary>
        string Log(Action run)
        {
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try { run(); } finally { Console.SetOut(console); }
            return log.ToString();
        }

        [Fact]
        public void AggiornaCalendarioDaSM_ALL_RemovesDuplicatesDeletesMissingUpdatesAndInserts()
        {
            // Turns off sync for users left by earlier tests, so the batch handles only the user
            // made here.
            Query("UPDATE Utenti SET SincronizzaSM=@s", "@s", false);
            // Delete then insert leaves exactly one EliminaAncheSopralluogo row, set to 1.
            Query("DELETE FROM Configurazione WHERE Nome=@n", "@n", "EliminaAncheSopralluogo");
            Query("INSERT INTO Configurazione (Nome, Valore) VALUES (@n, @v)", "@n", "EliminaAncheSopralluogo", "@v", "1");
            string utente = NuovoUtente(true, User, Password, agenda);
            DateTime domani = DateTime.Today.AddDays(1).AddHours(9);

            // Server side: one new event, two identical duplicates, and one changed event whose
            // database row carries the stale hash "vecchio" and has an inspection.
            string nuovo = Evento("Nuovo", domani, "Da inserire");
            string doppio1 = Evento("Doppio", domani.AddHours(2)), doppio2 = Evento("Doppio", domani.AddHours(2));
            string cambiato = Evento("Aggiornato", domani.AddDays(2), "Nuova descrizione");
            string daAggiornare = Appuntamento(utente, cambiato, "vecchio", domani);
            Sopralluogo(daAggiornare, 0, 0);

            Query("INSERT INTO Sinistri (DataSopralluogo) VALUES (@d)", "@d", domani);
            int sinistro = int.Parse(Scalar("SELECT MAX(Id_Sinistro) FROM Sinistri"));
            Query("INSERT INTO Danneggiati (Id_Sinistro, NomeDanneggiato) VALUES (@s, @n)", "@s", sinistro, "@n", "Rossi Mario");
            int danneggiato = int.Parse(Scalar("SELECT MAX(Id_Danneggiato) FROM Danneggiati"));
            // A database appointment whose guid is on no server, tied to a claim, a damaged party
            // and an inspection, so the sync must delete it.
            string mancante = Appuntamento(utente, Guid.NewGuid().ToString("N"), "h", domani, sinistro, danneggiato);
            Sopralluogo(mancante, sinistro, danneggiato);

            string log = Log(sync.AggiornaCalendarioDaSM_ALL);

            Assert.Contains("START - utente: " + utente, log);
            Assert.Matches("FINE - utente: " + utente + @" - username: perito@example\.it - durata: \d\d:\d\d:\d\d\.\d\d", log);
            Assert.Contains("Duplicati per perito@example.it", log);
            // Four events were created and one duplicate is removed before counting, giving 3.
            Assert.Contains("Eventi per utente perito@example.it:3", log);
            Assert.Contains("aggiunto appuntamento Guid: " + nuovo, log);
            Assert.Contains("aggiornato appuntamento Guid: " + cambiato, log);

            var server = sync.RichiediCalendario(User, Password, agenda);
            Assert.Equal(3, server.Length);
            // With 3 events left (checked above), 3 - k - 1 = 1 only when k = 1, so exactly one of
            // the duplicates survives.
            Assert.Equal(1, server.Length - Array.FindAll(server, e => e.Guid == doppio1 || e.Guid == doppio2).Length - 1);

            // An inserted appointment gets type 2, the syncing user's id and the server
            // description.
            Assert.Equal("Da inserire", Scalar("SELECT Descrizione FROM Appuntamenti WHERE Guid=@g AND Id_TipoAppuntamento=2 AND Id_Utente=@u", "@g", nuovo, "@u", utente));
            Assert.Equal(OraLocale(domani), DateTime.Parse(Scalar("SELECT Inizio FROM Appuntamenti WHERE Guid=@g", "@g", nuovo)));

            Assert.Equal("Aggiornato", Scalar("SELECT Subject FROM Appuntamenti WHERE Id_Appuntamento=@a", "@a", daAggiornare));
            Assert.Equal("Nuova descrizione", Scalar("SELECT Descrizione FROM Appuntamenti WHERE Id_Appuntamento=@a", "@a", daAggiornare));
            // The updated row takes the server's current hash.
            Assert.Equal(sync.OttieniHashCalendario(User, Password, agenda, cambiato), Scalar("SELECT Hash FROM Appuntamenti WHERE Id_Appuntamento=@a", "@a", daAggiornare));
            DateTime inizioAggiornato = OraLocale(domani.AddDays(2));
            // The inspection date and start are rewritten from the shifted local start, as
            // yyyyMMdd and HHmm.
            Assert.Equal(inizioAggiornato.ToString("yyyyMMdd"), Scalar("SELECT DataSopralluogo FROM Sopralluoghi WHERE Id_Appuntamento=@a", "@a", daAggiornare));
            Assert.Equal(inizioAggiornato.ToString("HHmm"), Scalar("SELECT InizioSopralluogo FROM Sopralluoghi WHERE Id_Appuntamento=@a", "@a", daAggiornare));

            // The missing appointment is gone, the diary names the damaged party, and the claim's
            // DataSopralluogo reads back empty.
            Assert.Equal("", Scalar("SELECT Id_Appuntamento FROM Appuntamenti WHERE Id_Appuntamento=@a", "@a", mancante));
            Assert.Contains("con il danneggiato Rossi Mario eliminato", Scalar("SELECT Descrizione FROM Diario WHERE Id_Sinistro=@s", "@s", sinistro));
            Assert.Equal("", Scalar("SELECT DataSopralluogo FROM Sinistri WHERE Id_Sinistro=@s", "@s", sinistro));
        }

        [Fact]
        public void AggiornaCalendarioDaSM_KeepsAppointmentsOfADanneggiatoWithoutEliminaAncheSopralluogo()
        {
            // Without the EliminaAncheSopralluogo row, appointments tied to a damaged party are
            // not removed.
            Query("DELETE FROM Configurazione WHERE Nome=@n", "@n", "EliminaAncheSopralluogo");
            string utente = NuovoUtente(true, User, Password, agenda);
            // A second user with another owner. Only the first user is synced, so the second must
            // end with no rows.
            string altro = NuovoUtente(true, User, Password, "altra." + agenda);
            DateTime domani = DateTime.Today.AddDays(1).AddHours(9);
            Evento("Altro", domani, "", "altra." + agenda);
            // Not on the server but tied to claim 1 and damaged party 1: kept. The next one, tied
            // to neither, is deleted.
            string conDanneggiato = Appuntamento(utente, Guid.NewGuid().ToString("N"), "h", domani, 1, 1);
            string senza = Appuntamento(utente, Guid.NewGuid().ToString("N"), "h", domani);
            Evento("Presente", domani);

            sync.AggiornaCalendarioDaSM(utente, "");

            Assert.Equal(conDanneggiato, Scalar("SELECT Id_Appuntamento FROM Appuntamenti WHERE Id_Appuntamento=@a", "@a", conDanneggiato));
            Assert.Equal("", Scalar("SELECT Id_Appuntamento FROM Appuntamenti WHERE Id_Appuntamento=@a", "@a", senza));
            Assert.Equal("1", Scalar("SELECT COUNT(*) FROM Appuntamenti WHERE Id_Utente=@u AND Subject=@s", "@u", utente, "@s", "Presente"));
            Assert.Equal("0", Scalar("SELECT COUNT(*) FROM Appuntamenti WHERE Id_Utente=@u", "@u", altro));
        }

        [Fact]
        public void InsertPath_WritesTheRecurrenceRuleOfEachKind()
        {
            string utente = NuovoUtente(true, User, Password, agenda);
            // 2 March 2026 is a Monday. The event lasts 90 minutes, and the series runs until 31
            // December.
            DateTime inizio = new DateTime(2026, 3, 2, 9, 0, 0), fine = inizio.AddMinutes(90), fino = new DateTime(2026, 12, 31, 0, 0, 0);
            // recurring, daily, weekly, monthly, yearly, monthyear, interval, occurrences, dayofmonth, daysofweek, nthday, setpos, until
            // "until" is written and read back in the user's culture, here "31/12/2026 00:00:00".
            CultureInfo cultura = CultureInfo.CurrentCulture;
            // The culture is changed only around the daily event and its sync, and the finally
            // puts it back so other tests keep their own.
            CultureInfo.CurrentCulture = new CultureInfo("it-IT");
            try
            {
                // Daily, interval 2, no occurrence count, until fino.
                sync.SalvaNuovoEvento(utente, "Giornaliero", "", "", inizio, fine, true, true, false, false, false, 0, 2, 0, 0, 0, 0, 0, fino);
                // Synced at once, inside the same culture, because "until" is read back in the
                // culture it was written in.
                sync.AggiornaCalendarioDaSM(utente, "");
            }
            finally { CultureInfo.CurrentCulture = cultura; }
            // Weekly, 5 occurrences, 42 gives BYDAY=MO,WE,FR.
            sync.SalvaNuovoEvento(utente, "Settimanale", "", "", inizio, fine, true, false, true, false, false, 0, 1, 5, 0, 42, 0, 0, new DateTime());
            // Monthly on day 15 of the month.
            sync.SalvaNuovoEvento(utente, "MensileGiorno", "", "", inizio, fine, true, false, false, true, false, 0, 1, 0, 15, 0, 0, 0, new DateTime());
            // Monthly with daysofweek 2 (Monday) and nthday 3: the third Monday.
            sync.SalvaNuovoEvento(utente, "MensileNesimo", "", "", inizio, fine, true, false, false, true, false, 0, 1, 0, 0, 2, 3, 0, new DateTime());
            // Yearly, month 11, daysofweek 64 (Saturday), nthday 1. The rule still shows
            // INTERVAL=1 although interval is 0.
            sync.SalvaNuovoEvento(utente, "AnnualeMese", "", "", inizio, fine, true, false, false, false, true, 11, 0, 0, 0, 64, 1, 0, new DateTime());
            // Yearly on day 10 with monthyear 0. The rule gets BYMONTH=3, the month of the start
            // date.
            sync.SalvaNuovoEvento(utente, "AnnualeGiorno", "", "", inizio, fine, true, false, false, false, true, 0, 0, 0, 10, 0, 0, 0, new DateTime());
            // Not recurring, so no rule is stored.
            sync.SalvaNuovoEvento(utente, "Singolo", "", "", inizio, fine, false, false, false, false, false, 0, 0, 0, 0, 0, 0, 0, new DateTime());

            sync.AggiornaCalendarioDaSM(utente, "");

            // Reads the RecurranceRule column, spelled as in the schema, by user and subject.
            Func<string, string> regola = subject => Scalar("SELECT RecurranceRule FROM Appuntamenti WHERE Id_Utente=@u AND Subject=@s", "@u", utente, "@s", subject);
            // DTEND 10:30 is 09:00 plus 90 minutes. There is no COUNT because occurrences is 0,
            // and the rule keeps the start as given, 09:00.
            Assert.Equal("DTSTART:20260302T090000\r\nDTEND:20260302T103000\r\nRRULE:FREQ=DAILY;UNTIL=20261231T000000;INTERVAL=2\r\n", regola("Giornaliero"));
            Assert.EndsWith("RRULE:FREQ=WEEKLY;COUNT=5;INTERVAL=1;BYDAY=MO,WE,FR\r\n", regola("Settimanale"));
            Assert.EndsWith("RRULE:FREQ=MONTHLY;INTERVAL=1;BYMONTHDAY=15\r\n", regola("MensileGiorno"));
            Assert.EndsWith("RRULE:FREQ=MONTHLY;INTERVAL=1;BYSETPOS=3;BYDAY=MO\r\n", regola("MensileNesimo"));
            Assert.EndsWith("RRULE:FREQ=YEARLY;INTERVAL=1;BYSETPOS=1;BYDAY=SA;BYMONTH=11\r\n", regola("AnnualeMese"));
            Assert.EndsWith("RRULE:FREQ=YEARLY;INTERVAL=1;BYMONTHDAY=10;BYMONTH=3\r\n", regola("AnnualeGiorno"));
            Assert.Equal("", regola("Singolo"));
        }

        [Fact]
        public void Program_PrintsTheBannerAndSyncsEachUser()
        {
            string utente = NuovoUtente(true, User, Password, agenda);
            // Runs the built AppuntamentiSync.exe under mono from the test output folder, with
            // output and input redirected.
            ProcessStartInfo start = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AppuntamentiSync.exe"))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardInput = true
            };
            using (Process program = Process.Start(start))
            {
                // The output is read to the end before waiting, so a full pipe cannot block the
                // child while the test waits.
                string output = program.StandardOutput.ReadToEnd();
                program.WaitForExit();
                Assert.Equal(0, program.ExitCode);
                // Line endings are normalised so the banner check holds for either style.
                Assert.StartsWith("Sincronizzazione calendario in corso\n", output.Replace("\r\n", "\n"));
                Assert.Contains("DB: " + StringaDB, output);
                Assert.Contains("http://127.0.0.1:8085/Services/svcOutlookAddin.asmx", output);
                Assert.Contains("START - utente: " + utente + " - username: perito@example.it", output);
                Assert.Contains("FINE - utente: " + utente, output);
                // Any "exception" text in the output fails the run even when the exit code is 0.
                Assert.DoesNotContain("exception", output);
            }
        }
    }
}
