-- Example data for the README's start: applied by the SQL Server stand-in (SQLite) to its new
-- database after the schema. perito@example.it is an account of stubs/MailServer/accounts.txt.
INSERT INTO Utenti (UsernameSM, PasswordSM, EmailSM, SincronizzaSM) VALUES ('perito@example.it', 'perito', 'perito@example.it', 1);
INSERT INTO Configurazione (Nome, Valore) VALUES ('EliminaAncheSopralluogo', '1');
INSERT INTO Sinistri (DataSopralluogo) VALUES (datetime('now', 'start of day', '+1 day', '+15 hours'));
INSERT INTO Danneggiati (Id_Sinistro, NomeDanneggiato) VALUES (1, 'Rossi Mario');
-- Synced before; stubs/example.sh puts a changed version of it on the server: updated.
INSERT INTO Appuntamenti (Id_Utente, Subject, Inizio, Fine, Guid, Hash) VALUES (1, 'Perizia (vecchia)',
    datetime('now', 'start of day', '+2 days', '+9 hours'), datetime('now', 'start of day', '+2 days', '+10 hours'), 'esempioaggiornato', 'vecchio');
INSERT INTO Sopralluoghi (Id_Appuntamento, Id_Sinistro, Id_Danneggiato, DataSopralluogo, InizioSopralluogo, FineSopralluogo) VALUES (1, 0, 0, '', '', '');
-- Synced before but gone from the server: deleted, with a diary entry and the claim's date cleared.
INSERT INTO Appuntamenti (Id_Utente, Subject, Inizio, Fine, Guid, Hash, Id_Sinistro, Id_Danneggiato) VALUES (1, 'Sopralluogo Rossi',
    datetime('now', 'start of day', '+1 day', '+15 hours'), datetime('now', 'start of day', '+1 day', '+16 hours'), 'esempioeliminato', 'h', 1, 1);
INSERT INTO Sopralluoghi (Id_Appuntamento, Id_Sinistro, Id_Danneggiato, DataSopralluogo, InizioSopralluogo, FineSopralluogo) VALUES (2, 1, 1, '20260101', '1500', '1600');
