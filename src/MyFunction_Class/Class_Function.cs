/*
 * Wraps SQL Server access and lenient text parsing for the rest of the program. Each query method
 * opens its own connection from the given connection string, builds its command through
 * CreaComando, runs it and disposes both on return, so no connection or state is kept between
 * calls. GetConfigurationValue sits on the scalar method and SalvaDiario on the non-query method,
 * each with fixed SQL.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;


namespace MyFunction_Class
{
	public class Class_Function
    {
		public Class_Function()
		{

		}

        //****************************************************
        //PARSE SENZA ERRORI: il valore di default del tipo se il testo non si converte
        public bool parseBoolNoError(String cText)
        {
            bool bReturn;
            // TryParse accepts "true" or "false" in any letter case, so "TRUE" gives true, while
            // "yes", "1" or null leave the out value at false.
            bool.TryParse(cText, out bReturn);
            return bReturn;
        }

        public int parseIntNoError(String cText)
        {
            int nReturn;
            // A non-numeric text such as "12a", a null, or an out-of-range number such as
            // "3000000000" all leave the out value at 0.
            int.TryParse(cText, out nReturn);
            return nReturn;
        }

        public DateTime parseDateTimeNoError(String cText)
        {
            DateTime dReturn;
            // The text is read with the current culture's date formats, and a failed parse leaves
            // DateTime.MinValue.
            DateTime.TryParse(cText, out dReturn);
            return dReturn;
        }

        //****************************************************
        //ESEGUI SCALAR QUERY: prima colonna della prima riga come testo, "" se non c'è o è NULL
        public String EseguiScalarQueryParameters(String cSql, List<SqlParameter> ListParametri, String StringaDB)
        {
            using (SqlConnection connection = new SqlConnection(StringaDB))
            using (SqlCommand command = CreaComando(cSql, ListParametri, connection))
            {
                connection.Open();
                // ExecuteScalar gives null when no row comes back and DBNull for a SQL NULL;
                // DBNull's ToString is empty, and the null case falls through to ?? "".
                return command.ExecuteScalar()?.ToString() ?? "";
            }
        }

        //****************************************************
        //ESEGUI QUERY
        public void EseguiQueryParameters(String cSql, List<SqlParameter> ListParametri, String StringaDB)
        {
            using (SqlConnection connection = new SqlConnection(StringaDB))
            using (SqlCommand command = CreaComando(cSql, ListParametri, connection))
            {
                connection.Open();
                // The affected-row count is discarded; a database error surfaces as an exception
                // after the using blocks dispose the command and connection.
                command.ExecuteNonQuery();
            }
        }

        //****************************************************
        //VALORE DI CONFIGURAZIONE, "" se assente
        public String GetConfigurationValue(String cNome, String StringaDB)
        {
            List<SqlParameter> ListParametri = new List<SqlParameter>();
            ListParametri.Add(new SqlParameter("@Nome", cNome));
            // If several rows share the name, only one Valore comes back, and without ORDER BY SQL
            // Server does not fix which.
            return EseguiScalarQueryParameters("SELECT Valore FROM Configurazione WHERE Nome=@Nome", ListParametri, StringaDB);
        }

        //****************************************************
        //DIARIO DEL SINISTRO
        public void SalvaDiario(String cDescrizione, String cNote, String Id_Sinistro, String Id_Utente, String cTipo, String StringaDB)
        {
            List<SqlParameter> ListParametri = new List<SqlParameter>();
            ListParametri.Add(new SqlParameter("@Descrizione", cDescrizione));
            ListParametri.Add(new SqlParameter("@Note", cNote));
            ListParametri.Add(new SqlParameter("@Id_Sinistro", Id_Sinistro));
            ListParametri.Add(new SqlParameter("@Id_Utente", Id_Utente));
            ListParametri.Add(new SqlParameter("@Tipo", cTipo));
            // The timestamp comes from this process's local clock at call time, not from the
            // database server.
            ListParametri.Add(new SqlParameter("@Data", DateTime.Now));
            EseguiQueryParameters("INSERT INTO Diario (Id_Sinistro, Id_Utente, Data, Descrizione, Note, Tipo) VALUES (@Id_Sinistro, @Id_Utente, @Data, @Descrizione, @Note, @Tipo)", ListParametri, StringaDB);
        }

        // A SqlParameter can belong to one command only, and callers pass the same list to
        // several calls in a row, so each one is copied by name and value.
        private SqlCommand CreaComando(String cSql, List<SqlParameter> ListParametri, SqlConnection connection)
        {
            SqlCommand command = new SqlCommand(cSql, connection);
            // Only name and value carry over: a type or size set on the caller's parameter is
            // lost, and AddWithValue infers the type from the value.
            foreach (SqlParameter item in ListParametri)
                command.Parameters.AddWithValue(item.ParameterName, item.Value);
            return command;
        }
	}
}
