/*
 * Moves contacts, calendar events, notes and tasks between a SQL Server database and a remote mail
 * service, reached through the svcOutlookAddin and svcUserAdmin proxies held in the instance
 * fields. Items travel as parallel key and value arrays. Each value is UTF-8 text in Base64, and a
 * trailing "guid" entry tags the item, while the server reports a hash per item. Methods taking a
 * user id read the SincronizzaSM flag and the stored credentials from Utenti, log in, then call
 * the proxies. The calendar pull first removes same-hash duplicates on the server, then drops
 * local appointments whose guid is gone, then updates or inserts rows by comparing hashes.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using MyFunction_Class;
using AppuntamentiSync;
using System.Linq;
using AppuntamentiSync.Properties;
using System.Globalization;
using AppuntamentiSync.smartermail.svcuseradmin;
using AppuntamentiSync.smartermail.svcoutlookaddin;
using Telerik.Web.UI;
using smartermail = AppuntamentiSync.smartermail;

namespace SynchronizationNS
{
    /// <summary>
    /// Apart from the three fields below, instances hold no state. The nested structs carry
    /// database rows and server list entries between the methods.
    /// </summary>
    public class SynchronizationClass
    {
        /// <summary>
        /// Helper shared by most methods. It runs the parameterized scalar and non-query SQL and
        /// provides the parseBoolNoError, parseIntNoError and parseDateTimeNoError conversions that
        /// the sync relies on.
        /// </summary>
        private Class_Function MyFunction = new Class_Function();
        /// <summary>
        /// Proxy used only by OttieniUtenti.
        /// </summary>
        private smartermail.svcuseradmin.svcUserAdmin objUsers = new smartermail.svcuseradmin.svcUserAdmin();
        /// <summary>
        /// Proxy behind Login and every item call. Each call carries the username, password and
        /// owner itself, so a Login beforehand only decides whether the following call is made.
        /// </summary>
        private smartermail.svcoutlookaddin.svcOutlookAddin objOutlook = new smartermail.svcoutlookaddin.svcOutlookAddin();

        /// <summary>
        /// Packs a contact into arrays one slot longer than myKey. Each value is encoded as UTF-8
        /// and then Base64, and the extra slot holds key "guid" with the encoded guid. For example,
        /// myKey {"subject"} and myVal {"abc"} become key {"subject","guid"} and val {"YWJj",
        /// Base64 of the guid}. The guid slot is indexed by myVal.Length, so myVal must have
        /// exactly myKey.Length entries. Returns the Message of the add result, which
        /// SalvaNuovoContatto compares with "success" ignoring case.
        /// </summary>
        public string AggiungiContatto(string username, string password, string owner, string[] myKey, string[] myVal, string guid)
        {
            smartermail.svcoutlookaddin.ExContactItem exContact = new smartermail.svcoutlookaddin.ExContactItem();
            string[] key1 = new string[myKey.Length + 1];
            string[] val1 = new string[myKey.Length + 1];

            for (int i = 0; i < myKey.Length; i++)
            {
                key1[i] = myKey[i];
                val1[i] = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(myVal[i]));
            }
            key1[myKey.Length] = "guid";
            val1[myVal.Length] = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(guid));

            exContact.key = key1;
            exContact.val = val1;
            smartermail.svcoutlookaddin.AddContactResult addContactResult = objOutlook.AddContactEx(username, password, owner, exContact);
            return addContactResult.Message;
        }
        /// <summary>
        /// Overload that makes a fresh guid in "N" format, 32 hex digits without hyphens. Only the
        /// service message comes back, so a caller that needs the guid, such as SalvaNuovoContatto,
        /// creates its own and uses the six-argument form.
        /// </summary>
        public string AggiungiContatto(string username, string password, string owner, string[] myKey, string[] myVal)
        {
            string guid = Guid.NewGuid().ToString("N");
            return AggiungiContatto(username, password, owner, myKey, myVal, guid);
        }
        /// <summary>
        /// Deletes a contact by guid for a local user. Returns "ERRORE" when sync is off, when any
        /// stored credential or the guid is empty, or when login fails; otherwise it returns the
        /// Message of the delete result. The owner sent to the service is the stored EmailSM.
        /// </summary>
        public string EliminaContatto(string UtenteID, string guid)
        {
            string ret = "ERRORE";
            string StringaDB = Settings.Default.StringaDB;
            List<SqlParameter> ListParametri = new List<SqlParameter>();
            ListParametri.Add(new SqlParameter("@Id_Utente", UtenteID));
            // The three credential queries below reuse this same one-parameter list, so each query
            // is bound to the same user id.
            bool SincronizzaSM = MyFunction.parseBoolNoError(MyFunction.EseguiScalarQueryParameters("SELECT SincronizzaSM FROM Utenti WHERE Id_Utente=@Id_Utente", ListParametri, StringaDB));
            if (SincronizzaSM)
            {
                string UsernameSM = MyFunction.EseguiScalarQueryParameters("SELECT UsernameSM FROM Utenti WHERE Id_Utente=@Id_Utente", ListParametri, StringaDB);
                string PasswordSM = MyFunction.EseguiScalarQueryParameters("SELECT PasswordSM FROM Utenti WHERE Id_Utente=@Id_Utente", ListParametri, StringaDB);
                string EmailSM = MyFunction.EseguiScalarQueryParameters("SELECT EmailSM FROM Utenti WHERE Id_Utente=@Id_Utente", ListParametri, StringaDB);
                // Length is read directly on the query results, so the helper is expected to hand
                // back a string, even an empty one, for a user with no values.
                if (UsernameSM.Length > 0 && PasswordSM.Length > 0 && EmailSM.Length > 0 && guid.Length > 0)
                {
                    // The delete runs only after a successful login with the same stored
                    // credentials it then passes along.
                    smartermail.svcoutlookaddin.LoginResult loginResult = objOutlook.Login(UsernameSM, PasswordSM);
                    if (loginResult.Result == true)
                    {
                        ret = objOutlook.DeleteContactEx(UsernameSM, PasswordSM, EmailSM, guid).Message;
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// Returns the keys in [0] and the values in [1], each taken from its own GetContactEx
        /// call. The values are still Base64-encoded. ModificaContatto relies on that and decodes
        /// only the entries it does not replace.
        /// </summary>
        private string[][] OttieniContatto(string username, string password, string owner, string guid)
        {
            string[][] result = new string[2][] { new string[0], new string[0] };

            result[0] = objOutlook.GetContactEx(username, password, owner, guid).ExContact.key;
            result[1] = objOutlook.GetContactEx(username, password, owner, guid).ExContact.val;
            return result;
        }

        /// <summary>
        /// Returns the contact's fields as a dictionary with every value decoded from Base64, the
        /// "guid" entry included. The dictionary is empty when sync is off, when a credential is
        /// empty or when login fails. A key repeated by the server would make Dictionary.Add throw
        /// ArgumentException.
        /// </summary>
        public Dictionary<string, string> OttieniContatto(string UtenteID, string guid)
        {
            Dictionary<string, string> ret = new Dictionary<string, string>();
            string StringaDB = Settings.Default.StringaDB;
            List<SqlParameter> ListParametri = new List<SqlParameter>();
            ListParametri.Add(new SqlParameter("@Id_Utente", UtenteID));
            bool SincronizzaSM = MyFunction.parseBoolNoError(MyFunction.EseguiScalarQueryParameters("SELECT SincronizzaSM FROM Utenti WHERE Id_Utente=@Id_Utente", ListParametri, StringaDB));
            if (SincronizzaSM)
            {
                string UsernameSM = MyFunction.EseguiScalarQueryParameters("SELECT UsernameSM FROM Utenti WHERE Id_Utente=@Id_Utente", ListParametri, StringaDB);
                string PasswordSM = MyFunction.EseguiScalarQueryParameters("SELECT PasswordSM FROM Utenti WHERE Id_Utente=@Id_Utente", ListParametri, StringaDB);
                string EmailSM = MyFunction.EseguiScalarQueryParameters("SELECT EmailSM FROM Utenti WHERE Id_Utente=@Id_Utente", ListParametri, StringaDB);
                if (UsernameSM.Length > 0 && PasswordSM.Length > 0 && EmailSM.Length > 0)
                {
                    smartermail.svcoutlookaddin.LoginResult loginResult = objOutlook.Login(UsernameSM, PasswordSM);
                    if (loginResult.Result == true)
                    {
                        smartermail.svcoutlookaddin.GetContactResult getContactResult = objOutlook.GetContactEx(UsernameSM, PasswordSM, EmailSM, guid);
                        // Keys and values pair by index, so the server's val array must be at
                        // least as long as its key array.
                        for (int i = 0; i < getContactResult.ExContact.key.Length; i++)
                            ret.Add(getContactResult.ExContact.key[i],Decodifica(getContactResult.ExContact.val[i]));
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// Hash of one contact as the server reports it. SalvaNuovoContatto and ModificaContatto
        /// return it to their callers next to the guid.
        /// </summary>
        public string OttieniHashContatto(string username, string password, string owner, string guid)
        {
            smartermail.svcoutlookaddin.GetContactResult getContactResult = objOutlook.GetContactEx(username, password, owner, guid);
            return getContactResult.Hash;
        }

        /// <summary>
        /// Copies each guid and hash from the contact list into resultRequestList entries. The
        /// array is sized by one RequestContactListEx call and filled from a second one. Assigning
        /// ret[i].Guid works because array elements of a struct type are variables, not copies.
        /// </summary>
        private resultRequestList[] RichiediContatti(string username, string password, string owner)
        {
            resultRequestList[] ret = new resultRequestList[objOutlook.RequestContactListEx(username, password, owner).List.Length];
            smartermail.svcoutlookaddin.ContactMetaInfo[] myReqList = objOutlook.RequestContactListEx(username, password, owner).List;
            int i = 0;
            foreach (var ContactMetaInfo in myReqList)
            {
                ret[i].Guid = ContactMetaInfo.Guid;
                ret[i].Hash = ContactMetaInfo.Hash;
                i++;
            }
            return ret;
        }

        /// <summary>
        /// Maps every contact guid on the server to its hash, so a caller can compare them with its
        /// own stored hashes. The result is empty on the same conditions as OttieniContatto. A guid
        /// listed twice would make Add throw ArgumentException.
        /// </summary>
        public Dictionary<string, string> RichiediContatti(string UtenteID)
        {
            Dictionary<string, string> ret = new Dictionary<string, string>();
            string StringaDB = Settings.Default.StringaDB;
            List<SqlParameter> ListParametri = new List<SqlParameter>();
            ListParametri.Add(new SqlParameter("@Id_Utente", UtenteID));
            bool SincronizzaSM = MyFunction.parseBoolNoError(MyFunction.EseguiScalarQueryParameters("SELECT SincronizzaSM FROM Utenti WHERE Id_Utente=@Id_Utente", ListParametri, StringaDB));
            if (SincronizzaSM)
            {
                string UsernameSM = MyFunction.EseguiScalarQueryParameters("SELECT UsernameSM FROM Utenti WHERE Id_Utente=@Id_Utente", ListParametri, StringaDB);
                string PasswordSM = MyFunction.EseguiScalarQueryParameters("SELECT PasswordSM FROM Utenti WHERE Id_Utente=@Id_Utente", ListParametri, StringaDB);
                string EmailSM = MyFunction.EseguiScalarQueryParameters("SELECT EmailSM FROM Utenti WHERE Id_Utente=@Id_Utente", ListParametri, StringaDB);
                if (UsernameSM.Length > 0 && PasswordSM.Length > 0 && EmailSM.Length > 0)
                {
                    smartermail.svcoutlookaddin.LoginResult loginResult = objOutlook.Login(UsernameSM, PasswordSM);
                    if (loginResult.Result == true)
                    {
                        smartermail.svcoutlookaddin.ContactMetaInfo[] myReqList = objOutlook.RequestContactListEx(UsernameSM, PasswordSM, EmailSM).List;
                        foreach (var ContactMetaInfo in myReqList)
                            ret.Add(ContactMetaInfo.Guid, ContactMetaInfo.Hash);
                    }
                }
            }
            return ret;
        }


        /// <summary>
        /// Same packing as AggiungiContatto, for a calendar item: values become Base64 of UTF-8,
        /// the guid is appended under key "guid", and the result Message is returned.
        /// SalvaNuovoEvento and ModificaAppuntamento pass in the guid they later use to read the
        /// hash.
        /// </summary>
        public string AggiungiCalendario(string username, string password, string owner, string[] myKey, string[] myVal, string guid)
        {
            smartermail.svcoutlookaddin.ExCalendarItem exCalendar = new smartermail.svcoutlookaddin.ExCalendarItem();
            string[] key1 = new string[myKey.Length + 1];
            string[] val1 = new string[myKey.Length + 1];
            for (int i = 0; i < myKey.Length; i++)
            {
                key1[i] = myKey[i];
                val1[i] = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(myVal[i]));
            }
            key1[myKey.Length] = "guid";
            val1[myVal.Length] = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(guid));

            exCalendar.key = key1;
            exCalendar.val = val1;
            smartermail.svcoutlookaddin.AddCalendarResult addCalendarResult = objOutlook.AddCalendarEx(username, password, owner, exCalendar);
            return addCalendarResult.Message;
        }
        /// <summary>
        /// Overload that generates its own "N"-format guid. Only the service message is returned,
        /// not the guid.
        /// </summary>
        public string AggiungiCalendario(string username, string password, string owner, string[] myKey, string[] myVal)
        {
            string guid = Guid.NewGuid().ToString("N");
            return AggiungiCalendario(username, password, owner, myKey, myVal, guid);
        }

        /// <summary>
        /// Deletes one event by guid. EseguiAggiornamento uses it to remove server duplicates, and
        /// the ModificaAppuntamento overloads call it before re-adding under the same guid.
        /// </summary>
        public string EliminaCalendario(string username, string password, string owner, string guid)
        {
            return objOutlook.DeleteCalendarEx(username, password, owner, guid).Message;
        }

        /// <summary>
        /// Returns the keys in [0] and the decoded values in [1]. When the service gives null keys
        /// or values, both arrays are empty, so callers that loop over [0] simply do nothing.
        /// Decoding writes back into the array that came from the service. Decodifica throws
        /// FormatException for any non-guid value that is not valid Base64.
        /// </summary>
        public string[][] OttieniCalendario(string username, string password, string owner, string guid)
        {
            string[][] result = new string[2][] { new string[0], new string[0]};

            smartermail.svcoutlookaddin.GetCalendarResult getCalendarResult = objOutlook.GetCalendarEx(username, password, owner, guid);
            string[] key1 = getCalendarResult.ExCalendar.key;
            string[] val1 = getCalendarResult.ExCalendar.val;
            if (key1 != null && val1 != null)
            {
                // The loop runs over val1 but indexes key1 with the same i, so the two arrays are
                // taken to have equal length.
                for (int i = 0; i < val1.Length; i++)
                {
                    // Only the guid entry stays Base64. The ModificaAppuntamento overloads drop it
                    // before re-adding, so it is not encoded a second time.
                    if (key1[i].Equals("guid"))
                        val1[i] = val1[i];
                    else
                        val1[i] = Decodifica(val1[i]);
                }
                result[0] = key1;
                result[1] = val1;
            }
            return result;
        }

        /// <summary>
        /// Hash of one event. The event methods read it right after adding or re-adding, so it
        /// matches the state just written.
        /// </summary>
        public string OttieniHashCalendario(string username, string password, string owner, string guid)
        {
            smartermail.svcoutlookaddin.GetCalendarResult getCalendarResult = objOutlook.GetCalendarEx(username, password, owner, guid);
            return getCalendarResult.Hash;
        }

        /// <summary>
        /// Returns null when the service list is null, which EseguiAggiornamento treats as nothing
        /// to sync. Otherwise it returns guid and hash pairs in service order. The array is sized
        /// from the first RequestCalendarListEx call and filled from a second, so both calls need
        /// to return the same number of entries.
        /// </summary>
        public resultRequestList[] RichiediCalendario(string username, string password, string owner)
        {
            smartermail.svcoutlookaddin.CalendarListRequest myreq = objOutlook.RequestCalendarListEx(username, password, owner);
            smartermail.svcoutlookaddin.CalendarMetaInfo[] myReqList = myreq.List;
            if (myReqList == null)
                return null;
            int rowCount = myReqList.Length;
            resultRequestList[] ret = new resultRequestList[rowCount];
            smartermail.svcoutlookaddin.CalendarMetaInfo[] myReqList1 = objOutlook.RequestCalendarListEx(username, password, owner).List;
            int i = 0;
            foreach (var CalendarMetaInfo in myReqList1)
            {
                ret[i].Guid = CalendarMetaInfo.Guid;
                ret[i].Hash = CalendarMetaInfo.Hash;
                i++;
            }
            return ret;
        }
        /// <summary>
        /// Same packing as AggiungiContatto, for a note: Base64 values plus a trailing "guid"
        /// entry, returning the add Message.
        /// </summary>
        public string AggiungiNote(string username, string password, string owner, string[] myKey, string[] myVal, string guid)
        {
            smartermail.svcoutlookaddin.ExNoteItem exNote = new smartermail.svcoutlookaddin.ExNoteItem();
            string[] key1 = new string[myKey.Length + 1];
            string[] val1 = new string[myKey.Length + 1];

            for (int i = 0; i < myKey.Length; i++)
            {
                key1[i] = myKey[i];
                val1[i] = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(myVal[i]));
            }
            key1[myKey.Length] = "guid";
            val1[myVal.Length] = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(guid));

            exNote.key = key1;
            exNote.val = val1;
            smartermail.svcoutlookaddin.AddNoteResult addNoteResult = objOutlook.AddNoteEx(username, password, owner, exNote);
            return addNoteResult.Message;
        }
        /// <summary>
        /// Overload that generates an "N"-format guid and returns only the service message.
        /// </summary>
        public string AggiungiNote(string username, string password, string owner, string[] myKey, string[] myVal)
        {
            string guid = Guid.NewGuid().ToString("N");
            return AggiungiNote(username, password, owner, myKey, myVal, guid);
        }
        /// <summary>
        /// Deletes a note by guid and returns the service message.
        /// </summary>
        public string EliminaNote(string username, string password, string owner, string guid)
        {
            return objOutlook.DeleteNoteEx(username, password, owner, guid).Message;
        }
        /// <summary>
        /// Unlike OttieniCalendario, returns the note values still Base64-encoded, the guid
        /// included. The keys and values come from two separate GetNoteEx calls.
        /// </summary>
        public string[][] OttieniNote(string username, string password, string owner, string guid)
        {
            string[][] result = new string[2][] { new string[0], new string[0] };

            result[0] = objOutlook.GetNoteEx(username, password, owner, guid).ExNote.key;
            result[1] = objOutlook.GetNoteEx(username, password, owner, guid).ExNote.val;
            return result;
        }

        /// <summary>
        /// Unlike the contact and calendar lists, Base64-decodes each guid and hash before
        /// returning them. Decodifica throws FormatException if the service sends them unencoded.
        /// Sizing and filling use two separate list calls.
        /// </summary>
        public resultRequestList[] RichiediNote(string username, string password, string owner)
        {
            resultRequestList[] ret = new resultRequestList[objOutlook.RequestNoteListEx(username, password, owner).List.Length];
            smartermail.svcoutlookaddin.NoteMetaInfo[] myReqList = objOutlook.RequestNoteListEx(username, password, owner).List;
            int i = 0;
            foreach (var NoteMetaInfo in myReqList)
            {
                ret[i].Guid = Decodifica(NoteMetaInfo.Guid);
                ret[i].Hash = Decodifica(NoteMetaInfo.Hash);
                i++;
            }
            return ret;
        }

        /// <summary>
        /// Same packing as AggiungiContatto, for a task: Base64 values plus a trailing "guid"
        /// entry, returning the add Message.
        /// </summary>
        public string AggiungiTask(string username, string password, string owner, string[] myKey, string[] myVal, string guid)
        {
            smartermail.svcoutlookaddin.ExTaskItem exTask = new smartermail.svcoutlookaddin.ExTaskItem();
            string[] key1 = new string[myKey.Length + 1];
            string[] val1 = new string[myKey.Length + 1];
            for (int i = 0; i < myKey.Length; i++)
            {
                key1[i] = myKey[i];
                val1[i] = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(myVal[i]));
            }
            key1[myKey.Length] = "guid";
            val1[myVal.Length] = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(guid));

            exTask.key = key1;
            exTask.val = val1;
            smartermail.svcoutlookaddin.AddTaskResult result = objOutlook.AddTaskEx(username, password, owner, exTask);
            return result.Message;
        }
        /// <summary>
        /// Overload that generates an "N"-format guid and returns only the service message.
        /// </summary>
        public string AggiungiTask(string username, string password, string owner, string[] myKey, string[] myVal)
        {
            string guid = Guid.NewGuid().ToString("N");
            return AggiungiTask(username, password, owner, myKey, myVal, guid);
        }
        /// <summary>
        /// Deletes a task by guid and returns the service message.
        /// </summary>
        public string EliminaAttività(string username, string password, string owner, string guid) 
        {
            return objOutlook.DeleteTaskEx(username, password, owner, guid).Message;
        }
        /// <summary>
        /// Returns the task keys and the still-encoded values, each from its own GetTaskEx call.
        /// Nothing is decoded here.
        /// </summary>
        public string[][] OttieniTask(string username, string password, string owner, string guid)
        {
            string[][] result = new string[2][] { new string[0], new string[0]};

            result[0] = objOutlook.GetTaskEx(username, password, owner, guid).ExTask.key;
            result[1] = objOutlook.GetTaskEx(username, password, owner, guid).ExTask.val;
            return result;
        }

        /// <summary>
        /// Like RichiediNote, decodes each guid and hash from Base64. The array is sized and filled
        /// from two RequestTaskListEx calls.
        /// </summary>
        public resultRequestList[] Richieditask(string username, string password, string owner)
        {
            resultRequestList[] ret = new resultRequestList[objOutlook.RequestTaskListEx(username, password, owner).List.Length];
            smartermail.svcoutlookaddin.TaskMetaInfo[] myReqList = objOutlook.RequestTaskListEx(username, password, owner).List;
            int i = 0;
            foreach (var TaskMetaInfo in myReqList)
            {
                ret[i].Guid = Decodifica(TaskMetaInfo.Guid);
                ret[i].Hash = Decodifica(TaskMetaInfo.Hash);
                i++;
            }
            return ret;
        }

        /// <summary>
        /// Returns the Result flag of a login with the given credentials.
        /// </summary>
        public Boolean Accesso(string username, string password)
        {
            bool ret = objOutlook.Login(username, password).Result;
            return ret;
        }

        /// <summary>
        /// Lists the users of a domain through svcUserAdmin. For each UserInfo it copies the user
        /// name, password, first and last name and both admin flags into resultGetUsers. The array
        /// is sized by one GetUsers call and filled by a second, in the order the service returns.
        /// </summary>
        public resultGetUsers[] OttieniUtenti(string username, string password, string domain)
        {
            resultGetUsers[] ret = new resultGetUsers[objUsers.GetUsers(username, password, domain).Users.Length];
            smartermail.svcuseradmin.UserInfo[] myUsers;
            myUsers = objUsers.GetUsers(username, password, domain).Users;
            int i = 0;
            foreach (var UserInfo in myUsers)
            {
                ret[i].UserName = UserInfo.UserName;
                ret[i].Password = UserInfo.Password;
                ret[i].FirstName = UserInfo.FirstName;
                ret[i].LastName = UserInfo.LastName;
                ret[i].IsSystemAdmin = UserInfo.IsSystemAdmin;
                ret[i].IsDomainAdmin = UserInfo.IsDomainAdmin;
                i++;
            }
            return ret;
        }

        /// <summary>
        /// Returns a status code: -98 for an empty user id, -2 when SincronizzaSM is false for that
        /// user, 0 when the stored credentials log in, and -1 otherwise. Unlike the other user-id
        /// methods, empty stored credentials are still sent to Login, and EmailSM is read but not
        /// needed for the result.
        /// </summary>
        public int CheckCredentials(string Utente)
        {
            // Checked before any query, so an empty id never reaches the database.
            if (Utente.Length == 0)
                return -98;
            string StringaDB = Settings.Default.StringaDB;
            List<SqlParameter> ListParametri = new List<SqlParameter>();
            ListParametri.Add(new SqlParameter("@Id_Utente", Utente));
            bool SincronizzaSM = MyFunction.parseBoolNoError(MyFunction.EseguiScalarQueryParameters("SELECT SincronizzaSM FROM Utenti WHERE Id_Utente=@Id_Utente", ListParametri, StringaDB));
            if (!SincronizzaSM)
                return -2;

            string UsernameSM = MyFunction.EseguiScalarQueryParameters("SELECT UsernameSM FROM Utenti WHERE Id_Utente=@Id_Utente", ListParametri, StringaDB);
            string PasswordSM = MyFunction.EseguiScalarQueryParameters("SELECT PasswordSM FROM Utenti WHERE Id_Utente=@Id_Utente", ListParametri, StringaDB);
            string EmailSM = MyFunction.EseguiScalarQueryParameters("SELECT EmailSM FROM Utenti WHERE Id_Utente=@Id_Utente", ListParametri, StringaDB);
            smartermail.svcoutlookaddin.LoginResult loginResult = objOutlook.Login(UsernameSM, PasswordSM);
            if (loginResult.Result == true)
            {
                return 0;
            }
            return -1;
        }

        /// <summary>
        /// Creates a contact for a local user and returns {guid, hash}. The guid is made here so
        /// the hash can be read back with it. The hash is fetched only when the add Message equals
        /// "success" ignoring case. Both strings are empty when sync is off, when a credential is
        /// empty or when login fails. After a failed add, the generated guid is returned with an
        /// empty hash.
        /// </summary>
        public string[] SalvaNuovoContatto(string UtenteID, string[] myKey, string[] myVal)
        {
            string nuovohash="";
            string nuovoGuid="";

            string StringaDB = Settings.Default.StringaDB;
            List<SqlParameter> ListParametri = new List<SqlParameter>();
            ListParametri.Add(new SqlParameter("@Id_Utente", UtenteID));
            bool SincronizzaSM = MyFunction.parseBoolNoError(MyFunction.EseguiScalarQueryParameters("SELECT SincronizzaSM FROM Utenti WHERE Id_Utente=@Id_Utente", ListParametri, StringaDB));
            if (SincronizzaSM)
            {
                string UsernameSM = MyFunction.EseguiScalarQueryParameters("SELECT UsernameSM FROM Utenti WHERE Id_Utente=@Id_Utente", ListParametri, StringaDB);
                string PasswordSM = MyFunction.EseguiScalarQueryParameters("SELECT PasswordSM FROM Utenti WHERE Id_Utente=@Id_Utente", ListParametri, StringaDB);
                string EmailSM = MyFunction.EseguiScalarQueryParameters("SELECT EmailSM FROM Utenti WHERE Id_Utente=@Id_Utente", ListParametri, StringaDB);
                if (UsernameSM.Length > 0 && PasswordSM.Length > 0 && EmailSM.Length > 0)
                {
                    smartermail.svcoutlookaddin.LoginResult loginResult = objOutlook.Login(UsernameSM, PasswordSM);
                    if(loginResult.Result==true)
                    {
                        nuovoGuid = Guid.NewGuid().ToString("N");
                        string risultato = AggiungiContatto(UsernameSM, PasswordSM, EmailSM, myKey, myVal, nuovoGuid);
                        if(risultato.ToLower().Equals("success"))
                            nuovohash = OttieniHashContatto(UsernameSM, PasswordSM, EmailSM, nuovoGuid);
                    }
                }
            }
            return new string[] { nuovoGuid, nuovohash };
        }

        /// <summary>
        /// Replaces a contact under the same guid. It reads the server record, overwrites each
        /// value whose key the caller also sent (compared ignoring case), deletes the contact, adds
        /// it back with the merged arrays, then returns {"", new hash}. Caller keys that the server
        /// record lacks are dropped, because only server keys are walked. key and val pair by
        /// index, so val needs an entry for every key.
        /// </summary>
        public string[] ModificaContatto(string UtenteID, string[] key, string[] val, string GuidContatto)
        {
            string nuovohash = "";
            string nuovoGuid = "";
            string StringaDB = Settings.Default.StringaDB;
            List<SqlParameter> ListParametri = new List<SqlParameter>();
            ListParametri.Add(new SqlParameter("@Id_Utente", UtenteID));
            bool SincronizzaSM = MyFunction.parseBoolNoError(MyFunction.EseguiScalarQueryParameters("SELECT SincronizzaSM FROM Utenti WHERE Id_Utente=@Id_Utente", ListParametri, StringaDB));
            if (SincronizzaSM)
            {
                string UsernameSM = MyFunction.EseguiScalarQueryParameters("SELECT UsernameSM FROM Utenti WHERE Id_Utente=@Id_Utente", ListParametri, StringaDB);
                string PasswordSM = MyFunction.EseguiScalarQueryParameters("SELECT PasswordSM FROM Utenti WHERE Id_Utente=@Id_Utente", ListParametri, StringaDB);
                string EmailSM = MyFunction.EseguiScalarQueryParameters("SELECT EmailSM FROM Utenti WHERE Id_Utente=@Id_Utente", ListParametri, StringaDB);
                if (UsernameSM.Length > 0 && PasswordSM.Length > 0 && EmailSM.Length > 0 && GuidContatto.Length > 0)
                {
                    smartermail.svcoutlookaddin.LoginResult loginResult = objOutlook.Login(UsernameSM, PasswordSM);
                    if (loginResult.Result == true)
                    {
                        // The values in myResult[1] are still Base64 at this point; key1 and val1
                        // alias the same arrays, so the loop edits them in place.
                        string[][] myResult = OttieniContatto(UsernameSM, PasswordSM, EmailSM, GuidContatto);

                        string[] key1 = myResult[0];
                        string[] val1 = myResult[1];

                        for (int i = 0; i < myResult[0].Length; i++)
                        {
                            // After the inner loop, k is the index of the matching caller key, or
                            // -1 when the last key was checked without a match. For example, with
                            // key {"name","email"} and server key "EMAIL", k ends at 1.
                            int k = 0;
                            string myValore = myResult[0][i];
                            foreach (string itm in key)
                            {
                                if (itm.ToLower().Equals(myValore.ToLower()))
                                {
                                    break;
                                }
                                if (k == key.Length - 1)
                                    k = -1;
                                else
                                    k++;
                            }
                            // A matched entry takes the caller's plain value. An unmatched one is
                            // decoded back to plain text, because AggiungiContatto re-encodes
                            // every value and would otherwise encode it twice. For example, server
                            // keys {"name","email"} with caller key {"email"} keep the decoded
                            // name and the caller's email.
                            if (k >= 0)
                                val1[i] = val[k];
                            else
                                val1[i] = Decodifica(val1[i]);
                        }

                        // EliminaContatto looks up the credentials and logs in again by user id.
                        // The add reuses GuidContatto, so whatever the caller stored under that
                        // guid still refers to this contact.
                        EliminaContatto(UtenteID, GuidContatto);
                        AggiungiContatto(UsernameSM, PasswordSM, EmailSM, key1, val1, GuidContatto);
                        nuovohash = OttieniHashContatto(UsernameSM, PasswordSM, EmailSM, GuidContatto);
                    }
                }
            }
            // nuovoGuid is never assigned in this method, so the first element is always empty;
            // the second is the hash read after the re-add.
            return new string[] { nuovoGuid, nuovohash };
        }

        /// <summary>
        /// One row of the user query in AggiornaCalendarioDaSM_ALL: the numeric id plus the stored
        /// mail credentials, with null columns turned into empty strings.
        /// </summary>
        public struct credenzialiUtente
        {
            public int Id_Utente;
            public string Password;
            public string Username;
            public string Email;
            public credenzialiUtente(int _Id_Utente, string _Password, string _Username, string _Email)
            {
                this.Id_Utente = _Id_Utente;
                this.Password = _Password;
                this.Username = _Username;
                this.Email = _Email;
            }
        }

        /// <summary>
        /// Runs the calendar pull for every user whose sincronizzaSM is 1. All user rows are read
        /// into memory and the connection is closed before any sync starts, since
        /// EseguiAggiornamento opens its own connection. Users run one after another, each
        /// bracketed by START and FINE console lines. An exception from one user ends the loop for
        /// all remaining users.
        /// </summary>
        public void AggiornaCalendarioDaSM_ALL()
        {
            List<credenzialiUtente> ListCredenziali = new List<credenzialiUtente>();
            using (SqlConnection connection = new SqlConnection())
            {
                connection.ConnectionString = Settings.Default.StringaDB;
                connection.Open();
                using (SqlCommand command = new SqlCommand())
                {
                    command.Connection = connection;
                    command.CommandType = System.Data.CommandType.Text;
                    string sql;
                    sql = "select Utenti.Id_Utente, utenti.PasswordSM, utenti.UsernameSM, utenti.EmailSM from  utenti where utenti.sincronizzaSM=1; ";
                    command.CommandText = sql;
                    using (SqlDataReader Reader = command.ExecuteReader())
                    {
                        while (Reader.Read())
                        {
                            // The id goes through parseIntNoError here and is turned back into a
                            // string for EseguiAggiornamento.
                            ListCredenziali.Add(new credenzialiUtente
                            {
                                Id_Utente = MyFunction.parseIntNoError(Reader["Id_Utente"]?.ToString() ?? ""),
                                Password = Reader["PasswordSM"]?.ToString() ?? "",
                                Username = Reader["UsernameSM"]?.ToString() ?? "",
                                Email = Reader["EmailSM"]?.ToString() ?? ""
                            });
                        }
                    }
                }
            }
            foreach (credenzialiUtente item in ListCredenziali)
            {
                Console.WriteLine(string.Format("{0} - START - utente: {1} - username: {2}", DateTime.Now, item.Id_Utente, item.Username));
                Stopwatch stopWatch = new Stopwatch();
                stopWatch.Start();
                TimeSpan ts;
                EseguiAggiornamento(item.Id_Utente.ToString(), item.Username, item.Password, item.Email);
                stopWatch.Stop();
                ts = stopWatch.Elapsed;
                // Milliseconds / 10 gives hundredths, so a run of 1 min 5.432 s prints as
                // 00:01:05.43. Durations of a day or more drop the days, because only Hours is
                // printed.
                Console.WriteLine(string.Format("{0} - FINE - utente: {1} - username: {2} - durata: ", DateTime.Now, item.Id_Utente, item.Username) +
                        string.Format("{0:00}:{1:00}:{2:00}.{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10));
            }

        }

        /// <summary>
        /// Single-user form of the pull, gated only by SincronizzaSM. The stored credentials go to
        /// EseguiAggiornamento as read, with no emptiness check or Login call beforehand.
        /// </summary>
        public void AggiornaCalendarioDaSM(string UtenteID, string PeritoID)
        {
            string StringaDB = Settings.Default.StringaDB;
            List<SqlParameter> ListParametri = new List<SqlParameter>();
            ListParametri.Add(new SqlParameter("@Id_Utente", UtenteID));
            bool SincronizzaSM = MyFunction.parseBoolNoError(MyFunction.EseguiScalarQueryParameters("SELECT SincronizzaSM FROM Utenti WHERE Id_Utente=@Id_Utente", ListParametri, StringaDB));
            if (SincronizzaSM)
            {
                string UsernameSM = MyFunction.EseguiScalarQueryParameters("SELECT UsernameSM FROM Utenti WHERE Id_Utente=@Id_Utente", ListParametri, StringaDB);
                string PasswordSM = MyFunction.EseguiScalarQueryParameters("SELECT PasswordSM FROM Utenti WHERE Id_Utente=@Id_Utente", ListParametri, StringaDB);
                string EmailSM = MyFunction.EseguiScalarQueryParameters("SELECT EmailSM FROM Utenti WHERE Id_Utente=@Id_Utente", ListParametri, StringaDB);
                EseguiAggiornamento(UtenteID, UsernameSM, PasswordSM, EmailSM);
            }
        }

        /// <summary>
        /// Pulls the user's server calendar into Appuntamenti in three passes. First it deletes
        /// server events that share a hash with an earlier one and match it field by field. Next it
        /// deletes local appointments in a window around today whose guid the server no longer
        /// lists, writing diary entries for linked Sopralluoghi rows. Finally it visits every
        /// server event, updating the local row when the hash changed and inserting it when the
        /// guid is new.
        /// </summary>
        private void EseguiAggiornamento(string UtenteID, string UsernameSM, string PasswordSM, string EmailSM)
        {
            string StringaDB = Settings.Default.StringaDB;
            List<SqlParameter> ListParametri = new List<SqlParameter>();

            // A null list stops the whole pull before any database work.
            resultRequestList[] EventiSM = RichiediCalendario(UsernameSM, PasswordSM, EmailSM);
            if (EventiSM == null)
                return;

            // Groups server guids by hash. For example, entries (g1,h1), (g2,h1) and (g3,h2) give
            // h1 → [g1,g2] and h2 → [g3]. Only groups with two or more guids are examined for
            // duplicates.
            var queryGuidDoppi = from calendarEvent in EventiSM.AsQueryable()
                                group calendarEvent.Guid by calendarEvent.Hash into gru
                                select new
                                {
                                    hash = gru.Key,
                                    guids = gru.ToList()
                                };
            foreach (var grp in queryGuidDoppi)
            {
                if (grp.guids.Count > 1)
                {
                    // Reference fields for the group. A key that is missing from the event leaves
                    // the default value, and DateTime defaults to its minimum value. Only start,
                    // subject, end, description and recurring take part in the comparison below.
                    DateTime startDate = new DateTime();
                    DateTime endDate = new DateTime();
                    DateTime until = new DateTime();
                    string descrizione = "";
                    string subject = "";
                    bool recurring = false;
                    bool daily = false;
                    bool weekly = false;
                    bool monthly = false;
                    bool yearly = false;
                    int monthyear = 0;
                    int interval = 0;
                    int occurrences = 0;
                    int dayofmonth = 0;
                    int daysofweek = 0;
                    int nthday = 0;
                    int setpos = 0;
                    DateTime startDate1 = new DateTime();
                    DateTime endDate1 = new DateTime();
                    string descrizione1 = "";
                    string subject1 = "";
                    bool recurring1 = false;

                    // Only the first guid, the one the loop below keeps, is read into the
                    // reference fields.
                    foreach(var calGuid in grp.guids.Take(1))
                    {
                        string[][] myResultDoppi = OttieniCalendario(UsernameSM, PasswordSM, EmailSM, calGuid);
                        // ParseExact with en-US and "MM/dd/yyyy HH:mm:ss" throws FormatException
                        // for any other shape. That ends this user's pull and, inside
                        // AggiornaCalendarioDaSM_ALL, the whole run.
                        for (int iq = 0; iq < myResultDoppi[0].Length; iq++)
                        {
                            if (myResultDoppi[0][iq] == "startDate") startDate = DateTime.ParseExact(myResultDoppi[1][iq], "MM/dd/yyyy HH:mm:ss", new CultureInfo("en-US"));
                            else if (myResultDoppi[0][iq] == "subject") subject = myResultDoppi[1][iq];
                            else if (myResultDoppi[0][iq] == "endDate") endDate = DateTime.ParseExact(myResultDoppi[1][iq], "MM/dd/yyyy HH:mm:ss", new CultureInfo("en-US"));
                            else if (myResultDoppi[0][iq] == "description") descrizione = myResultDoppi[1][iq];
                            else if (myResultDoppi[0][iq] == "recurring") recurring = MyFunction.parseBoolNoError(myResultDoppi[1][iq]);
                            else if (myResultDoppi[0][iq] == "daily") daily = MyFunction.parseBoolNoError(myResultDoppi[1][iq]);
                            else if (myResultDoppi[0][iq] == "weekly") weekly = MyFunction.parseBoolNoError(myResultDoppi[1][iq]);
                            else if (myResultDoppi[0][iq] == "monthly") monthly = MyFunction.parseBoolNoError(myResultDoppi[1][iq]);
                            else if (myResultDoppi[0][iq] == "yearly") yearly = MyFunction.parseBoolNoError(myResultDoppi[1][iq]);
                            else if (myResultDoppi[0][iq] == "monthyear") monthyear = MyFunction.parseIntNoError(myResultDoppi[1][iq]);
                            else if (myResultDoppi[0][iq] == "interval") interval = MyFunction.parseIntNoError(myResultDoppi[1][iq]);
                            else if (myResultDoppi[0][iq] == "occurrences") occurrences = MyFunction.parseIntNoError(myResultDoppi[1][iq]);
                            else if (myResultDoppi[0][iq] == "dayofmonth") dayofmonth = MyFunction.parseIntNoError(myResultDoppi[1][iq]);
                            else if (myResultDoppi[0][iq] == "daysofweek") daysofweek = MyFunction.parseIntNoError(myResultDoppi[1][iq]);
                            else if (myResultDoppi[0][iq] == "nthday") nthday = MyFunction.parseIntNoError(myResultDoppi[1][iq]);
                            else if (myResultDoppi[0][iq] == "setpos") setpos = MyFunction.parseIntNoError(myResultDoppi[1][iq]);
                            else if (myResultDoppi[0][iq] == "until") until = MyFunction.parseDateTimeNoError(myResultDoppi[1][iq]);
                        }

                    
                    }

                    // Starts at 1 so the reference guid is never deleted. For each later guid,
                    // only the five compared fields are parsed.
                    for(int c = 1;c<grp.guids.Count;c++)                    
                    {
                        string[][] myResultDoppi = OttieniCalendario(UsernameSM, PasswordSM, EmailSM, grp.guids[c]);
                        for (int iq = 0; iq < myResultDoppi[0].Length; iq++)
                        {
                            if (myResultDoppi[0][iq] == "startDate") startDate1 = DateTime.ParseExact(myResultDoppi[1][iq], "MM/dd/yyyy HH:mm:ss", new CultureInfo("en-US"));
                            else if (myResultDoppi[0][iq] == "subject") subject1 = myResultDoppi[1][iq];
                            else if (myResultDoppi[0][iq] == "endDate") endDate1 = DateTime.ParseExact(myResultDoppi[1][iq], "MM/dd/yyyy HH:mm:ss", new CultureInfo("en-US"));
                            else if (myResultDoppi[0][iq] == "description") descrizione1 = myResultDoppi[1][iq];
                            else if (myResultDoppi[0][iq] == "recurring") recurring1 = MyFunction.parseBoolNoError(myResultDoppi[1][iq]);
                        }
                        // A guid is deleted only when start, subject, end, description and the
                        // recurring flag all match the reference. Same-hash events that differ in
                        // any of these are kept.
                        if (startDate1.Equals(startDate)) {
                            if ((subject1.Equals(subject)) && (endDate1.Equals(endDate)) && (descrizione1.Equals(descrizione)) && (recurring1.Equals(recurring))) {
                                EliminaCalendario(UsernameSM, PasswordSM, EmailSM, grp.guids[c]);
                                // The log prints the reference start and subject, which equal
                                // those of the deleted event.
                                Console.WriteLine(string.Format("{0} - Duplicati per ", DateTime.Now) + UsernameSM + " - guid: " + grp.guids[c] + " - date: " + startDate.ToString() + " - subject: " + subject);
                            }
                        }
                    }
                }
            }


            // The list is fetched again so the duplicates just deleted are not treated as live
            // events in the passes below.
            EventiSM = RichiediCalendario(UsernameSM, PasswordSM, EmailSM);

            if (EventiSM == null)
                return;
            Console.WriteLine("Eventi per utente " + UsernameSM + ":" + EventiSM.Length);
            // Deletion window. A local row is checked only if Inizio is on or after today minus 40
            // days and Fine is on or before today plus 10 days. Both bounds are at midnight, so a
            // row ending at 09:00 ten days ahead already falls outside and is kept.
            DateTime fromSM = DateTime.Today.AddDays(-40);
            DateTime toSM = DateTime.Today.AddDays(10);
            using (SqlConnection connection = new SqlConnection())
            {
                connection.ConnectionString = StringaDB;
                connection.Open();
                // When the setting equals "1", rows with Id_Danneggiato set are also candidates,
                // and their Sopralluoghi rows are handled before the DELETE. Any other value
                // limits candidates to rows whose Id_Danneggiato is null or 0.
                bool EliminaAncheSopralluogo = MyFunction.GetConfigurationValue("EliminaAncheSopralluogo", StringaDB).Equals("1");
                // Grows into WHERE Id_Appuntamento=@Id_Appuntamento0 OR
                // Id_Appuntamento=@Id_Appuntamento1 OR …, and the trailing " OR " is cut off
                // before the query runs.
                string strEliminaAppuntamenti = "DELETE FROM Appuntamenti WHERE ";
                // From here on, ListParametri holds one parameter per appointment to delete, and
                // its Count also numbers the next parameter name.
                ListParametri = new List<SqlParameter>();
                using (SqlCommand commandEventi = new SqlCommand())
                {
                    string eventoApp;
                    // Rows with an empty Guid or Hash are never candidates, so appointments that
                    // were never matched to a server event survive the pull.
                    eventoApp = "SELECT Hash, Guid, Id_Appuntamento FROM Appuntamenti WHERE LEN(Guid) > 0 AND LEN(Hash) > 0 AND Id_Utente=@Id_Utente AND Inizio >= @Inizio AND Fine <= @Fine ";
                    if(!EliminaAncheSopralluogo)
                        eventoApp += "AND (Id_Danneggiato IS  NULL OR Id_Danneggiato=0) ";
                    commandEventi.Connection = connection;
                    commandEventi.CommandType = System.Data.CommandType.Text;
                    commandEventi.Parameters.AddWithValue("@Id_Utente", UtenteID);
                    commandEventi.Parameters.AddWithValue("@Inizio", fromSM);
                    commandEventi.Parameters.AddWithValue("@Fine", toSM);
                    commandEventi.CommandText = eventoApp;
                    using (SqlDataReader Reader = commandEventi.ExecuteReader())
                    {
                        if (Reader.HasRows)
                        {
                            while (Reader.Read())
                            {
                                string Guid = Reader["Guid"]?.ToString() ?? "";
                                string Id_Appuntamento = Reader["Id_Appuntamento"]?.ToString() ?? "";
                                bool trovato = true;
                                // When no server event matches, Array.Find returns
                                // default(resultRequestList), whose Guid is null, and trovato
                                // stays true. It also stays true for a match whose Guid is empty.
                                // Only a match with a non-empty Guid keeps the row.
                                resultRequestList resultItem = Array.Find(
                                    EventiSM,
                                    element => element.Guid.Equals(Guid)
                                );
                                if (resultItem.Guid != null)
                                    if (resultItem.Guid.Length > 0)
                                        trovato = false;

                                if (trovato)
                                {
                                    // The name uses the count before Add, so the first row gets
                                    // @Id_Appuntamento0 and the second @Id_Appuntamento1, keeping
                                    // every name unique within one DELETE.
                                    strEliminaAppuntamenti = strEliminaAppuntamenti + " Id_Appuntamento=@Id_Appuntamento" + ListParametri.Count + " OR ";
                                    ListParametri.Add(new SqlParameter("@Id_Appuntamento" + ListParametri.Count, Id_Appuntamento));
                                }
                            }
                        }
                    }
                }
                if (ListParametri.Count > 0)
                {
                    if (EliminaAncheSopralluogo)
                    {
                        // Runs before the DELETE because it reads the Appuntamenti row that is
                        // about to be removed. For each appointment with a Sopralluoghi row, it
                        // writes a diary entry and may clear Sinistri.DataSopralluogo. The
                        // appointment itself goes with the DELETE afterwards either way.
                        foreach (SqlParameter item in ListParametri)
                        {
                            // item.Value is the appointment id added in the loop above.
                            string Id_App = item.Value?.ToString() ?? "";
                            List<SqlParameter> ListParametriSel = new List<SqlParameter>();
                            ListParametriSel.Add(new SqlParameter("@Id_Appuntamento", Id_App));
                            String Id_Sopralluogo = MyFunction.EseguiScalarQueryParameters("SELECT Id_Sopralluogo FROM Sopralluoghi WHERE Id_Appuntamento=@Id_Appuntamento", ListParametriSel, StringaDB);
                            // Non-empty only when a Sopralluoghi row references this appointment;
                            // otherwise the appointment is just deleted.
                            if (Id_Sopralluogo.Length>0)
                            {
                                string DataSopr = "";
                                string InizioSopr = "";
                                string FineSopr = "";
                                int Id_Sinistro = 0;
                                int Id_Danneggiato = 0;
                                string queryExec = "";
                                DateTime dtInizio = new DateTime();
                                DateTime dtFine = new DateTime();
                                using (SqlCommand commandUtenti = new SqlCommand())
                                {
                                    queryExec = "SELECT Id_Sinistro, Id_Danneggiato, Inizio, Fine FROM Appuntamenti WHERE Id_Appuntamento=@Id_Appuntamento ";
                                    commandUtenti.Connection = connection;
                                    commandUtenti.CommandType = System.Data.CommandType.Text;
                                    commandUtenti.Parameters.AddWithValue("@Id_Appuntamento", Id_App);
                                    commandUtenti.CommandText = queryExec;
                                    using (SqlDataReader ReaderUtenti = commandUtenti.ExecuteReader())
                                    {
                                        if (ReaderUtenti.Read())
                                        {
                                            // DateTime.Parse reads the column text in the current
                                            // culture. A 09:30 to 10:45 slot yields InizioSopr
                                            // "0930" and FineSopr "1045", with DataSopr in
                                            // yyyyMMdd form.
                                            dtInizio = DateTime.Parse(ReaderUtenti["Inizio"]?.ToString() ?? "");
                                            dtFine = DateTime.Parse(ReaderUtenti["Fine"]?.ToString() ?? "");
                                            DataSopr = dtInizio.ToString("yyyyMMdd");
                                            InizioSopr = dtInizio.ToString("HHmm");
                                            FineSopr = dtFine.ToString("HHmm");
                                            Id_Sinistro = MyFunction.parseIntNoError(ReaderUtenti["Id_Sinistro"]?.ToString() ?? "");
                                            Id_Danneggiato = MyFunction.parseIntNoError(ReaderUtenti["Id_Danneggiato"]?.ToString() ?? "");
                                        }
                                    }
                                }
                                // All three strings must be set and both ids must be positive;
                                // otherwise no diary entry is written and Sinistri is left alone,
                                // though the appointment is still deleted.
                                if((DataSopr.Length>0) && (InizioSopr.Length>0) && (FineSopr.Length>0) && (Id_Danneggiato>0) && (Id_Sinistro>0))
                                {
                                    string nomedanneg = "";
                                    bool EliminaDataSinistro = false;
                                    using (SqlCommand commandUtenti = new SqlCommand())
                                    {
                                        // Num counts the S1 rows with the same Id_Sinistro and
                                        // Id_Danneggiato whose date, start and end are all set.
                                        // The count is grouped by the S2 row tied to this
                                        // appointment, joined to its Danneggiati row.
                                        queryExec = "SELECT COUNT(S1.Id_Sopralluogo) AS Num, S2.Id_Sopralluogo, Danneggiati.NomeDanneggiato FROM Sopralluoghi as S1, Sopralluoghi as S2, Danneggiati WHERE S1.Id_Sinistro=@Id_Sinistro AND S1.Id_Danneggiato=@Id_Danneggiato AND ";
                                        queryExec = queryExec + "S1.DataSopralluogo IS NOT NULL AND S1.InizioSopralluogo IS NOT NULL AND S1.FineSopralluogo IS NOT NULL AND S2.Id_Danneggiato = @Id_Danneggiato AND S2.Id_Sinistro = @Id_Sinistro AND S2.Id_Appuntamento = @Id_Appuntamento and ";
                                        queryExec = queryExec + "danneggiati.Id_Danneggiato = @Id_Danneggiato ";
                                        queryExec = queryExec + "group by S2.Id_Sopralluogo, Danneggiati.NomeDanneggiato; ";
                                        commandUtenti.Connection = connection;
                                        commandUtenti.CommandType = System.Data.CommandType.Text;
                                        commandUtenti.Parameters.AddWithValue("@Id_Sinistro", Id_Sinistro);
                                        commandUtenti.Parameters.AddWithValue("@Id_Danneggiato", Id_Danneggiato);
                                        commandUtenti.Parameters.AddWithValue("@Id_Appuntamento", Id_App);
                                        commandUtenti.CommandText = queryExec;
                                        using (SqlDataReader ReaderUtenti = commandUtenti.ExecuteReader())
                                        {
                                            if (ReaderUtenti.Read())
                                            {
                                                // Compared as text, so only exactly "1" sets the
                                                // flag. Any other count leaves
                                                // Sinistri.DataSopralluogo as it is.
                                                if ((ReaderUtenti["Num"]?.ToString() ?? "").Length > 0 && (ReaderUtenti["Num"]?.ToString() ?? "").Equals("1"))
                                                    EliminaDataSinistro = true;
                                                // Both stay at their earlier values when the query
                                                // returns no row, in which case the diary text gets
                                                // an empty name.
                                                Id_Sopralluogo = ReaderUtenti["Id_Sopralluogo"]?.ToString() ?? "";
                                                nomedanneg = ReaderUtenti["NomeDanneggiato"]?.ToString() ?? "";
                                            }
                                        }
                                    }
                                    // The date and time in the text come from the stored Inizio.
                                    // The entry is filed under Id_Sinistro and the user with
                                    // category "sopralluogo".
                                    string descrizioneDiario = "Sopralluogo del " + dtInizio.ToString("dd/MM/yyyy") + " ore " + dtInizio.ToString("HH:mm") + " con il danneggiato " + nomedanneg + " eliminato da dispositivo di terze parti";
                                    MyFunction.SalvaDiario(descrizioneDiario, "", Id_Sinistro.ToString(), UtenteID, "sopralluogo", StringaDB);

                                    if (EliminaDataSinistro)
                                    {
                                        List<SqlParameter> ListParametriUPDSin = new List<SqlParameter>();
                                        ListParametriUPDSin.Add(new SqlParameter("@Id_Sinistro", Id_Sinistro));
                                        String queryUPDSin = "UPDATE Sinistri SET DataSopralluogo=null WHERE Id_Sinistro=@Id_Sinistro; ";
                                        using (SqlCommand commandUPD = new SqlCommand())
                                        {
                                            commandUPD.Connection = connection;
                                            commandUPD.CommandType = System.Data.CommandType.Text;
                                            // A SqlParameter can belong to only one collection, so
                                            // each is copied by name and value into the command
                                            // rather than attached.
                                            for (int i1 = 0; i1 < ListParametriUPDSin.Count; i1++)
                                                commandUPD.Parameters.AddWithValue(ListParametriUPDSin[i1].ParameterName, ListParametriUPDSin[i1].Value);
                                            commandUPD.CommandText = queryUPDSin;
                                            commandUPD.ExecuteNonQuery();
                                        }
                                    }
                                }
                            }                                                                                        
                        }
                    }
                    // The list is non-empty here, so at least one condition remains after the cut.
                    if (strEliminaAppuntamenti.EndsWith(" OR "))
                        strEliminaAppuntamenti = strEliminaAppuntamenti.Substring(0, strEliminaAppuntamenti.Length - " OR ".Length);
                    // The same ListParametri supplies every @Id_AppuntamentoN named in the text.
                    MyFunction.EseguiQueryParameters(strEliminaAppuntamenti, ListParametri, StringaDB);
                }

                // Loaded after the DELETE, so deleted rows cannot match. It covers all of the
                // user's appointments, not only the window, so an event outside the window still
                // finds its row.
                List<appuntamentiUtente> ListaAppuntamenti = new List<appuntamentiUtente>();
                using (SqlCommand commandInit = new SqlCommand())
                {
                    string evento;
                    evento = "SELECT Id_Appuntamento, guid, Hash FROM Appuntamenti WHERE Id_Utente=@Id_Utente ";
                    commandInit.Connection = connection;
                    commandInit.CommandType = System.Data.CommandType.Text;
                    commandInit.Parameters.AddWithValue("@Id_Utente", UtenteID);
                    commandInit.CommandText = evento;
                    using (SqlDataReader Reader = commandInit.ExecuteReader())
                    {
                        while (Reader.Read())
                        {
                            // Null columns become empty strings, so the FindIndex below can call
                            // Equals on guid without a null check.
                            ListaAppuntamenti.Add(new appuntamentiUtente
                            {
                                id_appuntamento = MyFunction.parseIntNoError(Reader["Id_Appuntamento"]?.ToString() ?? ""),
                                guid = Reader["guid"]?.ToString() ?? "",
                                hash = Reader["hash"]?.ToString() ?? ""
                            });
                        }
                    }
                }

                // Every server event is visited whatever its date. The defaults are declared
                // inside the loop, so no field carries over from one event to the next.
                for (int i1 = 0; i1 < EventiSM.Length; i1++)
                {
                    DateTime startDate = new DateTime();
                    DateTime endDate = new DateTime();
                    String subject = "";
                    String descrizione = "";
                    bool recurring = false;
                    bool daily = false;
                    bool weekly = false;
                    bool monthly = false;
                    bool yearly = false;
                    int monthyear = 0;
                    int interval = 0;
                    int occurrences = 0;
                    int dayofmonth = 0;
                    int daysofweek = 0;
                    int nthday = 0;
                    int setpos = 0;
                    string regolaRicorrenza = "";
                    DateTime until = new DateTime();

                    //Vediamo se già c'è la guid sul vs DB
                    int indexSM = ListaAppuntamenti.FindIndex(itm => itm.guid.Equals(EventiSM[i1].Guid));
                    // For a guid already known, the row is rewritten only when the server hash
                    // differs. An equal hash skips the event without any service call.
                    if (indexSM >= 0)
                    {
                        if (!EventiSM[i1].Hash.Equals(ListaAppuntamenti[indexSM].hash))
                        {
                            string[][] myResult = OttieniCalendario(UsernameSM, PasswordSM, EmailSM, EventiSM[i1].Guid);
                            for (int i = 0; i < myResult[0].Length; i++)
                            {
                                if (myResult[0][i] == "startDate") startDate = DateTime.ParseExact(myResult[1][i], "MM/dd/yyyy HH:mm:ss", new CultureInfo("en-US"));
                                else if (myResult[0][i] == "subject") subject = myResult[1][i];
                                else if (myResult[0][i] == "endDate") endDate = DateTime.ParseExact(myResult[1][i], "MM/dd/yyyy HH:mm:ss", new CultureInfo("en-US"));
                                else if (myResult[0][i] == "description") descrizione = myResult[1][i];
                                else if (myResult[0][i] == "recurring") recurring = MyFunction.parseBoolNoError(myResult[1][i]);
                                else if (myResult[0][i] == "daily") daily = MyFunction.parseBoolNoError(myResult[1][i]);
                                else if (myResult[0][i] == "weekly") weekly = MyFunction.parseBoolNoError(myResult[1][i]);
                                else if (myResult[0][i] == "monthly") monthly = MyFunction.parseBoolNoError(myResult[1][i]);
                                else if (myResult[0][i] == "yearly") yearly = MyFunction.parseBoolNoError(myResult[1][i]);
                                else if (myResult[0][i] == "monthyear") monthyear = MyFunction.parseIntNoError(myResult[1][i]);
                                else if (myResult[0][i] == "interval") interval = MyFunction.parseIntNoError(myResult[1][i]);
                                else if (myResult[0][i] == "occurrences") occurrences = MyFunction.parseIntNoError(myResult[1][i]);
                                else if (myResult[0][i] == "dayofmonth") dayofmonth = MyFunction.parseIntNoError(myResult[1][i]);
                                else if (myResult[0][i] == "daysofweek") daysofweek = MyFunction.parseIntNoError(myResult[1][i]);
                                else if (myResult[0][i] == "nthday") nthday = MyFunction.parseIntNoError(myResult[1][i]);
                                else if (myResult[0][i] == "setpos") setpos = MyFunction.parseIntNoError(myResult[1][i]);
                                else if (myResult[0][i] == "until") until = MyFunction.parseDateTimeNoError(myResult[1][i]);
                            }
                            // Adds 60 minutes, or 120 when startDate falls in local daylight
                            // saving time, to both start and end. For example, server 08:00–09:00
                            // becomes 10:00–11:00 in summer time and 09:00–10:00 otherwise. The
                            // end takes the offset chosen for the start. If an add throws, the
                            // catch keeps whatever was assigned before it.
                            try
                            {
                                TimeSpan addition = TimeSpan.FromMinutes(60);
                                if (TimeZoneInfo.Local.IsDaylightSavingTime(startDate)) //SE SIAMO IN DST +2
                                    addition = TimeSpan.FromMinutes(120);
                                startDate= startDate.Add(addition);
                                endDate = endDate.Add(addition);
                            }
                            catch
                            {
                                ;//NULLA
                            }

                            // Non-recurring events, and recurring ones for which CalcolaRicorrenza
                            // returns null, store an empty string as the rule.
                            if(recurring)
                            {
                                RecurrenceRule ruleMetodo = CalcolaRicorrenza(startDate, endDate, occurrences, until, interval, daily, weekly, monthly, yearly, daysofweek, dayofmonth, nthday, monthyear);
                                if (ruleMetodo != null)
                                    regolaRicorrenza = ruleMetodo.ToString();
                            }
                            // These text forms come from the shifted times: a start of 10:00 and
                            // an end of 11:30 give InizioSopr "1000" and FineSopr "1130".
                            string DataSopr = "";
                            string InizioSopr = "";
                            string FineSopr = "";
                            string Id_Appuntamento = ListaAppuntamenti[indexSM].id_appuntamento.ToString();
                            DataSopr = startDate.ToString("yyyyMMdd");
                            InizioSopr = startDate.ToString("HHmm");
                            FineSopr = endDate.ToString("HHmm");
                            ListParametri = new List<SqlParameter>();
                                ListParametri.Add(new SqlParameter("@subject", subject));
                                ListParametri.Add(new SqlParameter("@Inizio", startDate));
                                ListParametri.Add(new SqlParameter("@Fine", endDate));
                                ListParametri.Add(new SqlParameter("@Descrizione", descrizione));
                            ListParametri.Add(new SqlParameter("@RecurranceRule", regolaRicorrenza));
                                ListParametri.Add(new SqlParameter("@Hash", EventiSM[i1].Hash));
                            ListParametri.Add(new SqlParameter("@Guid", EventiSM[i1].Guid));
                            string query;
                            // The row is matched by Guid, not by Id_Appuntamento. Storing the new
                            // Hash makes later runs skip this event until the server hash changes
                            // again.
                            query = "UPDATE Appuntamenti SET subject=@subject, Inizio=@Inizio, Fine=@Fine, Descrizione=@Descrizione, RecurranceRule=@RecurranceRule, Hash=@Hash WHERE Guid=@Guid";
                                Console.WriteLine(string.Format("{0} - aggiornato appuntamento Guid: {1} - subject:{2} - inizio: {3} - Fine: {4} - Hash: {5} ", DateTime.Now, EventiSM[i1].Guid, subject, startDate.ToString(), endDate.ToString(), EventiSM[i1].Hash));
                            MyFunction.EseguiQueryParameters(query, ListParametri, StringaDB);



                            ListParametri = new List<SqlParameter>();
                            ListParametri.Add(new SqlParameter("@DataSopralluogo", DataSopr));
                            ListParametri.Add(new SqlParameter("@InizioSopralluogo", InizioSopr));
                            ListParametri.Add(new SqlParameter("@FineSopralluogo", FineSopr));
                            ListParametri.Add(new SqlParameter("@Id_Appuntamento", Id_Appuntamento));

                            // Keeps the Sopralluoghi row of this appointment in step with the new
                            // times. If no such row exists, nothing changes.
                            query = "UPDATE Sopralluoghi SET DataSopralluogo=@DataSopralluogo, InizioSopralluogo=@InizioSopralluogo, FineSopralluogo=@FineSopralluogo WHERE Id_Appuntamento=@Id_Appuntamento";
                            Console.WriteLine(string.Format("{0} - aggiornato sopralluogo associato all'appuntamento Id_Appuntamento: {1} - DataSopralluogo:{2} - InizioSopralluogo: {3} - FineSopralluogo: {4} ", DateTime.Now, Id_Appuntamento, DataSopr, InizioSopr, FineSopr));
                            MyFunction.EseguiQueryParameters(query, ListParametri, StringaDB);
                        }                        
                    }
                    else
                    {
                        // For a new guid, the event goes through the same parsing and time shift
                        // as in the update branch, but no Sopralluoghi row is touched.
                        string[][] myResult = OttieniCalendario(UsernameSM, PasswordSM, EmailSM, EventiSM[i1].Guid);
                        for (int i = 0; i < myResult[0].Length; i++)
                        {
                            if (myResult[0][i] == "startDate") startDate = DateTime.ParseExact(myResult[1][i], "MM/dd/yyyy HH:mm:ss", new CultureInfo("en-US"));
                            else if (myResult[0][i] == "subject") subject = myResult[1][i];
                            else if (myResult[0][i] == "endDate") endDate = DateTime.ParseExact(myResult[1][i], "MM/dd/yyyy HH:mm:ss", new CultureInfo("en-US"));
                            else if (myResult[0][i] == "description") descrizione = myResult[1][i];
                            else if (myResult[0][i] == "recurring") recurring = MyFunction.parseBoolNoError(myResult[1][i]);
                            else if (myResult[0][i] == "daily") daily = MyFunction.parseBoolNoError(myResult[1][i]);
                            else if (myResult[0][i] == "weekly") weekly = MyFunction.parseBoolNoError(myResult[1][i]);
                            else if (myResult[0][i] == "monthly") monthly = MyFunction.parseBoolNoError(myResult[1][i]);
                            else if (myResult[0][i] == "yearly") yearly = MyFunction.parseBoolNoError(myResult[1][i]);
                            else if (myResult[0][i] == "monthyear") monthyear = MyFunction.parseIntNoError(myResult[1][i]);
                            else if (myResult[0][i] == "interval") interval = MyFunction.parseIntNoError(myResult[1][i]);
                            else if (myResult[0][i] == "occurrences") occurrences = MyFunction.parseIntNoError(myResult[1][i]);
                            else if (myResult[0][i] == "dayofmonth") dayofmonth = MyFunction.parseIntNoError(myResult[1][i]);
                            else if (myResult[0][i] == "daysofweek") daysofweek = MyFunction.parseIntNoError(myResult[1][i]);
                            else if (myResult[0][i] == "nthday") nthday = MyFunction.parseIntNoError(myResult[1][i]);
                            else if (myResult[0][i] == "setpos") setpos = MyFunction.parseIntNoError(myResult[1][i]);
                            else if (myResult[0][i] == "until")
                                until = MyFunction.parseDateTimeNoError(myResult[1][i]);
                        }

                        try
                        {
                            TimeSpan addition = TimeSpan.FromMinutes(60);
                            if (TimeZoneInfo.Local.IsDaylightSavingTime(startDate)) //SE SIAMO IN DST +2
                                addition = TimeSpan.FromMinutes(120);
                            startDate = startDate.Add(addition);
                            endDate = endDate.Add(addition);
                        }
                        catch
                        {
                            ;//NULLA
                        }

                        if (recurring)
                        {
                            RecurrenceRule ruleMetodo = CalcolaRicorrenza(startDate, endDate, occurrences, until, interval, daily, weekly, monthly, yearly, daysofweek, dayofmonth, nthday, monthyear);
                            if (ruleMetodo != null)
                                regolaRicorrenza = ruleMetodo.ToString();
                        }

                        // Inserted rows carry the server Guid and Hash, which the next run uses to
                        // recognize the row. Id_TipoAppuntamento is always "2" for rows inserted
                        // here.
                        ListParametri = new List<SqlParameter>();
                        ListParametri.Add(new SqlParameter("@subject", subject));
                        ListParametri.Add(new SqlParameter("@startDate", startDate));
                        ListParametri.Add(new SqlParameter("@endDate", endDate));
                        ListParametri.Add(new SqlParameter("@Descrizione", descrizione));
                        ListParametri.Add(new SqlParameter("@Id_Utente", UtenteID));
                        ListParametri.Add(new SqlParameter("@RecurrenceRule", regolaRicorrenza));
                        ListParametri.Add(new SqlParameter("@Guid", EventiSM[i1].Guid));
                        ListParametri.Add(new SqlParameter("@Hash", EventiSM[i1].Hash));
                        ListParametri.Add(new SqlParameter("@Id_TipoAppuntamento", "2"));
                        string query = "INSERT INTO Appuntamenti (Subject, Inizio, Fine, Descrizione, Id_Utente, RecurranceRule, Guid, Hash, Id_TipoAppuntamento) VALUES (@subject, @startDate, @endDate, @Descrizione, @Id_Utente, @RecurrenceRule, @Guid, @Hash, @Id_TipoAppuntamento)";
                        Console.WriteLine(string.Format("{0} - aggiunto appuntamento Guid: {1} - subject:{2} - inizio: {3} - Fine: {4} - Hash: {5} ", DateTime.Now, EventiSM[i1].Guid, subject, startDate.ToString(), endDate.ToString(), EventiSM[i1].Hash));
                        MyFunction.EseguiQueryParameters(query, ListParametri, StringaDB);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a rule from the flags, checked in the order daily, weekly, monthly, yearly, so
        /// the first true flag wins. Returns null when none is set. Every rule shares one range
        /// that starts at startDate, lasts endDate minus startDate, and has MaxOccurrences set from
        /// occurrences.
        /// </summary>
        private RecurrenceRule CalcolaRicorrenza(DateTime startDate, DateTime endDate, int occurrences, DateTime until, int interval, bool daily, bool weekly, bool monthly, bool yearly, int daysofweek, int dayofmonth, int nthday, int monthyear)
        {
            RecurrenceRule ret = null;

            RecurrenceRange rg = new RecurrenceRange();
            rg.Start = startDate;
            rg.EventDuration = endDate - startDate;
            rg.MaxOccurrences = occurrences;
            // When until still holds default(DateTime), the value the callers start from,
            // RecursUntil is left unset.
            if (until != new DateTime())
                rg.RecursUntil = until;
            if (daily)
            {
                ret = new DailyRecurrenceRule(interval, rg);
            }
            else if (weekly)
            {
                RecurrenceDay dayOfWeek = RecurrenceDay.None;
                int diaSett = daysofweek;
                // Decodes daysofweek as a sum of bits, each time subtracting the largest value
                // that fits. For example, 34 takes 32 (Friday), then 2 (Monday), and ends at 0.
                // Zero or a negative value leaves None. A value above 127 keeps subtracting 64
                // until it fits.
                while (diaSett > 0)
                {
                    if ((diaSett - 64) >= 0)
                    {
                        dayOfWeek = dayOfWeek | RecurrenceDay.Saturday;
                        diaSett = diaSett - 64;
                    }
                    else if ((diaSett - 32) >= 0)
                    {
                        dayOfWeek = dayOfWeek | RecurrenceDay.Friday;
                        diaSett = diaSett - 32;
                    }
                    else if ((diaSett - 16) >= 0)
                    {
                        dayOfWeek = dayOfWeek | RecurrenceDay.Thursday;
                        diaSett = diaSett - 16;
                    }
                    else if ((diaSett - 8) >= 0)
                    {
                        dayOfWeek = dayOfWeek | RecurrenceDay.Wednesday;
                        diaSett = diaSett - 8;
                    }
                    else if ((diaSett - 4) >= 0)
                    {
                        dayOfWeek = dayOfWeek | RecurrenceDay.Tuesday;
                        diaSett = diaSett - 4;
                    }
                    else if ((diaSett - 2) >= 0)
                    {
                        dayOfWeek = dayOfWeek | RecurrenceDay.Monday;
                        diaSett = diaSett - 2;
                    }
                    else if ((diaSett - 1) >= 0)
                    {
                        dayOfWeek = dayOfWeek | RecurrenceDay.Sunday;
                        diaSett = diaSett - 1;
                    }
                }
                ret = new WeeklyRecurrenceRule(interval, dayOfWeek, rg);
            }
            else if (monthly)
            {
                // A positive dayofmonth selects a fixed day of the month. Otherwise the rule uses
                // the nthday occurrence of a single weekday.
                if (dayofmonth > 0)
                {
                    ret = new MonthlyRecurrenceRule(dayofmonth, interval, rg);
                }
                else
                {
                    RecurrenceDay rd = RecurrenceDay.None;                    
                    // Only a single-bit value maps to a day. A combined value such as 34 matches
                    // no case and leaves None.
                    switch(daysofweek)
                    {
                        case 1:
                            rd = RecurrenceDay.Sunday;
                            break;
                        case 2:
                            rd = RecurrenceDay.Monday;
                            break;
                        case 4:
                            rd = RecurrenceDay.Tuesday;
                            break;
                        case 8:
                            rd = RecurrenceDay.Wednesday;
                            break;
                        case 16:
                            rd = RecurrenceDay.Thursday;
                            break;
                        case 32:
                            rd = RecurrenceDay.Friday;
                            break;
                        case 64:
                            rd = RecurrenceDay.Saturday;
                            break;
                    }
                    ret = new MonthlyRecurrenceRule(nthday, rd, interval, rg);
                }
            }
            else if (yearly)
            {
                // A positive monthyear selects the nthday weekday of that month. A value outside 1
                // to 12 falls back to January, the initial value.
                if (monthyear > 0)
                {
                    RecurrenceDay rd = RecurrenceDay.None;
                    switch (daysofweek)
                    {
                        case 1:
                            rd = RecurrenceDay.Sunday;
                            break;
                        case 2:
                            rd = RecurrenceDay.Monday;
                            break;
                        case 4:
                            rd = RecurrenceDay.Tuesday;
                            break;
                        case 8:
                            rd = RecurrenceDay.Wednesday;
                            break;
                        case 16:
                            rd = RecurrenceDay.Thursday;
                            break;
                        case 32:
                            rd = RecurrenceDay.Friday;
                            break;
                        case 64:
                            rd = RecurrenceDay.Saturday;
                            break;
                    }
                    RecurrenceMonth rm = RecurrenceMonth.January;
                    switch(monthyear)
                    {
                        case 1:
                            rm = RecurrenceMonth.January;
                            break;
                        case 2:
                            rm = RecurrenceMonth.February;
                            break;
                        case 3:
                            rm = RecurrenceMonth.March;
                            break;
                        case 4:
                            rm = RecurrenceMonth.April;
                            break;
                        case 5:
                            rm = RecurrenceMonth.May;
                            break;
                        case 6:
                            rm = RecurrenceMonth.June;
                            break;
                        case 7:
                            rm = RecurrenceMonth.July;
                            break;
                        case 8:
                            rm = RecurrenceMonth.August;
                            break;
                        case 9:
                            rm =RecurrenceMonth.September;
                            break;
                        case 10:
                            rm = RecurrenceMonth.October;
                            break;
                        case 11:
                            rm = RecurrenceMonth.November;
                            break;
                        case 12:
                            rm = RecurrenceMonth.December;
                            break;
                    }                    
                    ret = new YearlyRecurrenceRule(nthday, rm, rd, rg);
                }
                else
                {                    
                    // Otherwise the month comes from startDate and the day from dayofmonth.
                    // DateTime.Month is always 1 to 12, so one of the cases always matches.
                    RecurrenceMonth rm = RecurrenceMonth.January;
                    switch (startDate.Month)
                    {
                        case 1:
                            rm = RecurrenceMonth.January;
                            break;
                        case 2:
                            rm = RecurrenceMonth.February;
                            break;
                        case 3:
                            rm = RecurrenceMonth.March;
                            break;
                        case 4:
                            rm = RecurrenceMonth.April;
                            break;
                        case 5:
                            rm = RecurrenceMonth.May;
                            break;
                        case 6:
                            rm = RecurrenceMonth.June;
                            break;
                        case 7:
                            rm = RecurrenceMonth.July;
                            break;
                        case 8:
                            rm = RecurrenceMonth.August;
                            break;
                        case 9:
                            rm = RecurrenceMonth.September;
                            break;
                        case 10:
                            rm = RecurrenceMonth.October;
                            break;
                        case 11:
                            rm = RecurrenceMonth.November;
                            break;
                        case 12:
                            rm = RecurrenceMonth.December;
                            break;
                    }
                    ret = new YearlyRecurrenceRule(rm, dayofmonth, rg);
                }
            }
            return ret;
        }

        /// <summary>
        /// Pushes a new one-off event and returns {guid, hash}. Both are empty when sync is off,
        /// when a credential is empty or when login fails. Times are sent as "MM/dd/yyyy HH:mm"
        /// after undoing the shift that the pull applies. The guid is created here so the hash can
        /// be read back with it.
        /// </summary>
        public string[] SalvaNuovoEvento(string UtenteID, string Oggetto, string Descrizione, string Luogo, DateTime Inizio, DateTime Fine)
        {
            string nuovohash = "";
            string nuovoGuid = "";

            string StringaDB = Settings.Default.StringaDB;
            List<SqlParameter> ListParametri = new List<SqlParameter>();
            ListParametri.Add(new SqlParameter("@Id_Utente", UtenteID));
            bool SincronizzaSM = MyFunction.parseBoolNoError(MyFunction.EseguiScalarQueryParameters("SELECT SincronizzaSM FROM Utenti WHERE Id_Utente=@Id_Utente", ListParametri, StringaDB));
            if (SincronizzaSM)
            {
                string UsernameSM = MyFunction.EseguiScalarQueryParameters("SELECT UsernameSM FROM Utenti WHERE Id_Utente=@Id_Utente", ListParametri, StringaDB);
                string PasswordSM = MyFunction.EseguiScalarQueryParameters("SELECT PasswordSM FROM Utenti WHERE Id_Utente=@Id_Utente", ListParametri, StringaDB);
                string EmailSM = MyFunction.EseguiScalarQueryParameters("SELECT EmailSM FROM Utenti WHERE Id_Utente=@Id_Utente", ListParametri, StringaDB);
                if (UsernameSM.Length > 0 && PasswordSM.Length > 0 && EmailSM.Length > 0)
                {
                    smartermail.svcoutlookaddin.LoginResult loginResult = objOutlook.Login(UsernameSM, PasswordSM);
                    if (loginResult.Result == true)
                    {
                        // Subtracts 60 minutes, or 120 when Inizio falls in local daylight saving
                        // time, from both start and end. For example, local 10:00–11:00 in summer
                        // time is sent as 08:00–09:00, and EseguiAggiornamento adds the same
                        // amount back when it reads the event.
                        TimeSpan subtraction = TimeSpan.FromMinutes(-60);
                        if (TimeZoneInfo.Local.IsDaylightSavingTime(Inizio)) //SE SIAMO IN DST +2
                            subtraction = TimeSpan.FromMinutes(-120);
                        string strInizio = Inizio.Add(subtraction).ToString("MM/dd/yyyy HH:mm");
                        string strFine = Fine.Add(subtraction).ToString("MM/dd/yyyy HH:mm");
                        // Keys and values pair by position, and AggiungiCalendario appends the
                        // guid as a sixth entry.
                        string[] key = { "subject", "location", "startDate","endDate", "description" };
                        string[] val = { Oggetto, Luogo, strInizio, strFine, Descrizione };
                        nuovoGuid = Guid.NewGuid().ToString("N");
                        // The add result is not checked.
                        AggiungiCalendario(UsernameSM, PasswordSM, EmailSM, key, val, nuovoGuid);
                        // A caller that stores this guid and hash in Appuntamenti lets the next
                        // pull find an equal hash and leave the row alone.
                        nuovohash = OttieniHashCalendario(UsernameSM, PasswordSM, EmailSM, nuovoGuid);
                    }
                }
            }
            return new string[] { nuovoGuid, nuovohash };
        }

        /// <summary>
        /// Same as the plain overload, plus every recurrence field sent through ToString: bools
        /// become "True" or "False" and ints their decimal text. These are the keys
        /// EseguiAggiornamento parses back and passes to CalcolaRicorrenza.
        /// </summary>
        public string[] SalvaNuovoEvento(string UtenteID, string Oggetto, string Descrizione, string Luogo, DateTime Inizio, DateTime Fine, bool recurring, bool daily, bool weekly, bool monthly, bool yearly, int monthyear, int interval, int occurrences, int dayofmonth, int daysofweek, int nthday, int setpos, DateTime until)
        {
            string nuovohash = "";
            string nuovoGuid = "";

            string StringaDB = Settings.Default.StringaDB;
            List<SqlParameter> ListParametri = new List<SqlParameter>();
            ListParametri.Add(new SqlParameter("@Id_Utente", UtenteID));
            bool SincronizzaSM = MyFunction.parseBoolNoError(MyFunction.EseguiScalarQueryParameters("SELECT SincronizzaSM FROM Utenti WHERE Id_Utente=@Id_Utente", ListParametri, StringaDB));
            if (SincronizzaSM)
            {
                string UsernameSM = MyFunction.EseguiScalarQueryParameters("SELECT UsernameSM FROM Utenti WHERE Id_Utente=@Id_Utente", ListParametri, StringaDB);
                string PasswordSM = MyFunction.EseguiScalarQueryParameters("SELECT PasswordSM FROM Utenti WHERE Id_Utente=@Id_Utente", ListParametri, StringaDB);
                string EmailSM = MyFunction.EseguiScalarQueryParameters("SELECT EmailSM FROM Utenti WHERE Id_Utente=@Id_Utente", ListParametri, StringaDB);
                if (UsernameSM.Length > 0 && PasswordSM.Length > 0 && EmailSM.Length > 0)
                {
                    smartermail.svcoutlookaddin.LoginResult loginResult = objOutlook.Login(UsernameSM, PasswordSM);
                    if (loginResult.Result == true)
                    {
                        TimeSpan subtraction = TimeSpan.FromMinutes(-60);
                        if (TimeZoneInfo.Local.IsDaylightSavingTime(Inizio)) //SE SIAMO IN DST +2
                            subtraction = TimeSpan.FromMinutes(-120);
                        string strInizio = Inizio.Add(subtraction).ToString("MM/dd/yyyy HH:mm");
                        string strFine = Fine.Add(subtraction).ToString("MM/dd/yyyy HH:mm");
                        // 18 keys in a fixed order that matches val below. AggiungiCalendario
                        // appends the guid as the 19th entry.
                        string[] key = { "subject", "location", "startDate", "endDate", "description","recurring","daily", "weekly", "monthly","yearly","monthyear",
                        "interval","occurrences","dayofmonth","daysofweek","nthday","setpos","until"
                        };
                        // until.ToString() follows the current culture, the one in which the sync
                        // reads "until" back.
                        string[] val = { Oggetto, Luogo, strInizio, strFine, Descrizione, recurring.ToString(),daily.ToString(),weekly.ToString(),monthly.ToString(), yearly.ToString(), monthyear.ToString(), interval.ToString(), occurrences.ToString(),
                        dayofmonth.ToString(), daysofweek.ToString(), nthday.ToString(), setpos.ToString(), until.ToString()};

                        nuovoGuid = Guid.NewGuid().ToString("N");
                        AggiungiCalendario(UsernameSM, PasswordSM, EmailSM, key, val, nuovoGuid);
                        nuovohash = OttieniHashCalendario(UsernameSM, PasswordSM, EmailSM, nuovoGuid);
                    }
                }
            }
            return new string[] { nuovoGuid, nuovohash };
        }

        /// <summary>
        /// Edits an event under its existing guid by reading it, merging, deleting and re-adding,
        /// then returns {"", new hash}. Start and end always take the new times. Subject, location
        /// and description are replaced only by non-empty arguments, so an empty string keeps the
        /// server value. Only keys already in the server record are touched; a key the record lacks
        /// is not added.
        /// </summary>
        public string[] ModificaAppuntamento(string UtenteID, string Oggetto, string Descrizione, string Luogo, DateTime Inizio, DateTime Fine, string GuidAppuntamento)
        {
            string nuovohash = "";
            string nuovoGuid = "";

            string StringaDB = Settings.Default.StringaDB;
            List<SqlParameter> ListParametri = new List<SqlParameter>();
            ListParametri.Add(new SqlParameter("@Id_Utente", UtenteID));
            bool SincronizzaSM = MyFunction.parseBoolNoError(MyFunction.EseguiScalarQueryParameters("SELECT SincronizzaSM FROM Utenti WHERE Id_Utente=@Id_Utente", ListParametri, StringaDB));
            if (SincronizzaSM)
            {
                string UsernameSM = MyFunction.EseguiScalarQueryParameters("SELECT UsernameSM FROM Utenti WHERE Id_Utente=@Id_Utente", ListParametri, StringaDB);
                string PasswordSM = MyFunction.EseguiScalarQueryParameters("SELECT PasswordSM FROM Utenti WHERE Id_Utente=@Id_Utente", ListParametri, StringaDB);
                string EmailSM = MyFunction.EseguiScalarQueryParameters("SELECT EmailSM FROM Utenti WHERE Id_Utente=@Id_Utente", ListParametri, StringaDB);
                // An empty GuidAppuntamento stops the method here, before any service call,
                // leaving both results empty.
                if (UsernameSM.Length > 0 && PasswordSM.Length > 0 && EmailSM.Length > 0 && GuidAppuntamento.Length > 0)
                {
                    smartermail.svcoutlookaddin.LoginResult loginResult = objOutlook.Login(UsernameSM, PasswordSM);
                    if (loginResult.Result == true)
                    {
                        TimeSpan subtraction = TimeSpan.FromMinutes(-60);
                        if (TimeZoneInfo.Local.IsDaylightSavingTime(Inizio)) //SE SIAMO IN DST +2
                            subtraction = TimeSpan.FromMinutes(-120);
                        string strInizio = Inizio.Add(subtraction).ToString("MM/dd/yyyy HH:mm");
                        string strFine = Fine.Add(subtraction).ToString("MM/dd/yyyy HH:mm");

                        // Values arrive decoded except the guid, and key and val alias the arrays
                        // OttieniCalendario returned, so the merge edits them in place. If the
                        // record comes back empty, the re-add below carries only the guid entry.
                        string[][] myResult = OttieniCalendario(UsernameSM, PasswordSM, EmailSM, GuidAppuntamento);

                        string[] key = myResult[0];
                        string[] val = myResult[1];
                        for (int i = 0; i < myResult[0].Length; i++)
                        {
                            if (myResult[0][i] == "subject")
                            {
                                if (Oggetto.Length > 0)
                                    val[i] = Oggetto;
                            }
                            else if (myResult[0][i] == "location")
                            {
                                if(Luogo.Length>0)
                                    val[i] = Luogo;
                            }
                            else if (myResult[0][i] == "startDate") val[i] = strInizio;
                            else if (myResult[0][i] == "endDate") val[i] = strFine;
                            else if (myResult[0][i] == "description")
                            {
                                if (Descrizione.Length>0)
                                    val[i] = Descrizione;
                            }
                        }
                        // Deleting and re-adding keeps the same guid, so local rows keyed by it
                        // still match. The hash read after the re-add is the one to store next to
                        // that guid.
                        EliminaCalendario(UsernameSM, PasswordSM, EmailSM, GuidAppuntamento);
                        // The server's own "guid" entry is left out, since AggiungiCalendario
                        // appends the guid itself.
                        AggiungiCalendario(UsernameSM, PasswordSM, EmailSM, key.Where(k => k != "guid").ToArray(), val.Where((v, n) => key[n] != "guid").ToArray(), GuidAppuntamento);
                        nuovohash = OttieniHashCalendario(UsernameSM, PasswordSM, EmailSM, GuidAppuntamento);
                    }
                }
            }
            // nuovoGuid is never assigned here, so the first element is always empty.
            return new string[] { nuovoGuid, nuovohash };
        }

        /// <summary>
        /// Like the plain overload, and it also overwrites each recurrence key present in the
        /// record with the argument's ToString text; for example, interval 2 becomes "2" and
        /// recurring true becomes "True". An event stored without recurrence keys, as the plain
        /// SalvaNuovoEvento creates it, gets none of them added here.
        /// </summary>
        public string[] ModificaAppuntamento(string UtenteID, string Oggetto, string Descrizione, string Luogo, DateTime Inizio, DateTime Fine, bool recurring, bool daily, bool weekly, bool monthly, bool yearly, int monthyear, int interval, int occurrences, int dayofmonth, int daysofweek, int nthday, int setpos, DateTime until, string GuidAppuntamento)
        {
            string nuovohash = "";
            string nuovoGuid = "";

            string StringaDB = Settings.Default.StringaDB;
            List<SqlParameter> ListParametri = new List<SqlParameter>();
            ListParametri.Add(new SqlParameter("@Id_Utente", UtenteID));
            bool SincronizzaSM = MyFunction.parseBoolNoError(MyFunction.EseguiScalarQueryParameters("SELECT SincronizzaSM FROM Utenti WHERE Id_Utente=@Id_Utente", ListParametri, StringaDB));
            if (SincronizzaSM)
            {
                string UsernameSM = MyFunction.EseguiScalarQueryParameters("SELECT UsernameSM FROM Utenti WHERE Id_Utente=@Id_Utente", ListParametri, StringaDB);
                string PasswordSM = MyFunction.EseguiScalarQueryParameters("SELECT PasswordSM FROM Utenti WHERE Id_Utente=@Id_Utente", ListParametri, StringaDB);
                string EmailSM = MyFunction.EseguiScalarQueryParameters("SELECT EmailSM FROM Utenti WHERE Id_Utente=@Id_Utente", ListParametri, StringaDB);
                if (UsernameSM.Length > 0 && PasswordSM.Length > 0 && EmailSM.Length > 0 && GuidAppuntamento.Length > 0)
                {
                    smartermail.svcoutlookaddin.LoginResult loginResult = objOutlook.Login(UsernameSM, PasswordSM);
                    if (loginResult.Result == true)
                    {
                        TimeSpan subtraction = TimeSpan.FromMinutes(-60);
                        if (TimeZoneInfo.Local.IsDaylightSavingTime(Inizio)) //SE SIAMO IN DST +2
                            subtraction = TimeSpan.FromMinutes(-120);
                        string strInizio = Inizio.Add(subtraction).ToString("MM/dd/yyyy HH:mm");
                        string strFine = Fine.Add(subtraction).ToString("MM/dd/yyyy HH:mm");
                        string[][] myResult = OttieniCalendario(UsernameSM, PasswordSM, EmailSM, GuidAppuntamento);

                        string[] key = myResult[0];
                        string[] val = myResult[1];
                        for (int i = 0; i < myResult[0].Length; i++)
                        {

                            if (myResult[0][i] == "subject")
                            {
                                if (Oggetto.Length > 0)
                                    val[i] = Oggetto;
                            }
                            else if (myResult[0][i] == "location")
                            {
                                if (Luogo.Length > 0)
                                    val[i] = Luogo;
                            }
                            else if (myResult[0][i] == "startDate") val[i] = strInizio;
                            else if (myResult[0][i] == "endDate") val[i] = strFine;
                            else if (myResult[0][i] == "description")
                            {
                                if (Descrizione.Length > 0)
                                    val[i] = Descrizione;
                            }
                            else if (myResult[0][i] == "recurring") val[i] = recurring.ToString();
                            else if (myResult[0][i] == "daily") val[i] = daily.ToString();
                            else if (myResult[0][i] == "weekly") val[i] = weekly.ToString();
                            else if (myResult[0][i] == "monthly") val[i] = monthly.ToString();
                            else if (myResult[0][i] == "yearly") val[i] = yearly.ToString();
                            else if (myResult[0][i] == "monthyear") val[i] = monthyear.ToString();
                            else if (myResult[0][i] == "interval") val[i] = interval.ToString();
                            else if (myResult[0][i] == "occurrences") val[i] = occurrences.ToString();
                            else if (myResult[0][i] == "dayofmonth") val[i] = dayofmonth.ToString();
                            else if (myResult[0][i] == "daysofweek") val[i] = daysofweek.ToString();
                            else if (myResult[0][i] == "nthday") val[i] = nthday.ToString();
                            else if (myResult[0][i] == "setpos") val[i] = setpos.ToString();
                            else if (myResult[0][i] == "until") val[i] = until.ToString();
                        }
                        // The merged values are re-encoded by AggiungiCalendario on the re-add
                        // that follows this delete.
                        EliminaCalendario(UsernameSM, PasswordSM, EmailSM, GuidAppuntamento);
                        // The server's own "guid" entry is left out, since AggiungiCalendario
                        // appends the guid itself.
                        AggiungiCalendario(UsernameSM, PasswordSM, EmailSM, key.Where(k => k != "guid").ToArray(), val.Where((v, n) => key[n] != "guid").ToArray(), GuidAppuntamento);
                        nuovohash = OttieniHashCalendario(UsernameSM, PasswordSM, EmailSM, GuidAppuntamento);
                    }
                }
            }
            return new string[] { nuovoGuid, nuovohash };
        }

        /// <summary>
        /// The same encoding that the add methods apply to each value: UTF-8 bytes, then Base64.
        /// </summary>
        public string Codifica(string Testo)
        {
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(Testo));
        }
        /// <summary>
        /// Inverse of Codifica. Throws FormatException when Testo is not valid Base64, and a null
        /// Testo throws as well.
        /// </summary>
        public string Decodifica (string Testo)
        {
            return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(Testo));
        }

        /// <summary>
        /// Local Appuntamenti row as loaded by EseguiAggiornamento: the id plus the guid and hash
        /// that are matched against the server list.
        /// </summary>
        public struct appuntamentiUtente
        {
            public int id_appuntamento;
            public string guid;
            public string hash;       
            public appuntamentiUtente(int _id_appuntamento, string _guid, string _hash)
            {
                this.id_appuntamento = _id_appuntamento;
                this.guid = _guid;
                this.hash = _hash;
            }
        }
        /// <summary>
        /// Flat copy of the fields OttieniUtenti takes from each UserInfo, the password included.
        /// </summary>
        public struct resultGetUsers
        {
            public string UserName;
            public string Password;
            public string FirstName;
            public string LastName;
            public Boolean IsSystemAdmin;
            public Boolean IsDomainAdmin;
        }

        /// <summary>
        /// Guid and hash of one server item. As a struct, a default instance has a null Guid, which
        /// EseguiAggiornamento uses to tell that Array.Find matched nothing.
        /// </summary>
        public struct resultRequestList
        {
            public string Guid;
            public string Hash;
        }
    }
}
