-- Baza źródłowa GoNet programu EWEnova (PostgreSQL): tabele encji GoNetCommon.Entities,
-- kolejka eksportu, powiązania z systemami zewnętrznymi i konfiguracja systemu 11 (enova365).

-- słowniki
CREATE TABLE miasto (id serial PRIMARY KEY, nazwa text);
CREATE TABLE wojewodztwo (id serial PRIMARY KEY, nazwa text);
CREATE TABLE kraj (id serial PRIMARY KEY, nazwa text);
CREATE TABLE jednostka (id serial PRIMARY KEY, nazwa text);
CREATE TABLE vat (id serial PRIMARY KEY, nazwa text);
CREATE TABLE waluta (id serial PRIMARY KEY, kod text);
CREATE TABLE magazyn (id serial PRIMARY KEY, infostring text);

INSERT INTO miasto (nazwa) VALUES ('WARSZAWA'), ('KRAKÓW'), ('BERLIN');
INSERT INTO wojewodztwo (nazwa) VALUES ('DOLNOŚLĄSKIE'), ('KUJAWSKO-POMORSKIE'), ('LUBELSKIE'), ('LUBUSKIE'),
    ('ŁÓDZKIE'), ('MAŁOPOLSKIE'), ('MAZOWIECKIE'), ('OPOLSKIE'), ('PODKARPACKIE'), ('PODLASKIE'), ('POMORSKIE'),
    ('ŚLĄSKIE'), ('ŚWIĘTOKRZYSKIE'), ('WARMIŃSKO-MAZURSKIE'), ('WIELKOPOLSKIE'), ('ZACHODNIOPOMORSKIE');
INSERT INTO kraj (nazwa) VALUES ('POLSKA'), ('NIEMCY');
INSERT INTO jednostka (nazwa) VALUES ('szt.'), ('kg'), ('opak');
INSERT INTO vat (nazwa) VALUES ('23%'), ('8%'), ('0%');
INSERT INTO waluta (kod) VALUES ('PLN'), ('EUR');
INSERT INTO magazyn (infostring) VALUES ('MG');

-- dane
CREATE TABLE kontrahent (
    id serial PRIMARY KEY, skrotnazwy text, pelnanazwa text, nip text, regon text, krs text,
    adres text, adresdom text, adresmieszkanie text, kodpocztowy text, idmiasta int, idwojewodztwa int, idkraju int,
    adreskor text, adresdomkor text, adresmieszkaniekor text, kodpocztowykor text, idmiastakor int, idwojewodztwakor int, idkrajukor int,
    telefon1 text, fax text, telefonkomorkowy text, email text, www text,
    usuniety int DEFAULT 0, arc int DEFAULT 0, uwagi text, informacja text, firma int DEFAULT 1,
    limitwartosc numeric(15,2) DEFAULT 0, idformyplatnosci int DEFAULT 0, terminplatnosci int DEFAULT 0,
    rabatproc double precision DEFAULT 0, grupacenowa int DEFAULT 0);

CREATE TABLE towar (
    id serial PRIMARY KEY, skrotnazwy text, nazwa text, kodtowaru text, sww text, kod text,
    masa double precision DEFAULT 0, dlugosc double precision DEFAULT 0, szerokosc double precision DEFAULT 0, wysokosc double precision DEFAULT 0,
    modyfikator text, idrodzaj int DEFAULT 0, idjednostki int, idvat int,
    cena0 double precision DEFAULT 0, cena1 double precision DEFAULT 0, cena2 double precision DEFAULT 0,
    cena3 double precision DEFAULT 0, cena4 double precision DEFAULT 0, idwaluty4 int);

-- elementy kompletu: towar idtowaru składa się z ilosc x idtowarupowiazanego
CREATE TABLE towarpowiazany (id serial PRIMARY KEY, idtowaru int, idtowarupowiazanego int, ilosc double precision DEFAULT 1);

CREATE TABLE zamhead (
    id serial PRIMARY KEY, numerstr text, numerobcy text, uwagi text, idkontrahenta int, idodbiorcyfpp int,
    idmagazynu int, idwaluty int, dataprzyjecia date DEFAULT current_date, terminrealizacji date DEFAULT current_date,
    idtransportu int DEFAULT 0, idformyplatnosci int DEFAULT 0, terminplatnosci int DEFAULT 0);

CREATE TABLE zamdetail (
    id serial PRIMARY KEY, idzamhead int, lp int, idtowaru int, idjednostki int, idvat int, nazwa text, modyfikator text,
    ilosc double precision DEFAULT 1, cenawaldok double precision DEFAULT 0, rabatproc double precision DEFAULT 0);

-- idtypu 2 = faktura sprzedaży
CREATE TABLE fakhead (id serial PRIMARY KEY, numer_str text, idtypu int DEFAULT 2, idkorygowanej int DEFAULT 0, idrodzaj int DEFAULT 0);

-- kolejka eksportu: obiekt 1 kontrahent, 2 towar, 3 zamówienie, 4 faktura;
-- status 0 oczekuje, 2 wyeksportowano, 3 błąd, 10 istnieje
CREATE TABLE ekspdetail (
    id serial PRIMARY KEY, idsystemout int, obiekt int, idrekordu int, kod text,
    status int DEFAULT 0, statusinfo text, exxid int, exxkod text);

-- powiązania rekordów GoNet z id w systemie zewnętrznym
CREATE TABLE impeksp (id serial PRIMARY KEY, obiekt int, idrekordu int, idsystemout int, wersjazrodla int, idout text);

-- konfiguracja
CREATE TABLE ekspkonf (id serial PRIMARY KEY, idsystemout int, serwer text, login text, haslo text, sciezka text, wersjazrodla int);
CREATE TABLE ekspkonfparam (id serial PRIMARY KEY, idekspkonf int, nazwa text, wartosc text);
CREATE TABLE konfimport (
    id serial PRIMARY KEY, idsystemout int, serwer text, login text, haslo text, sciezka text, typprogramu int, wersjazrodla int,
    idcennikadetal int, idcennikaa int, idcennikab int, idcennikac int, idcennikad int, idcennikazakup int, opistowarudo int);

-- system 11: enova365 (sciezka i EKSPORT_KATALOG uzupełnia stubs/setup.sh)
INSERT INTO ekspkonf (idsystemout, serwer, login, haslo, sciezka, wersjazrodla) VALUES (11, 'Demo', 'Administrator', 'admin', '', 1);
INSERT INTO ekspkonfparam (idekspkonf, nazwa, wartosc)
SELECT id, p.nazwa, p.wartosc FROM ekspkonf, (VALUES
    ('KONTRAHENT_SKROT_MAX_DLUGOSC', ''), ('KONTRAHENT_EKSPORTUJ_WWW', '1'), ('KONTRAHENT_BLOKADA_ARC_LUB_USUNIETY', '1'),
    ('KONTRAHENT_AKTUALIZUJ_DANE', '0'), ('TOWARY_AKTUALIZUJ_DANE', '0'), ('ZAMHEAD_SERIA', 'ZOO'),
    ('ZAMHEAD_POZYCJA_OPIS', 'MODYFIKATOR'), ('ZAMHEAD_BUFOR', '1'), ('ZAMHEAD_DODAJ_KONTRAHENTA', '1'), ('ZAMHEAD_DODAJ_TOWAR', '1'),
    ('ZAMHEAD_NUMEROBCY', 'NUMERSTR'), ('ZAMHEAD_NUMEROBCY_PREFIX', ''), ('ZAMHEAD_NUMEROBCY_SUFIX', ''), ('EKSPORT_KATALOG', '')
) AS p (nazwa, wartosc) WHERE idsystemout = 11;
INSERT INTO konfimport (idsystemout, serwer, login, haslo, sciezka, typprogramu, wersjazrodla,
    idcennikadetal, idcennikaa, idcennikab, idcennikac, idcennikad, idcennikazakup, opistowarudo)
VALUES (11, 'enova', 'ewenova', 'ewenova', '', 11, 1, 1, 2, 3, 4, 5, 6, 0);
