/*
 * Exercises the contact, calendar, note, task and credential calls of SynchronizationClass against
 * the mail server. Calls taking an Id_Utente read login, password and item owner from the Utenti
 * row that NuovoUtente writes. The others take login, password and owner directly. Writes return a
 * guid and a hash, and the hash changes whenever the item does. Listing calls give guid and hash
 * pairs, and single reads give field names with values, so each test writes, reads, lists and
 * deletes in that order.
 */
using System;
using System.Linq;
using SynchronizationNS;
using Xunit;
using static AppuntamentiSync.Tests.StandIns;

namespace AppuntamentiSync.Tests
{
    /// <summary>
    /// The sync class's public calls against the mail server stand-in, with the accounts of
    /// stubs/MailServer/accounts.txt.
    /// </summary>
    public class MailServerTests
    {
        // Agenda is the owner of the items, as Utenti.EmailSM, apart from the login.
        const string User = "perito@example.it", Password = "perito", Agenda = "agenda.perito@example.it";
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own
        /// SynchronizationClass.
        /// </summary>
        private readonly SynchronizationClass sync = new SynchronizationClass();

        // The program sends local times shifted back by one hour, two in daylight saving time.
        static string OraServer(DateTime locale) =>
            locale.AddHours(TimeZoneInfo.Local.IsDaylightSavingTime(locale) ? -2 : -1).ToString("MM/dd/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);

        [Fact]
        public void Contatti_SaveReadListEditDelete()
        {
            string id = NuovoUtente(true, User, Password, Agenda);
            // Field names and values are parallel arrays. The result is [guid, hash], both
            // non-empty on success.
            string[] nuovo = sync.SalvaNuovoContatto(id, new[] { "firstName", "lastName" }, new[] { "Mario", "Rossì" });
            Assert.NotEqual("", nuovo[0]);
            Assert.NotEqual("", nuovo[1]);

            // OttieniContatto gives a map from field name to value, and RichiediContatti maps each
            // guid to its current hash.
            Assert.Equal("Rossì", sync.OttieniContatto(id, nuovo[0])["lastName"]);
            Assert.Equal(nuovo[1], sync.RichiediContatti(id)[nuovo[0]]);

            // The field is named in capitals yet read back as "lastName". firstName, which is not
            // named, keeps "Mario". The edit returns a new hash.
            string[] modificato = sync.ModificaContatto(id, new[] { "LASTNAME" }, new[] { "Bianchi" }, nuovo[0]);
            Assert.NotEqual(nuovo[1], modificato[1]);
            var letto = sync.OttieniContatto(id, nuovo[0]);
            Assert.Equal("Bianchi", letto["lastName"]);
            Assert.Equal("Mario", letto["firstName"]);

            Assert.Equal("success", sync.EliminaContatto(id, nuovo[0]));
            Assert.False(sync.RichiediContatti(id).ContainsKey(nuovo[0]));

            // A user with sync switched off gets two empty strings instead of a guid and hash.
            Assert.Equal(new[] { "", "" }, sync.SalvaNuovoContatto(NuovoUtente(false), new[] { "firstName" }, new[] { "Mario" }));
        }

        [Fact]
        public void Calendario_AddReadHashListDelete()
        {
            // The caller picks the guid; a fresh one keeps runs on the shared account apart.
            string guid = Guid.NewGuid().ToString("N");
            Assert.Equal("success", sync.AggiungiCalendario(User, Password, User, new[] { "subject", "startDate" }, new[] { "Perizia", "03/02/2026 09:30" }, guid));

            // The result has two rows: [0] holds field names and [1] the matching values, so each
            // value is found by the index of its name. The start "09:30" comes back with seconds
            // added, and the guid is itself one of the fields.
            string[][] letto = sync.OttieniCalendario(User, Password, User, guid);
            Assert.Equal("Perizia", letto[1][Array.IndexOf(letto[0], "subject")]);
            Assert.Equal("03/02/2026 09:30:00", letto[1][Array.IndexOf(letto[0], "startDate")]);
            Assert.Equal(guid, letto[1][Array.IndexOf(letto[0], "guid")]);

            string hash = sync.OttieniHashCalendario(User, Password, User, guid);
            // The hash in the calendar listing equals the one given for the single item.
            Assert.Contains(sync.RichiediCalendario(User, Password, User), e => e.Guid == guid && e.Hash == hash);

            Assert.Equal("success", sync.EliminaCalendario(User, Password, User, guid));
            // After deletion, the read has an empty field-name row. A second delete of the same
            // guid does not report success.
            Assert.Empty(sync.OttieniCalendario(User, Password, User, guid)[0]);
            Assert.NotEqual("success", sync.EliminaCalendario(User, Password, User, guid));
        }

        [Fact]
        public void SalvaNuovoEventoEModificaAppuntamento_StoreShiftedDatesAndChangeTheHash()
        {
            string id = NuovoUtente(true, User, Password, Agenda);
            // A July date, so the shift in OraServer may be two hours depending on the machine's
            // zone.
            DateTime inizio = new DateTime(2026, 7, 10, 9, 0, 0), fine = inizio.AddHours(1);
            // Subject, description, location, start and end are stored under the user's EmailSM
            // (Agenda). The result is [guid, hash].
            string[] evento = sync.SalvaNuovoEvento(id, "Perizia", "Danni acqua", "Roma", inizio, fine);
            string[][] letto = sync.OttieniCalendario(User, Password, Agenda, evento[0]);
            Assert.Equal(evento[1], sync.OttieniHashCalendario(User, Password, Agenda, evento[0]));
            // For example, with 09:00 local on 10 July in a zone on daylight saving time, the
            // server holds "07/10/2026 07:00:00".
            Assert.Equal(OraServer(inizio), letto[1][Array.IndexOf(letto[0], "startDate")]);
            Assert.Equal("Danni acqua", letto[1][Array.IndexOf(letto[0], "description")]);

            // Empty subject, description and location leave the stored ones in place (subject is
            // still "Perizia" below). Only the dates move, yet the hash changes.
            string[] modificato = sync.ModificaAppuntamento(id, "", "", "", inizio.AddDays(1), fine.AddDays(1), evento[0]);
            Assert.NotEqual(evento[1], modificato[1]);
            letto = sync.OttieniCalendario(User, Password, Agenda, evento[0]);
            Assert.Equal(OraServer(inizio.AddDays(1)), letto[1][Array.IndexOf(letto[0], "startDate")]);
            Assert.Equal("Perizia", letto[1][Array.IndexOf(letto[0], "subject")]);

            // Recurring weekly, interval 1, 5 occurrences, daysofweek 42. 42 = 2 + 8 + 32, which
            // is Monday, Wednesday and Friday, and it is kept on the server as the raw number.
            string[] ricorrente = sync.SalvaNuovoEvento(id, "Riunione", "Settimanale", "Milano", inizio, fine, true, false, true, false, false, 0, 1, 5, 0, 42, 0, 0, new DateTime());
            letto = sync.OttieniCalendario(User, Password, Agenda, ricorrente[0]);
            Assert.Equal("42", letto[1][Array.IndexOf(letto[0], "daysofweek")]);
            Assert.Equal(ricorrente[1], sync.OttieniHashCalendario(User, Password, Agenda, ricorrente[0]));

            // Switches the series to daily with interval 2 and 3 occurrences. The empty texts keep
            // "Riunione".
            string[] cambiato = sync.ModificaAppuntamento(id, "", "", "", inizio, fine, true, true, false, false, false, 0, 2, 3, 0, 0, 0, 0, new DateTime(), ricorrente[0]);
            Assert.NotEqual(ricorrente[1], cambiato[1]);
            letto = sync.OttieniCalendario(User, Password, Agenda, ricorrente[0]);
            Assert.Equal("True", letto[1][Array.IndexOf(letto[0], "daily")]);
            Assert.Equal("2", letto[1][Array.IndexOf(letto[0], "interval")]);
            Assert.Equal("Riunione", letto[1][Array.IndexOf(letto[0], "subject")]);
        }

        [Fact]
        public void NoteETask_AddReadListDelete()
        {
            string nota = Guid.NewGuid().ToString("N");
            Assert.Equal("success", sync.AggiungiNote(User, Password, User, new[] { "text" }, new[] { "Chiamare il cliente" }, nota));
            string[][] letta = sync.OttieniNote(User, Password, User, nota);
            // The note's text comes back Base64 encoded, so it is read through Decodifica. The
            // task's subject below is handled the same way.
            Assert.Equal("Chiamare il cliente", sync.Decodifica(letta[1][Array.IndexOf(letta[0], "text")]));
            Assert.Contains(sync.RichiediNote(User, Password, User), n => n.Guid == nota && n.Hash.Length > 0);
            Assert.Equal("success", sync.EliminaNote(User, Password, User, nota));
            Assert.DoesNotContain(sync.RichiediNote(User, Password, User), n => n.Guid == nota);

            string task = Guid.NewGuid().ToString("N");
            Assert.Equal("success", sync.AggiungiTask(User, Password, User, new[] { "subject" }, new[] { "Relazione" }, task));
            string[][] letto = sync.OttieniTask(User, Password, User, task);
            Assert.Equal("Relazione", sync.Decodifica(letto[1][Array.IndexOf(letto[0], "subject")]));
            Assert.Contains(sync.Richieditask(User, Password, User), t => t.Guid == task);
            // Tasks are deleted through EliminaAttività and listed through Richieditask.
            Assert.Equal("success", sync.EliminaAttività(User, Password, User, task));
            Assert.DoesNotContain(sync.Richieditask(User, Password, User), t => t.Guid == task);
        }

        [Fact]
        public void Credenziali_AccessoCheckCredentialsEOttieniUtenti()
        {
            // Accesso is true for the right password and false for a wrong one.
            Assert.True(sync.Accesso(User, Password));
            Assert.False(sync.Accesso(User, "sbagliata"));
            Assert.Equal(0, sync.CheckCredentials(NuovoUtente(true)));
            Assert.Equal(-1, sync.CheckCredentials(NuovoUtente(true, User, "sbagliata")));

            // With the admin login, only users of the given domain are listed, and each carries
            // name and admin flag. A non-admin login gets an empty list.
            var utenti = sync.OttieniUtenti("admin@example.it", "admin", "example.it");
            Assert.Contains(utenti, u => u.UserName == User && u.FirstName == "Paolo" && !u.IsSystemAdmin);
            Assert.DoesNotContain(utenti, u => u.UserName == "altro@altrodominio.it");
            Assert.Empty(sync.OttieniUtenti(User, Password, "example.it"));
        }
    }
}
