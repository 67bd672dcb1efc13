-- Stand-in for the enova365 company database (its MSSQL server): schema and master data of the
-- company "Demo", loaded into the PostgreSQL database "enova" by stubs/setup.sh as user ewenova.
-- A table per module table; a column per field; a field holding another row keeps its ID; the parts
-- of a row (Adres, Kontakt, Wymiary, Dostawa, Obcy, Numer) are prefixed columns; an amount or a
-- quantity has a second column "<name>_symbol" (currency or unit); flags are integers 0/1.
-- Names are unquoted, so PostgreSQL folds them to lower case.

CREATE TABLE Operatorzy (
    ID serial PRIMARY KEY,
    Nazwa text NOT NULL UNIQUE,
    Haslo text NOT NULL                        -- md5 of the password
);

CREATE TABLE Waluty (
    ID serial PRIMARY KEY,
    Symbol text NOT NULL UNIQUE,
    Nazwa text,
    Kurs numeric(12,4) NOT NULL                -- PLN for one unit
);

CREATE TABLE Jednostki (
    ID serial PRIMARY KEY,
    Kod text NOT NULL UNIQUE,
    Nazwa text,
    Blokada integer NOT NULL DEFAULT 0
);

CREATE TABLE DefStawekVat (
    ID serial PRIMARY KEY,
    Kod text NOT NULL UNIQUE,
    Nazwa text,
    Stawka double precision NOT NULL DEFAULT 0,  -- fraction: 0.23 for 23%
    Zablokowane integer NOT NULL DEFAULT 0
);

CREATE TABLE DefinicjeCen (
    ID serial PRIMARY KEY,
    Nazwa text NOT NULL
);

CREATE TABLE Magazyny (
    ID serial PRIMARY KEY,
    Symbol text NOT NULL UNIQUE,
    Nazwa text,
    Firmowy integer NOT NULL DEFAULT 0         -- 1: the company's own warehouse
);

CREATE TABLE SposobyZaplaty (
    ID serial PRIMARY KEY,
    Nazwa text NOT NULL UNIQUE
);

CREATE TABLE DefDokHandlowych (
    ID serial PRIMARY KEY,
    Symbol text NOT NULL UNIQUE,
    Nazwa text,
    CenaWartosc0 integer NOT NULL DEFAULT 0,
    KierunekPlatnosci integer NOT NULL DEFAULT 0,  -- 0 Brak, 1 Przychód, 2 Rozchód
    ZamowienieOdbiorcy integer NOT NULL DEFAULT 0  -- 1: the customer-order definition
);

CREATE TABLE Kontrahenci (
    ID serial PRIMARY KEY,
    Kod text NOT NULL UNIQUE,
    Nazwa text,
    NIP text,
    EuVAT text,
    REGON text,
    KRS text,
    Adres_Ulica text,
    Adres_NrDomu text,
    Adres_NrLokalu text,
    Adres_KodPocztowy integer,
    Adres_ZagranicznyKodPocztowy text,
    Adres_Miejscowosc text,
    Adres_Wojewodztwo integer,
    Adres_Kraj text,
    Adres_Telefon text,
    Adres_Faks text,
    AdresDoKorespondencji_Ulica text,
    AdresDoKorespondencji_NrDomu text,
    AdresDoKorespondencji_NrLokalu text,
    AdresDoKorespondencji_KodPocztowy integer,
    AdresDoKorespondencji_ZagranicznyKodPocztowy text,
    AdresDoKorespondencji_Miejscowosc text,
    AdresDoKorespondencji_Wojewodztwo integer,
    AdresDoKorespondencji_Kraj text,
    AdresDoKorespondencji_Telefon text,
    AdresDoKorespondencji_Faks text,
    Kontakt_WWW text,
    Kontakt_TelefonKomorkowy text,
    Kontakt_EMAIL text,
    Blokada integer NOT NULL DEFAULT 0,
    Uwagi text,
    KomunikatCRM text,
    StatusPodmiotu integer NOT NULL DEFAULT 0,     -- 0 PodmiotGospodarczy, 1 Finalny
    TypLimituKredytowego integer NOT NULL DEFAULT 0, -- 0 Brak, 1 OkreślonaWWalucie
    LimitKredytu numeric(15,2),
    SposobZaplaty integer REFERENCES SposobyZaplaty,
    Termin integer,
    RabatTowaru double precision,                  -- fraction
    CenaTowaru integer REFERENCES DefinicjeCen
);

CREATE TABLE Towary (
    ID serial PRIMARY KEY,
    Kod text NOT NULL UNIQUE,
    Nazwa text,
    NumerKatalogowy text,
    SWW text,
    EAN text,
    MasaBrutto double precision,
    MasaBrutto_Symbol text,
    Wymiary_Dlugosc double precision,
    Wymiary_Dlugosc_Symbol text,
    Wymiary_Szerokosc double precision,
    Wymiary_Szerokosc_Symbol text,
    Wymiary_Wysokosc double precision,
    Wymiary_Wysokosc_Symbol text,
    Opis text,
    Typ integer NOT NULL DEFAULT 0,                -- 0 Towar, 1 Usługa, 2 Komplet
    Jednostka integer REFERENCES Jednostki,
    DefinicjaStawki integer REFERENCES DefStawekVat
);

CREATE TABLE Ceny (
    ID serial PRIMARY KEY,
    Towar integer NOT NULL REFERENCES Towary,
    Definicja integer NOT NULL REFERENCES DefinicjeCen,
    Netto numeric(15,4),
    Netto_Symbol text,
    UNIQUE (Towar, Definicja)
);

CREATE TABLE ElemKompletow (
    ID serial PRIMARY KEY,
    Komplet integer NOT NULL REFERENCES Towary,
    Towar integer REFERENCES Towary,
    Ilosc double precision,
    Ilosc_Symbol text
);

CREATE TABLE DokHandlowe (
    ID serial PRIMARY KEY,
    Definicja integer NOT NULL REFERENCES DefDokHandlowych,
    Magazyn integer REFERENCES Magazyny,
    Kontrahent integer REFERENCES Kontrahenci,
    Odbiorca integer REFERENCES Kontrahenci,
    Data date,
    DataOtrzymania date,
    Dostawa_Sposob text,
    Dostawa_Termin date,
    Opis text,
    Obcy_Numer text,
    BruttoCy numeric(15,2),
    BruttoCy_Symbol text,
    KursWartosciInfo text,
    Stan integer NOT NULL DEFAULT 0,               -- 0 Bufor, 1 Zatwierdzony
    NumerPelny text UNIQUE,                        -- symbol/number/year
    Numer_Kolejny integer,
    Numer_Rok integer
);

CREATE TABLE PozycjeDokHan (
    ID serial PRIMARY KEY,
    Dokument integer NOT NULL REFERENCES DokHandlowe,
    Lp integer,
    Towar integer REFERENCES Towary,
    PelnaNazwa text,
    Ilosc double precision,
    Ilosc_Symbol text,
    Cena numeric(15,4),
    Cena_Symbol text,
    Rabat double precision,                        -- fraction
    DefinicjaStawki integer REFERENCES DefStawekVat
);

CREATE TABLE Platnosci (
    ID serial PRIMARY KEY,
    Dokument integer NOT NULL REFERENCES DokHandlowe,
    TerminDni integer,
    SposobZaplaty integer REFERENCES SposobyZaplaty,
    Kwota numeric(15,2),
    Kwota_Symbol text
);

-- master data
INSERT INTO Operatorzy (ID, Nazwa, Haslo) VALUES (1, 'Administrator', md5('admin'));

INSERT INTO Waluty (ID, Symbol, Nazwa, Kurs) VALUES
    (1, 'PLN', 'złoty polski', 1),
    (2, 'EUR', 'euro', 4.30);

INSERT INTO Jednostki (ID, Kod, Nazwa, Blokada) VALUES
    (1, 'szt', 'sztuka', 0),
    (2, 'kg', 'kilogram', 0),
    (3, 'm', 'metr', 0),
    (4, 'opak', 'opakowanie', 1);

INSERT INTO DefStawekVat (ID, Kod, Nazwa, Stawka, Zablokowane) VALUES
    (1, '23%', 'stawka podstawowa', 0.23, 0),
    (2, '8%', 'stawka obniżona', 0.08, 0),
    (3, '5%', 'stawka obniżona', 0.05, 0),
    (4, '0%', 'stawka zerowa', 0, 0),
    (5, '7%', 'stawka dawna', 0.07, 1);

INSERT INTO DefinicjeCen (ID, Nazwa) VALUES
    (1, 'Podstawowa'), (2, 'Hurtowa A'), (3, 'Hurtowa B'), (4, 'Hurtowa C'), (5, 'Hurtowa D'), (6, 'Zakupu');

INSERT INTO Magazyny (ID, Symbol, Nazwa, Firmowy) VALUES
    (1, 'MG', 'Magazyn główny', 1),
    (2, 'MG2', 'Magazyn drugi', 0);

INSERT INTO SposobyZaplaty (ID, Nazwa) VALUES
    (1, 'gotówka'), (2, 'przelew'), (3, 'karta'), (4, 'pobranie');

INSERT INTO DefDokHandlowych (ID, Symbol, Nazwa, CenaWartosc0, KierunekPlatnosci, ZamowienieOdbiorcy) VALUES
    (1, 'ZO', 'Zamówienie odbiorcy', 0, 1, 1),
    (2, 'ZOO', 'Zamówienie odbiorcy (import)', 0, 1, 0),
    (3, 'FV', 'Faktura sprzedaży', 0, 1, 0);

INSERT INTO Towary (ID, Kod, Nazwa, Typ, Jednostka, DefinicjaStawki) VALUES
    (1, 'TRANSPORT', 'Transport', 1, 1, 1);

-- the seed rows have explicit IDs: new rows go on after them
DO $$
DECLARE t text;
BEGIN
    FOREACH t IN ARRAY ARRAY['operatorzy', 'waluty', 'jednostki', 'defstawekvat', 'definicjecen', 'magazyny',
                             'sposobyzaplaty', 'defdokhandlowych', 'towary'] LOOP
        EXECUTE format('SELECT setval(pg_get_serial_sequence(%L, ''id''), (SELECT MAX(id) FROM %I))', t, t);
    END LOOP;
END $$;
