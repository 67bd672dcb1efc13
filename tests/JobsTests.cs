// Tests of EWEnova's jobs and of the rules they rest on, run through the program as it joins its
// parts, on the databases that `stubs/setup.sh --fresh` makes (the README's test command).
using System;
using System.IO;
using System.Linq;
using EnovaConnectorLib;
using EWEnova;
using GoNetCommon;
using GoNetCommon.DB;
using GoNetCommon.Entities;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Tests that seed rows in the gonet database through small SQL helpers, queue them in ekspdetail
/// for system 11, run the whole program once through Run, and then read back each queued row's
/// status, message and code, or the records that appear in the enova database. The expected
/// statuses are 2 for an exported row, 10 for one found already in enova and skipped, and 3 for a
/// failure. Settings are changed only inside With, which puts the old value back even when an
/// assertion throws. All tests share the two static connections and the data earlier tests leave
/// behind, which is why the assembly attribute turns off parallel runs and each test uses its own
/// short names.
/// </summary>
public class JobsTests
{
    /// <summary>
    /// Object codes written into ekspdetail.obiekt; the Faktura helper writes 4 into impeksp on its
    /// own, matching FAKTURA.
    /// </summary>
    const int KONTRAHENT = 1, TOWAR = 2, ZAMOWIENIE = 3, FAKTURA = 4;
    /// <summary>
    /// Both connections open once, when the class is first used; Open asserts the login, so a
    /// database that cannot be reached fails type initialization and with it every test.
    /// </summary>
    static readonly OdbcDB Gonet = Open("gonet"), Enova = Open("enova");
    /// <summary>
    /// Four levels above the test output folder; both the expected enova365 build path and the
    /// faktury folder for invoice PDFs are built from it.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));

    static OdbcDB Open(string dsn)
    {
        var db = new OdbcDB { Name = dsn, User = "ewenova", Pass = "ewenova" };
        Assert.True(db.Connect());
        return db;
    }

    /// <summary>The first column of the first row (or default) of sql with the values v as parameters.</summary>
    static T Sql<T>(OdbcDB db, string sql, params object[] v) => db.GetScalar(sql, default(T), v.Select((x, i) => db.P("p" + i, x)).ToArray());

    /// <summary>
    /// Swaps Console.Out for a StringWriter so the test can search the program's log; the old
    /// writer is restored in finally, so an Execute that throws does not leave later tests writing
    /// into this one. Export runs it with no arguments to work through the queue, and the first
    /// test passes "test" for the connection check.
    /// </summary>
    static string Run(params string[] args)
    {
        var log = new StringWriter();
        var console = Console.Out;
        Console.SetOut(log);
        try { new EWEnovaApp { Args = args }.Execute(); }
        finally { Console.SetOut(console); }
        return log.ToString();
    }

    /// <summary>Puts rows into the export queue, runs the program, gives back each row's status, text and exxkod.</summary>
    static (int Status, string Info, string Kod)[] Export(params (int Obiekt, int Id)[] rows)
    {
        // ToArray forces every insert before Run; Select is lazy, so without it no row would be
        // queued when the program runs.
        var q = rows.Select(r => Sql<int>(Gonet, "INSERT INTO ekspdetail (idsystemout, obiekt, idrekordu, kod) VALUES (11, ?, ?, 'test') RETURNING id", r.Obiekt, r.Id)).ToArray();
        // One run handles all rows queued together, which lets a test show that a failing row does
        // not stop the rows after it.
        Run();
        // Results come back in the order the rows were given, with three lookups per queue id.
        return q.Select(id => (Sql<int>(Gonet, "SELECT status FROM ekspdetail WHERE id = ?", id), Sql<string>(Gonet, "SELECT statusinfo FROM ekspdetail WHERE id = ?", id),
            Sql<string>(Gonet, "SELECT exxkod FROM ekspdetail WHERE id = ?", id))).ToArray();
    }

    static (int Status, string Info, string Kod) Export(int obiekt, int id) => Export((obiekt, id))[0];

    /// <summary>Runs a with the setting nazwa set to wartosc, then puts the old value back.</summary>
    static void With(string nazwa, string wartosc, Action a)
    {
        // If no setting has this name, old is null and both updates touch no row.
        var old = Sql<string>(Gonet, "SELECT wartosc FROM ekspkonfparam WHERE nazwa = ?", nazwa);
        Sql<int>(Gonet, "UPDATE ekspkonfparam SET wartosc = ? WHERE nazwa = ?", wartosc, nazwa);
        // Nested With calls put their values back in reverse order.
        try { a(); }
        finally { Sql<int>(Gonet, "UPDATE ekspkonfparam SET wartosc = ? WHERE nazwa = ?", old, nazwa); }
    }

    /// <summary>
    /// Fixed values that the customer test reads back from enova: postal code "00-950" arrives as
    /// 950, voivodeship id 7 as 7, limit 1000 as 1000.00, payment form 1 as "przelew", term 14 as
    /// 14, rabatproc 5 as -0.05, and price group 1 as the definition "Hurtowa A".
    /// </summary>
    static int Kontrahent(string skrot, int kraj = 1, string kodpocztowy = "00-950") => Sql<int>(Gonet,
        "INSERT INTO kontrahent (skrotnazwy, pelnanazwa, nip, kodpocztowy, idkraju, adres, adresdom, idmiasta, idwojewodztwa, www, usuniety, limitwartosc, idformyplatnosci, terminplatnosci, rabatproc, grupacenowa) " +
        "VALUES (?, ?, '5250001009', ?, ?, 'Marszałkowska', '10', 1, 7, 'www.firma.pl', 0, 1000, 1, 14, 5, 1) RETURNING id", skrot, skrot + " sp. z o.o.", kodpocztowy, kraj);

    /// <summary>
    /// jednostka may be null, to test a product without a unit. Price cena0 100 and cena4 20 in
    /// currency 2 are expected in enova as "1:100.0000 PLN" and "5:20.0000 EUR". rodzaj 2 makes a
    /// kit, which arrives as typ 2.
    /// </summary>
    static int Towar(string skrot, int? jednostka = 1, int vat = 1, int rodzaj = 0) => Sql<int>(Gonet,
        "INSERT INTO towar (skrotnazwy, nazwa, idjednostki, idvat, idrodzaj, masa, dlugosc, cena0, cena4, idwaluty4) VALUES (?, ?, ?, ?, ?, 2.5, 0.4, 100, 20, 2) RETURNING id",
        skrot, "Towar " + skrot, jednostka, vat, rodzaj);

    /// <summary>
    /// One statement inserts the order head and its single line and returns the head's id. The
    /// customer is also the recipient. Worked example: 2 pieces at 50 with rabatproc 10 give a net
    /// of 90, and the order test expects 90 × 1.23 = 110.70 EUR gross. magazyn 0 is used to provoke
    /// the warehouse error.
    /// </summary>
    static int Zamowienie(string numer, int kontrahent, int towar, int magazyn = 1) => Sql<int>(Gonet,
        "WITH z AS (INSERT INTO zamhead (numerstr, uwagi, idkontrahenta, idodbiorcyfpp, idmagazynu, idwaluty, idtransportu, idformyplatnosci, terminplatnosci) VALUES (?, 'pilne', ?, ?, ?, 2, 1, 1, 7) RETURNING id) " +
        "INSERT INTO zamdetail (idzamhead, lp, idtowaru, idjednostki, idvat, nazwa, modyfikator, ilosc, cenawaldok, rabatproc) SELECT id, 1, ?, 1, 1, 'Pozycja', 'czerwony', 2, 50, 10 FROM z RETURNING idzamhead",
        numer, kontrahent, kontrahent, magazyn, towar);

    [Fact]
    public void Test_run_logs_configuration_version_and_path_or_the_connectors_own_error()
    {
        var log = Run("test");
        Assert.Contains(" - nazwa firmy: Demo", log);
        Assert.Contains("Wersja MSSQL: PostgreSQL", log);
        Assert.Contains("Ścieżka: " + Path.Combine(Root, "stubs", "enova365", "build"), log);

        // The restores in finally write fixed values, not the old ones, so they must match what
        // the first block and later tests expect ('Demo' and 'admin').
        Sql<int>(Gonet, "UPDATE ekspkonf SET serwer = 'Brak' WHERE idsystemout = 11");
        try { log = Run("test"); }
        finally { Sql<int>(Gonet, "UPDATE ekspkonf SET serwer = 'Demo' WHERE idsystemout = 11"); }
        Assert.Contains("W czasie wyboru firmy 'Brak' wystąpił błąd", log);
        Assert.Contains("ERROR Demo", log);
        Assert.DoesNotContain("Wersja MSSQL", log);

        // A wrong password is expected to fail at login, after the company was found, and again to
        // stop before the version line.
        Sql<int>(Gonet, "UPDATE ekspkonf SET haslo = 'złe' WHERE idsystemout = 11");
        try { log = Run("test"); }
        finally { Sql<int>(Gonet, "UPDATE ekspkonf SET haslo = 'admin' WHERE idsystemout = 11"); }
        Assert.Contains("W czasie logowania na użytkownika 'Administrator' wystąpił błąd", log);
        Assert.DoesNotContain("Wersja MSSQL", log);
    }

    [Fact]
    public void Customer_is_exported_with_its_fields_and_skipped_the_second_time()
    {
        // The long expected string runs the customer's columns in order. A foreign customer is
        // tested separately below.
        var r = Export(KONTRAHENT, Kontrahent("KLIENT"));
        Assert.Equal(2, r.Status);
        Assert.Equal("wyeksportowano 'KLIENT', id w enova365: " + Sql<int>(Enova, "SELECT id FROM kontrahenci WHERE kod = 'KLIENT'"), r.Info);
        Assert.Equal("KLIENT sp. z o.o.|5250001009||Marszałkowska|10|950|WARSZAWA|7|POLSKA|www.firma.pl|1|1000.00|przelew|14|-0.05|Hurtowa A|0",
            Sql<string>(Enova, "SELECT k.nazwa || '|' || nip || '|' || coalesce(euvat, '') || '|' || adres_ulica || '|' || adres_nrdomu || '|' || adres_kodpocztowy || '|' || adres_miejscowosc || '|' || " +
                "adres_wojewodztwo || '|' || adres_kraj || '|' || kontakt_www || '|' || typlimitukredytowego || '|' || limitkredytu || '|' || s.nazwa || '|' || termin || '|' || rabattowaru || '|' || c.nazwa || '|' || blokada " +
                "FROM kontrahenci k JOIN sposobyzaplaty s ON s.id = k.sposobzaplaty JOIN definicjecen c ON c.id = k.cenatowaru WHERE kod = 'KLIENT'"));
        // A second gonet customer with the same short name finds the first one in enova and is
        // skipped with 10.
        Assert.Equal(10, Export(KONTRAHENT, Kontrahent("KLIENT")).Status);
    }

    [Fact]
    public void Customer_rules_foreign_tax_number_code_cut_or_question_mark_update_blocking_and_failures()
    {
        // With country 2 the tax number goes to euvat and nip stays empty, and "10115" goes to the
        // foreign postal code while adres_kodpocztowy is 0.
        Assert.Equal(2, Export(KONTRAHENT, Kontrahent("NIEMIEC", kraj: 2, kodpocztowy: "10115")).Status);
        Assert.Equal("|5250001009|10115|0", Sql<string>(Enova, "SELECT coalesce(nip, '') || '|' || euvat || '|' || adres_zagranicznykodpocztowy || '|' || adres_kodpocztowy FROM kontrahenci WHERE kod = 'NIEMIEC'"));

        // A 30-character short name is expected to be cut to its first 20 characters,
        // "KLIENT_O_BARDZO_DLUG", which becomes the exxkod.
        var dlugi = Kontrahent("KLIENT_O_BARDZO_DLUGIM_SKROCIE");
        var r = Export(KONTRAHENT, dlugi);
        Assert.Equal((2, "KLIENT_O_BARDZO_DLUG"), (r.Status, r.Kod));
        Assert.Contains("=> 'KLIENT_O_BARDZO_DLUG'", r.Info);
        // This name shares those 20 characters, so it is skipped as existing; a blank short name
        // gets the code "?".
        Assert.Equal(10, Export(KONTRAHENT, Kontrahent("KLIENT_O_BARDZO_DLUGIM_SKROCIE_2")).Status);
        Assert.Equal("?", Export(KONTRAHENT, Kontrahent(" ")).Kod);

        // Only with KONTRAHENT_AKTUALIZUJ_DANE set to 1 is an existing customer exported again;
        // the new full name is expected, and usuniety 1 shows up as blokada 1.
        Sql<int>(Gonet, "UPDATE kontrahent SET pelnanazwa = 'Nowa nazwa', usuniety = 1 WHERE id = ?", dlugi);
        With("KONTRAHENT_AKTUALIZUJ_DANE", "1", () => Assert.Equal(2, Export(KONTRAHENT, dlugi).Status));
        Assert.Equal("Nowa nazwa|1", Sql<string>(Enova, "SELECT nazwa || '|' || blokada FROM kontrahenci WHERE kod = 'KLIENT_O_BARDZO_DLUG'"));

        // With the limit set to 5, a 7-character name is expected to fail with 3 instead of being
        // cut.
        With("KONTRAHENT_SKROT_MAX_DLUGOSC", "5", () => r = Export(KONTRAHENT, Kontrahent("ZADLUGI")));
        Assert.Equal((3, "w czasie eksportu kontrahenta wystąpił błąd: skrót nazwy przekracza dozwoloną długość"), (r.Status, r.Info));
        // An id with no gonet row.
        r = Export(KONTRAHENT, 999999);
        Assert.Equal((3, "nieokreślony kontrahent!"), (r.Status, r.Info));
    }

    [Fact]
    public void Product_is_exported_with_prices_dimensions_and_kit_elements()
    {
        // The element goes first, because the kit test below shows that a kit whose element is not
        // in enova fails.
        Assert.Equal(2, Export(TOWAR, Towar("ELEMENT")).Status);
        int komplet = Towar("KOMPLET", rodzaj: 2);
        // Links ELEMENT to the kit with quantity 3, shown in enova as "ELEMENT x 3".
        Sql<int>(Gonet, "INSERT INTO towarpowiazany (idtowaru, idtowarupowiazanego, ilosc) SELECT ?, id, 3 FROM towar WHERE skrotnazwy = 'ELEMENT'", komplet);
        Assert.Equal(2, Export(TOWAR, komplet).Status);
        // The netto <> 0 filter keeps only the price definitions that were given a value.
        Assert.Equal("Towar KOMPLET|2|2.5 kg|0.4 m|szt|23%|1:100.0000 PLN,5:20.0000 EUR|ELEMENT x 3",
            Sql<string>(Enova, "SELECT t.nazwa || '|' || typ || '|' || masabrutto || ' ' || masabrutto_symbol || '|' || wymiary_dlugosc || ' ' || wymiary_dlugosc_symbol || '|' || j.kod || '|' || v.kod || '|' || " +
                "(SELECT string_agg(definicja || ':' || netto || ' ' || netto_symbol, ',' ORDER BY definicja) FROM ceny WHERE towar = t.id AND netto <> 0) || '|' || " +
                "(SELECT string_agg(e.kod || ' x ' || ilosc, ',') FROM elemkompletow JOIN towary e ON e.id = elemkompletow.towar WHERE komplet = t.id) " +
                "FROM towary t JOIN jednostki j ON j.id = t.jednostka JOIN defstawekvat v ON v.id = t.definicjastawki WHERE t.kod = 'KOMPLET'"));
        Assert.Equal(10, Export(TOWAR, komplet).Status);
        // Exporting again with updates on must not add the kit element a second time; the next
        // check expects exactly one entry.
        With("TOWARY_AKTUALIZUJ_DANE", "1", () => Assert.Equal(2, Export(TOWAR, komplet).Status));
        Assert.Equal("ELEMENT x 3", Sql<string>(Enova, "SELECT string_agg(e.kod || ' x ' || ilosc, ',') FROM elemkompletow JOIN towary e ON e.id = elemkompletow.towar JOIN towary k ON k.id = komplet WHERE k.kod = 'KOMPLET'"));
    }

    [Fact]
    public void Product_rules_missing_or_blocked_unit_or_vat_and_missing_kit_element()
    {
        // A VAT rate that enova has no definition for.
        int vat7 = Sql<int>(Gonet, "INSERT INTO vat (nazwa) VALUES ('7%') RETURNING id");
        // Four failing products in one run: no unit, the unit with id 3 (expected as 'opak'), the
        // new VAT rate, and a missing id.
        var r = Export((TOWAR, Towar("BEZJEDNOSTKI", jednostka: null)), (TOWAR, Towar("OPAKOWANIE", jednostka: 3)), (TOWAR, Towar("VAT7", vat: vat7)), (TOWAR, 999999));
        Assert.StartsWith("brak jednostki miary dla towaru 'BEZJEDNOSTKI' gonet://42/", r[0].Info);
        Assert.StartsWith("nieprawidłowa jednostka miary 'opak' dla towaru 'OPAKOWANIE'", r[1].Info);
        Assert.StartsWith("nieprawidłowa stawka VAT '7%' dla towaru 'VAT7'", r[2].Info);
        Assert.Equal("nieokreślony towar!", r[3].Info);
        Assert.All(r, x => Assert.Equal(3, x.Status));

        int komplet = Towar("KOMPLET_BEZ_ELEMENTU", rodzaj: 2);
        // The element NIEWYSLANY is never exported, so enova cannot find it.
        Sql<int>(Gonet, "INSERT INTO towarpowiazany (idtowaru, idtowarupowiazanego, ilosc) VALUES (?, ?, 1)", komplet, Towar("NIEWYSLANY"));
        var k = Export(TOWAR, komplet);
        Assert.Equal((3, "w czasie eksportu 'KOMPLET_BEZ_ELEMENTU' wystąpił błąd: nie znaleziono towaru powiązanego 'NIEWYSLANY'"), (k.Status, k.Info));
        // A failed kit leaves no product row behind in enova.
        Assert.Equal(0, Sql<int>(Enova, "SELECT count(*) FROM towary WHERE kod = 'KOMPLET_BEZ_ELEMENTU'"));
    }

    [Fact]
    public void Order_is_exported_with_its_customer_products_lines_delivery_and_payment()
    {
        var r = Export(ZAMOWIENIE, Zamowienie("ZAM/1", Kontrahent("ZAMAWIAJACY"), Towar("ZAMTOWAR")));
        Assert.Equal(2, r.Status);
        // The enova number is expected as ZOO/<n>/<current year>; the last test reads ZOO from the
        // ZAMHEAD_SERIA setting.
        Assert.Matches(@"^ZOO/\d+/" + DateTime.Today.Year + "$", r.Kod);
        Assert.StartsWith($"wyeksportowano ZAM/1 => {r.Kod}, id w enova365: ", r.Info);
        // The line's name and modifier are joined with "\r\n", the order is in state 0, and the
        // payment carries the full gross amount with 7 days.
        Assert.Equal("ZAMAWIAJACY|ZAMAWIAJACY|MG|kurier|ZAM/1|pilne|0|110.70 EUR|ZAMTOWAR|Pozycja\r\nczerwony|2 szt|50.0000 EUR|-0.1|110.70 EUR, 7 dni, przelew",
            Sql<string>(Enova, "SELECT k.kod || '|' || o.kod || '|' || m.symbol || '|' || dostawa_sposob || '|' || obcy_numer || '|' || d.opis || '|' || stan || '|' || bruttocy || ' ' || bruttocy_symbol || '|' || " +
                "t.kod || '|' || pelnanazwa || '|' || ilosc || ' ' || ilosc_symbol || '|' || cena || ' ' || cena_symbol || '|' || rabat || '|' || " +
                "(SELECT kwota || ' ' || kwota_symbol || ', ' || termindni || ' dni, ' || s.nazwa FROM platnosci p JOIN sposobyzaplaty s ON s.id = p.sposobzaplaty WHERE p.dokument = d.id) " +
                "FROM dokhandlowe d JOIN kontrahenci k ON k.id = d.kontrahent JOIN kontrahenci o ON o.id = d.odbiorca JOIN magazyny m ON m.id = d.magazyn " +
                "JOIN pozycjedokhan p ON p.dokument = d.id JOIN towary t ON t.id = p.towar WHERE numerpelny = ?", r.Kod));
    }

    [Fact]
    public void Order_rules_settings_for_adding_customers_and_products_checks_and_a_failed_row_that_does_not_stop_the_queue()
    {
        // With adding customers off, an order whose customer is missing from enova fails; the
        // product message is checked with EndsWith, since it comes after other text.
        With("ZAMHEAD_DODAJ_KONTRAHENTA", "0", () => Assert.Equal("Kontrahent o akronimie 'NIEZNANY' nie istnieje (dodaj kontrahenta aby wyeksportować ofertę / zamówienie)!",
            Export(ZAMOWIENIE, Zamowienie("ZAM/2", Kontrahent("NIEZNANY"), Towar("ZAMTOWAR2"))).Info));
        With("ZAMHEAD_DODAJ_TOWAR", "0", () => Assert.EndsWith("Towar o kodzie 'ZAMTOWAR3' nie istnieje (dodaj towar aby wyeksportować ofertę / zamówienie)!",
            Export(ZAMOWIENIE, Zamowienie("ZAM/3", Kontrahent("ZAMAWIAJACY3"), Towar("ZAMTOWAR3"))).Info));
        // An order head with no lines, for the "no lines" message.
        int bezPozycji = Sql<int>(Gonet, "INSERT INTO zamhead (numerstr, idkontrahenta, idmagazynu) SELECT 'ZAM/4', id, 1 FROM kontrahent WHERE skrotnazwy = 'ZAMAWIAJACY3' RETURNING id");
        // Three failing orders and then a customer in one run; the customer must still be exported
        // with 2.
        var r = Export((ZAMOWIENIE, Zamowienie("ZAM/5", Kontrahent("ZAMAWIAJACY5"), Towar("ZAMTOWAR5"), magazyn: 0)), (ZAMOWIENIE, bezPozycji), (ZAMOWIENIE, 999999), (KONTRAHENT, Kontrahent("PO_BLEDZIE")));
        Assert.Equal(new[] { (3, "nieokreśolny magazyn lub kod magazynu!"), (3, "zamówienie nie ma pozycji!"), (3, "nieokreślone zamówienie!") }, r[..3].Select(x => (x.Status, x.Info)));
        Assert.Equal(2, r[3].Status);

        // ZAMHEAD_BUFOR 0 is expected to give state 1, and the prefix is put before the gonet
        // number in obcy_numer.
        With("ZAMHEAD_BUFOR", "0", () => With("ZAMHEAD_NUMEROBCY_PREFIX", "GN-", () =>
            Assert.Equal("1|GN-ZAM/6", Sql<string>(Enova, "SELECT stan || '|' || obcy_numer FROM dokhandlowe WHERE numerpelny = ?",
                Export(ZAMOWIENIE, Zamowienie("ZAM/6", Kontrahent("ZAMAWIAJACY6"), Towar("ZAMTOWAR6"))).Kod))));
    }

    /// <summary>
    /// Inserts an invoice head and an impeksp row that ties it to the enova document id (as text),
    /// and returns the head's id. The defaults make an invoice that can be fetched: type 2, not a
    /// correction, kind 0.
    /// </summary>
    static int Faktura(string numer, int idout, int idtypu = 2, int idkorygowanej = 0, int idrodzaj = 0) => Sql<int>(Gonet,
        "WITH f AS (INSERT INTO fakhead (numer_str, idtypu, idkorygowanej, idrodzaj) VALUES (?, ?, ?, ?) RETURNING id) " +
        "INSERT INTO impeksp (obiekt, idrekordu, idsystemout, wersjazrodla, idout) SELECT 4, id, 11, 1, ? FROM f RETURNING idrekordu", numer, idtypu, idkorygowanej, idrodzaj, idout.ToString());

    [Fact]
    public void Invoice_is_saved_as_a_pdf_named_after_its_number()
    {
        // An exported order gives a number that enova knows, and the invoice uses it.
        var numer = Export(ZAMOWIENIE, Zamowienie("ZAM/FV", Kontrahent("NABYWCA"), Towar("TOWARFV"))).Kod;
        var r = Export(FAKTURA, Faktura(numer, Sql<int>(Enova, "SELECT id FROM dokhandlowe WHERE numerpelny = ?", numer)));
        // Slashes in the number become underscores in the file name, so ZOO/<n>/<year> is saved as
        // ZOO_<n>_<year>.pdf.
        var path = Path.Combine(Root, "faktury", numer.Replace('/', '_') + ".pdf");
        Assert.Equal((2, $"fakturę {numer} zapisano do pliku {path}"), (r.Status, r.Info));
        var pdf = File.ReadAllText(path);
        Assert.StartsWith("%PDF", pdf);
        // The number and the customer code are plain ASCII, so they show up unchanged in the page
        // text.
        Assert.Contains(numer, pdf);
        Assert.Contains("NABYWCA", pdf);
    }

    [Fact]
    public void Invoice_rules_refuse_other_kinds_corrections_unknown_numbers_and_another_id()
    {
        var numer = Export(ZAMOWIENIE, Zamowienie("ZAM/FV2", Kontrahent("NABYWCA2"), Towar("TOWARFV2"))).Kod;
        int id = Sql<int>(Enova, "SELECT id FROM dokhandlowe WHERE numerpelny = ?", numer);
        // Six rows: not a sales type, a correction, another kind, a number enova lacks, a
        // different enova id, and a missing invoice. The messages are expected in this order.
        var r = Export((FAKTURA, Faktura(numer, id, idtypu: 1)), (FAKTURA, Faktura(numer, id, idkorygowanej: 5)), (FAKTURA, Faktura(numer, id, idrodzaj: 1)),
            (FAKTURA, Faktura("FV/999/2000", id)), (FAKTURA, Faktura(numer, id + 1000)), (FAKTURA, 999999));
        Assert.Equal(new[] { "pobieranie możliwe jest tylko dla faktur sprzedażowych!", "pobieranie możliwe jest tylko dla faktur (nie dla korekt)!",
            "pobieranie możliwe jest tylko dla zwykłych faktur (nie dla zaliczkowych i proform)!", "nie znaleziono dokumentu FV/999/2000 w systemie FK!",
            "id faktury w GoNet różni się od id faktury w systemie zewnętrznym!", "nieokreślona faktura!" }, r.Select(x => x.Info));
        Assert.All(r, x => Assert.Equal(3, x.Status));

        var path = Path.Combine(Root, "faktury", numer.Replace('/', '_') + ".pdf");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, "");
        // chattr +i makes the empty file immutable so saving the PDF fails. This needs Linux and
        // the right to set that attribute; finally removes it again.
        System.Diagnostics.Process.Start("chattr", new[] { "+i", path }).WaitForExit();
        try { Assert.StartsWith($"w czasie pobierania pliku '{path}' wystąpił błąd (1): ", Export(FAKTURA, Faktura(numer, id)).Info); }
        finally { System.Diagnostics.Process.Start("chattr", new[] { "-i", path }).WaitForExit(); }
    }

    [Fact]
    public void DodajDokument_stores_the_order_of_customer_BK_with_the_transport_line()
    {
        // BK must be in enova before the connector can store its order.
        Assert.Equal(2, Export(KONTRAHENT, Kontrahent("BK")).Status);
        // The connector is built directly from configurations 1 (depths 1 and 0), so the program
        // and the queue are skipped.
        var enova = new EnovaConnector { Ekspkonf = Gonet.GetDbEntity<Ekspkonf>(1, 1), Konfimport = Gonet.GetDbEntity<Konfimport>(1, 0), L = new Logger() };
        Assert.True(enova.Connect());
        try
        {
            // The order carries only a number; for BK one TRANSPORT line of 1 at 100 EUR with 0%
            // VAT is expected.
            Assert.True(enova.DodajDokument(new Zamhead { Numerstr = "ZAM/BK" }, out int id, out string kod, out string log));
            Assert.Equal($"wyeksportowano 'ZAM/BK' => '{kod}', id w enova365: {id}", log);
            Assert.Equal("BK|MG|0|100.00 EUR|TRANSPORT|1|100.0000 EUR|0%", Sql<string>(Enova, "SELECT k.kod || '|' || m.symbol || '|' || stan || '|' || bruttocy || ' ' || bruttocy_symbol || '|' || " +
                "t.kod || '|' || ilosc || '|' || cena || ' ' || cena_symbol || '|' || v.kod FROM dokhandlowe d JOIN kontrahenci k ON k.id = d.kontrahent JOIN magazyny m ON m.id = d.magazyn " +
                "JOIN pozycjedokhan p ON p.dokument = d.id JOIN towary t ON t.id = p.towar JOIN defstawekvat v ON v.id = p.definicjastawki WHERE d.id = ? AND numerpelny = ?", id, kod));
        }
        finally { enova.Disconnect(); }
    }

    [Fact]
    public void GetDbEntity_reaches_as_deep_as_asked_and_GetParam_falls_back_to_its_default()
    {
        int id = Zamowienie("ZAM/DB", Kontrahent("GLEBOKOSC"), Towar("GLEBOKOSC"));
        // Depth 3 reaches the unit through the line and the product; depth 2 stops at the product,
        // so its unit is null.
        Assert.Equal("szt.", Gonet.GetDbEntity<Zamhead>(id, 3).Pozycje[0].Towar.Jednostka.Nazwa);
        Assert.Null(Gonet.GetDbEntity<Zamhead>(id, 2).Pozycje[0].Towar.Jednostka);
        // Depth 0 loads no lines, and an id with no row gives null.
        Assert.Empty(Gonet.GetDbEntity<Zamhead>(id, 0).Pozycje);
        Assert.Null(Gonet.GetDbEntity<Zamhead>(999999, 3));

        var e = Gonet.GetDbEntity<Ekspkonf>(1, 1);
        // A missing name gives the default, or "" when none is given; ZAMHEAD_NUMEROBCY_PREFIX is
        // expected to return "" rather than "x", so the default applies only to a missing name.
        Assert.Equal(("ZOO", "", "x", ""), (e.GetParam("ZAMHEAD_SERIA", "x"), e.GetParam("BRAK"), e.GetParam("BRAK", "x"), e.GetParam("ZAMHEAD_NUMEROBCY_PREFIX", "x")));
    }
}
