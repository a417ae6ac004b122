-- Tables and columns that SynchronizationClass and Class_Function use.
CREATE TABLE Utenti (
    Id_Utente INT IDENTITY(1,1) PRIMARY KEY,
    UsernameSM NVARCHAR(255),
    PasswordSM NVARCHAR(255),
    EmailSM NVARCHAR(255),
    SincronizzaSM BIT NOT NULL DEFAULT 0
);

CREATE TABLE Appuntamenti (
    Id_Appuntamento INT IDENTITY(1,1) PRIMARY KEY,
    Id_Utente INT,
    Id_TipoAppuntamento INT,
    Id_Sinistro INT,
    Id_Danneggiato INT,
    Subject NVARCHAR(255),
    Inizio DATETIME,
    Fine DATETIME,
    Descrizione NVARCHAR(4000),
    RecurranceRule NVARCHAR(4000),
    Guid NVARCHAR(255),
    Hash NVARCHAR(255)
);

CREATE TABLE Sinistri (
    Id_Sinistro INT IDENTITY(1,1) PRIMARY KEY,
    DataSopralluogo DATETIME
);

CREATE TABLE Danneggiati (
    Id_Danneggiato INT IDENTITY(1,1) PRIMARY KEY,
    Id_Sinistro INT,
    NomeDanneggiato NVARCHAR(255)
);

CREATE TABLE Sopralluoghi (
    Id_Sopralluogo INT IDENTITY(1,1) PRIMARY KEY,
    Id_Appuntamento INT,
    Id_Sinistro INT,
    Id_Danneggiato INT,
    DataSopralluogo NVARCHAR(8),
    InizioSopralluogo NVARCHAR(4),
    FineSopralluogo NVARCHAR(4)
);

CREATE TABLE Configurazione (
    Id_Configurazione INT IDENTITY(1,1) PRIMARY KEY,
    Nome NVARCHAR(255),
    Valore NVARCHAR(4000)
);

CREATE TABLE Diario (
    Id_Diario INT IDENTITY(1,1) PRIMARY KEY,
    Id_Sinistro INT,
    Id_Utente INT,
    Data DATETIME,
    Descrizione NVARCHAR(4000),
    Note NVARCHAR(4000),
    Tipo NVARCHAR(50)
);
