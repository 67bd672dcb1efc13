/*
 * Exports contractors, products and sales orders from the source system's entities into an
 * enova365 company, and saves a sales document as a PDF file. Connect must succeed first: it loads
 * the enova365 libraries, selects the company database, logs in and opens an ODBC connection.
 * Existence checks and ID lookups run as plain SQL over that ODBC connection. Every write instead
 * opens a business session from the shared login, edits rows inside a transaction, commits, saves,
 * and then reads back the stored ID and code. Each public export method catches its own exceptions
 * and reports the outcome through a `log` out parameter and a bool result, not by throwing.
 */
using System.Data;
using System.IO;
using System.Reflection;
using GoNetCommon;
using GoNetCommon.DB;
using GoNetCommon.Utils;
using Soneta.Business;
using GoNetCommon.Entities;
using Soneta.Business.App;
using Soneta.Business.UI;
using Soneta.CRM;
using Soneta.Handel;
using Soneta.Kasa;
using Soneta.Magazyny;
using Soneta.Start;
using Soneta.Towary;
using Soneta.Types;
using Soneta.Core;
using Soneta.Waluty;
using System.Collections.Generic;
using System.Data.Common;
using GoNetCommon.Consts;
using System.Runtime.CompilerServices;
using System;
using Soneta.Tools;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;

namespace EnovaConnectorLib
{
    /// <summary>
    /// Connector that writes to enova365 through its business API and reads through ODBC. Settings
    /// come from two sources: Ekspkonf supplies the enova365 folder, company name, login and export
    /// options, while Konfimport supplies the ODBC server and credentials plus the price list IDs.
    /// </summary>
    public class EnovaConnector : FKConnector
    {
        /// <summary>
        /// ODBC connection used only for the lookup queries defined at the end of the class.
        /// Connect creates it from the Konfimport settings, and Disconnect sets it back to null.
        /// </summary>
        private OdbcDB FKDB;
        /// <summary>
        /// Library loader created by LoadAssemblies. It is kept afterwards so that OnTest can
        /// report the assemblies path.
        /// </summary>
        private Loader loader;
        /// <summary>
        /// Company database picked by InitDb. Login() calls its Login method, and OnTest reads its
        /// server version.
        /// </summary>
        private Database db;
        /// <summary>
        /// Logged-in handle set by Login(). Every export method and PobierzFakture creates its
        /// session from it, so none of them works before Connect has succeeded.
        /// </summary>
        private Login login;
        /// <summary>
        /// Name of the target system, built into every success and error log message.
        /// </summary>
        public override string SystemOut => "enova365";
        /// <summary>
        /// Maps upper-case voivodeship names to the numbers that the address code casts to the
        /// Wojewodztwa enum. The empty-name key maps to 0, which covers a contractor whose region
        /// is missing, because the caller passes "" in that case.
        /// </summary>
        private Dictionary<string, int> wojewodztwa = new Dictionary<string, int>() {
                { "", 0 },
				{ "DOLNOŚLĄSKIE", 1 },
				{ "KUJAWSKO-POMORSKIE", 2 },
				{ "LUBELSKIE", 3 },
				{ "LUBUSKIE", 4 },
				{ "ŁÓDZKIE", 5 },
				{ "MAŁOPOLSKIE", 6 },
				{ "MAZOWIECKIE", 7 },
				{ "OPOLSKIE", 8 },
				{ "PODKARPACKIE", 9 },
				{ "PODLASKIE", 10 },
				{ "POMORSKIE", 11 },
				{ "ŚLĄSKIE", 12 },
				{ "ŚWIĘTOKRZYSKIE", 13 },
				{ "WARMIŃSKO-MAZURSKIE", 14 },
				{ "WIELKOPOLSKIE", 15 },
				{ "ZACHODNIOPOMORSKIE", 16 },
			};

        public EnovaConnector()
        {
            // Each constructed instance adds its own resolve handler to the current AppDomain.
            // Nothing in the class removes it, so the handler stays active for as long as the
            // domain lives.
            AppDomain.CurrentDomain.AssemblyResolve += resolve;
        }

        /// <summary>
        /// Resolves a missing assembly by loading "&lt;simple name&gt;.dll" from the configured
        /// enova365 folder (Ekspkonf.Sciezka). It returns null when that file does not exist, which
        /// lets the runtime carry on with its normal failure handling.
        /// </summary>
        private Assembly resolve(object sender, ResolveEventArgs args)
        {
            Assembly result = null;

            string assemblyName;
            string assemblyFolder;

            assemblyName = new AssemblyName(args.Name).Name;

            // Satellite resource assemblies are declined straight away, so the runtime falls back
            // to neutral resources and never looks for a ".resources.dll" in the folder.
            if (assemblyName.EndsWith(".resources"))
            {
                return null;
            }

            L?.Debug("Wczytanie zestawu " + assemblyName + " ...");

            // Adding the trailing backslash lets the folder and file name be concatenated
            // directly. A folder configured without a final backslash still produces
            // "folder\name.dll".
            assemblyFolder = Utils.IO.IncludeTrailingBackslash(Ekspkonf.Sciezka);

            if (File.Exists(assemblyFolder + assemblyName + ".dll"))
            {
                L?.Debug(" - ładowanie z " + assemblyFolder + assemblyName + ".dll ...");
                // LoadFrom loads the file from that exact path, not from the application's probing
                // directories.
                result = Assembly.LoadFrom(assemblyFolder + assemblyName + ".dll");
                L?.Debug(" - wczytywanie zakończono powodzeniem");

                return result;
            }
            return result;
        }

        /// <summary>
        /// Looks up the contractor by its short name and, only when an ID above zero is found,
        /// reads back the code stored in enova365. When nothing is found, `id` keeps the lookup's
        /// -1, `kod` stays "" and the method returns false.
        /// </summary>
        public bool IstniejeKontrahent(GoNetCommon.Entities.Kontrahent kontrahent, out int id, out string kod)
        {
            id = GetIdKontrahenta(kontrahent.Skrotnazwy);
            kod = "";
            if (id > 0)
            {
                kod = GetKodKontrahenta(id);
            }
            return id > 0;
        }

        public bool IstniejeKontrahent(string kod)
        {
            return GetIdKontrahenta(kod) > 0;
        }

        /// <summary>
        /// Only the first 20 characters of the code are used, which matches the `Left(20)` applied
        /// when DodajKontrahenta assigns Kod. As a result, two short names that share their first
        /// 20 characters resolve to the same contractor. The lookup returns -1 when no row matches.
        /// </summary>
        public int GetIdKontrahenta(string kod)
        {
            return FKDB.GetScalar<int>(IdKontrahenta, -1, FKDB.P("Kod", kod.Left(20)));
        }

        /// <summary>
        /// Returns an empty string when no contractor has the given ID.
        /// </summary>
        public string GetKodKontrahenta(int id)
        {
            return FKDB.GetScalar(KodKontrahenta, string.Empty, FKDB.P("ID", id));
        }

        /// <summary>
        /// Creates or updates an enova365 contractor from a source contractor. A contractor already
        /// found by its (truncated) short name is updated in place; otherwise a new row is added.
        /// On success, `exxid` and `exxkod` hold the stored ID and code. On any validation failure
        /// or exception, the method returns false and leaves the reason in `log`.
        /// </summary>
        public bool DodajKontrahenta(GoNetCommon.Entities.Kontrahent kontrahent, out int exxid, out string exxkod, out string log)
        {
            exxid = -1;
            exxkod = "";
            log = "";

            // Because this flag stays false, none of the `else if (errorLog)` branches below can
            // run. Read-only fields are skipped silently and the export carries on to the next
            // field.
            bool errorLog = false;

            if (kontrahent is null)
            {
                log = "w czasie eksportu kontrahenta wystąpił błąd: nieokreślony kontrahent";
                return false;
            }

            // The length limit applies only when the parameter is set and parses as an integer.
            // For example, with the parameter at 10, a 12-character short name is rejected before
            // any session is opened.
            if (Ekspkonf.GetParam("KONTRAHENT_SKROT_MAX_DLUGOSC", "") != "")
            {
                if (Int32.TryParse(Ekspkonf.GetParam("KONTRAHENT_SKROT_MAX_DLUGOSC", ""), out int i) && kontrahent.Skrotnazwy.Length > i)
                {
                    log = "w czasie eksportu kontrahenta wystąpił błąd: skrót nazwy przekracza dozwoloną długość";
                    return false;
                }
            }
            try
            {
                Soneta.CRM.Kontrahent k;
                // Changes reach the database only after transaction.Commit() followed by
                // session.Save(). Any `return` inside these blocks leaves before both of them.
                using (Session session = login.CreateSession(false, false))
                {
                    using (ITransaction transaction = session.Logout(true))
                    {
                        // An existing contractor is fetched by the ID from the ODBC lookup, so
                        // exporting the same contractor again updates its row instead of adding a
                        // duplicate.
                        if (IstniejeKontrahent(kontrahent.Skrotnazwy))
                        {
                            k = CRMModule.GetInstance(session).Kontrahenci.FindRow($"#{GetIdKontrahenta(kontrahent.Skrotnazwy)}");
                        }
                        else
                        {
                            k = new Soneta.CRM.Kontrahent();
                            CRMModule.GetInstance(session).Kontrahenci.AddRow(k);
                        }

                        //kody kontrahenta
                        if (!k.IsReadOnlyKod())
                        {
                            // A blank or null short name is stored as the code "?". The final log
                            // then shows the mapping from the source name to "?".
                            if ((kontrahent.Skrotnazwy??"").Trim().Equals(""))
                            {
                                k.Kod = "?";
                            }
                            else
                            {
                                k.Kod = kontrahent.Skrotnazwy.Left(20);
                            }
                        }
                        else if (errorLog)
                        {
                            log = "IsReadOnlyKod";
                            return false;
                        }

                        //pełna nazwa kontrahenta
                        if (!k.IsReadOnlyNazwaFormatowana())
                        {
                            // When the full name is blank, the contractor's code is copied into
                            // the name. Otherwise the full name is cut to 240 characters.
                            if ((kontrahent.Pelnanazwa??"").Trim().Equals(""))
                            {
                                k.Nazwa = k.Kod;
                            }
                            else
                            {
                                k.Nazwa = (kontrahent.Pelnanazwa ?? "").Left(240);
                            }
                        }
                        else if (errorLog)
                        {
                            log = "IsReadOnlyNazwaFormatowana";
                            return false;
                        }


                        if (!k.IsReadOnlyNIP())
                        {
                            // A country of "POLSKA" or no country sends the source Nip value into
                            // NIP. Any other country sends the same value into EuVAT instead (see
                            // the next block), so only one of the two fields is written for each
                            // contractor.
                            if (((kontrahent.Kraj?.Nazwa.Trim() ?? "") == "POLSKA") || ((kontrahent.Kraj?.Nazwa.Trim() ?? "") == ""))
                                k.NIP = kontrahent.Nip ?? "";
                        }
                        else if (errorLog)
                        {
                            log = "IsReadOnlyNIP";
                            return false;
                        }


                        if (!k.IsReadOnlyEuVAT())
                        {
                            if (((kontrahent.Kraj?.Nazwa.Trim() ?? "") != "POLSKA") && ((kontrahent.Kraj?.Nazwa.Trim() ?? "") != ""))
                                k.EuVAT = kontrahent.Nip ?? "";
                        }
                        else if (errorLog)
                        {
                            log = "IsReadOnlyEuVAT";
                            return false;
                        }

                        // REGON and KRS are assigned without a read-only check, unlike the
                        // neighbouring fields.
                        k.REGON = kontrahent.Regon ?? "";
                        k.KRS = kontrahent.Krs ?? "";



                        // Street, town, house number and flat number are cut to 65, 56, 9 and 10
                        // characters respectively before assignment.
                        if (!k.Adres.IsReadOnly())
                        {
                            k.Adres.Ulica = (kontrahent.Adres ?? "").Left(65);
                            k.Adres.Miejscowosc = (kontrahent.Miasto?.Nazwa ?? "").Left(56);
                            k.Adres.NrDomu = (kontrahent.Adresdom ?? "").Left(9);
                            k.Adres.NrLokalu = (kontrahent.Adresmieszkanie ?? "").Left(10);

                            // Polish or country-less postal codes are stored as a number with
                            // dashes removed: "12-345" becomes "12345", and ToIntDef then converts
                            // that text. Foreign codes are kept as trimmed text in
                            // ZagranicznyKodPocztowy. A code that is blank after trimming leaves
                            // both fields unchanged.
                            if ((kontrahent.Kodpocztowy?.Trim() ?? "") != "")
                                if ((kontrahent.Kodpocztowy?.Trim().Replace("-", "") ?? "") != "")
                                {
                                    if (((kontrahent.Kraj?.Nazwa.Trim() ?? "") == "POLSKA") || ((kontrahent.Kraj?.Nazwa.Trim() ?? "") == ""))
                                        k.Adres.KodPocztowy = (kontrahent.Kodpocztowy?.Trim().Replace("-", "") ?? "").ToIntDef();
                                    if (((kontrahent.Kraj?.Nazwa.Trim() ?? "") != "POLSKA") && ((kontrahent.Kraj?.Nazwa.Trim() ?? "") != ""))
                                        k.Adres.ZagranicznyKodPocztowy = kontrahent.Kodpocztowy?.Trim() ?? "";
                                }

                            // The region is found by its name in the wojewodztwa table, and the
                            // resulting number is cast to the enova365 enum.
                            k.Adres.Wojewodztwo = (Wojewodztwa)wojewodztwa.Get(kontrahent.Wojewodztwo?.Nazwa ?? "");
                            k.Adres.Kraj = (kontrahent.Kraj?.Nazwa ?? "").Left(50);
                        }
                        else if (errorLog)
                        {
                            log = "Adres.IsReadOnly";
                            return false;
                        }

                        // Mirrors the main address block, but takes every value from the
                        // correspondence ("kor") fields, including the country used to choose
                        // between the Polish and foreign postal code.
                        if (!k.AdresDoKorespondencji.IsReadOnly())
                        {
                            k.AdresDoKorespondencji.Ulica = (kontrahent.Adreskor ?? "").Left(65);
                            k.AdresDoKorespondencji.Miejscowosc = (kontrahent.Miastokor?.Nazwa ?? "").Left(56);
                            k.AdresDoKorespondencji.NrDomu = (kontrahent.Adresdomkor ?? "").Left(9);
                            k.AdresDoKorespondencji.NrLokalu = (kontrahent.Adresmieszkaniekor ?? "").Left(10);

                            if ((kontrahent.Kodpocztowykor?.Trim() ?? "") != "")
                                if ((kontrahent.Kodpocztowykor?.Trim().Replace("-", "") ?? "") != "")
                                {
                                    if (((kontrahent.Krajkor?.Nazwa.Trim() ?? "") == "POLSKA") || ((kontrahent.Krajkor?.Nazwa.Trim() ?? "") == ""))
                                        k.AdresDoKorespondencji.KodPocztowy = (kontrahent.Kodpocztowykor?.Trim().Replace("-", "") ?? "").ToIntDef();
                                    if (((kontrahent.Krajkor?.Nazwa.Trim() ?? "") != "POLSKA") && ((kontrahent.Krajkor?.Nazwa.Trim() ?? "") != ""))
                                        k.AdresDoKorespondencji.ZagranicznyKodPocztowy = kontrahent.Kodpocztowykor?.Trim() ?? "";
                                }
                            k.AdresDoKorespondencji.Wojewodztwo = (Wojewodztwa)wojewodztwa.Get(kontrahent.Wojewodztwokor?.Nazwa ?? "");
                            k.AdresDoKorespondencji.Kraj = (kontrahent.Krajkor?.Nazwa ?? "").Left(50);
                        }
                        else if (errorLog)
                        {
                            log = "AdresDoKorespondencji.IsReadOnly";
                            return false;
                        }

                        // Phone and fax live on the main address object, so that object's
                        // read-only state is checked a second time here.
                        if (!k.Adres.IsReadOnly())
                        {
                            k.Adres.Telefon = kontrahent.Telefon1 ?? "";
                            k.Adres.Faks = kontrahent.Fax ?? "";
                        }
                        else if (errorLog)
                        {
                            log = "Adres.IsReadOnly";
                            return false;
                        }

                        if (!k.Kontakt.IsReadOnly())
                        {
                            // The web address is written only when the source value is non-empty
                            // and KONTRAHENT_EKSPORTUJ_WWW is "1".
                            if ((kontrahent.Www ?? "") != "")
                            {
                                if (Ekspkonf.GetParam("KONTRAHENT_EKSPORTUJ_WWW", "") == "1")
                                {
                                    View<AdresWWW> adresyWWW = k.AdresyWWW.CreateView();
                                    adresyWWW.Condition &= new FieldCondition.Equal("Adres", (kontrahent.Www ?? "").StartsWith("http") ? kontrahent.Www : "http://" + kontrahent.Www);
                                    if (adresyWWW.Count == 0)
                                        k.Kontakt.WWW = kontrahent.Www ?? "";
                                }
                            }
                            // Mobile phone and e-mail are overwritten on every export, with ""
                            // when the source value is null.
                            k.Kontakt.TelefonKomorkowy = kontrahent.Telefonkomorkowy ?? "";
                            k.Kontakt.EMAIL = kontrahent.Email ?? "";
                        }
                        else if (errorLog)
                        {
                            log = "Kontakt.IsReadOnly";
                            return false;
                        }

                        // blokady
                        if (!k.IsReadOnlyBlokada())
                        {
                            // This applies only when KONTRAHENT_BLOKADA_ARC_LUB_USUNIETY is "1". A
                            // source contractor flagged as deleted or archived (Usuniety or Arc
                            // equal to 1) is blocked, and one with both flags at 0 is unblocked.
                            // Any other flag values leave Blokada as it is.
                            if (Ekspkonf.GetParam("KONTRAHENT_BLOKADA_ARC_LUB_USUNIETY", "") == "1")
                            {
                                if ((kontrahent.Usuniety == 1) || (kontrahent.Arc == 1))
                                {
                                    if (!k.IsReadOnlyBlokada())
                                        k.Blokada = true;
                                }
                            }
                            if (Ekspkonf.GetParam("KONTRAHENT_BLOKADA_ARC_LUB_USUNIETY", "") == "1")
                            {
                                if ((kontrahent.Usuniety == 0) && (kontrahent.Arc == 0))
                                {
                                    if (!k.IsReadOnlyBlokada())
                                        k.Blokada = false;
                                }
                            }
                        }
                        else if (errorLog)
                        {
                            log = "IsReadOnlyBlokada";
                            return false;
                        }




                        // uwagi
                        k.Uwagi = kontrahent.Uwagi ?? "";

                        // komunikat CRM
                        k.KomunikatCRM = kontrahent.Informacja ?? "";

                        // status podmiotu
                        k.StatusPodmiotu = (kontrahent.Firma == 1) ? StatusPodmiotu.PodmiotGospodarczy : StatusPodmiotu.Finalny;


                        // A credit limit is set only for a positive Limitwartosc, and then the
                        // limit type is switched to an amount in currency. A zero or negative
                        // value leaves both the existing type and the existing limit untouched.
                        if (!k.IsReadOnlyTypLimituKredytowego())
                        {
                            if (kontrahent.Limitwartosc > 0)
                            {
                                k.TypLimituKredytowego = TypLimituKredytowego.OkreślonaWWalucie;
                                if (!k.IsReadOnlyLimitKredytu())
                                    k.LimitKredytu = (Currency)kontrahent.Limitwartosc;
                                else if (errorLog)
                                {
                                    log = "IsReadOnlyLimitKredytu";
                                    return false;
                                }
                            }
                        }
                        else if (errorLog)
                        {
                            log = "IsReadOnlyTypLimituKredytowego";
                            return false;
                        }


                        if (!k.IsReadOnlySposobZaplaty())
                        {
                            // The payment method is matched by the name that FieldValues gives for
                            // the source ID. If enova365 has no method with that name, the current
                            // SposobZaplaty is kept.
                            string r = FieldValues.IDFORMYPLATNOSCI.NAME(kontrahent.Idformyplatnosci);
                            k.SposobZaplaty = KasaModule.GetInstance(session).FormyPlatnosci.WgNazwy[r] ?? k.SposobZaplaty;
                        }
                        else if (errorLog)
                        {
                            log = "IsReadOnlySposobZaplaty";
                            return false;
                        }

                        // The payment term is copied unchanged from the source Terminplatnosci.
                        if (!k.IsReadOnlyTermin())
                            k.Termin = kontrahent.Terminplatnosci;
                        else if (errorLog)
                        {
                            log = "IsReadOnlyTermin";
                            return false;
                        }

                        // The discount is divided by -100, the same conversion that
                        // DodajZamowienie applies to order lines.
                        if (!k.IsReadOnlyRabatTowaru())
                            k.RabatTowaru = new Percent(kontrahent.Rabatproc / -100);
                        else if (errorLog)
                        {
                            log = "IsReadOnlyRabatTowaru";
                            return false;
                        }

                        if (!k.IsReadOnlyCenaTowaru())
                        {
                            // Price groups 0 to 5 select the retail, A, B, C, D or purchase price
                            // list ID from Konfimport. A negative group, a group above 5, or a
                            // configured ID of 0 leaves CenaTowaru unchanged.
                            int i = kontrahent.Grupacenowa;
                            if (i >= 0)
                            {
                                int idCennika = 0;
                                switch (i)
                                {
                                    case 0: idCennika = Konfimport.IdCennikaDetal(); break;
                                    case 1: idCennika = Konfimport.IdCennikaA(); break;
                                    case 2: idCennika = Konfimport.IdCennikaB(); break;
                                    case 3: idCennika = Konfimport.IdCennikaC(); break;
                                    case 4: idCennika = Konfimport.IdCennikaD(); break;
                                    case 5: idCennika = Konfimport.IdCennikaZakup(); break;
                                }
                                if (idCennika > 0)
                                    k.CenaTowaru = TowaryModule.GetInstance(session).DefinicjeCen[idCennika];
                            }
                        }
                        else if (errorLog)
                        {
                            log = "IsReadOnlyCenaTowaru";
                            return false;
                        }
                        // The commit comes before session.Save(). Only after both does the new row
                        // have a database ID to read.
                        transaction.Commit();
                    }
                    session.Save();
                    // ID and Kod are read after Save, so they are the values that enova365
                    // actually stored.
                    exxid = k.ID;
                    exxkod = k.Kod;
                    // When the stored code differs from the source short name, for example after
                    // truncation to 20 characters or the "?" substitute, the log shows both as
                    // "source => stored".
                    if (k.Kod.Equals(kontrahent.Skrotnazwy))
                    {
                        log = $"wyeksportowano '{kontrahent.Skrotnazwy}', id w {SystemOut}: {exxid}";
                    }
                    else
                    {
                        log = $"wyeksportowano '{kontrahent.Skrotnazwy}' => '{k.Kod}', id w {SystemOut}: {exxid}";
                    }
                    return true;
                }
            }
            catch (Exception e)
            {
                // Any exception from the session, the lookups or the assignments ends here. It is
                // turned into a log message and a false result, and nothing has been saved.
                log = $"w czasie eksportu '{kontrahent.Skrotnazwy}' wystąpił błąd: {e.Message}";
                return false;
            }
        }

        /// <summary>
        /// Dots are removed before the lookup, so "szt." is checked as "szt", the same form
        /// DodajTowar and DodajZamowienie use. Only units whose Blokada is 0 count as existing.
        /// </summary>
        public bool IstniejeJednostkaMiary(string nazwa)
        {
            return FKDB.GetScalar(IdJednostki, 0, FKDB.P("Kod", nazwa.Replace(".", ""))) > 0;
        }

        /// <summary>
        /// Only rates whose Zablokowane is 0 count as existing. The rate code must match exactly.
        /// </summary>
        public bool IstniejeStawkaVAT(string nazwa)
        {
            return FKDB.GetScalar(IdVAT, 0, FKDB.P("Kod", nazwa)) > 0;
        }

        /// <summary>
        /// The warehouse is matched on Symbol, the same key DodajZamowienie uses when it picks a
        /// warehouse through the business API.
        /// </summary>
        public bool IstniejeMagazyn(string symbol)
        {
            return FKDB.GetScalar(IdMagazynu, 0, FKDB.P("Kod", symbol)) > 0;
        }

        public bool IstniejeTowar(string kod)
        {
            return GetIdTowaru(kod) > 0;
        }

        /// <summary>
        /// Unlike contractor codes, product codes are not truncated before the lookup. The lookup
        /// returns -1 when no product matches.
        /// </summary>
        public int GetIdTowaru(string kod)
        {
            return FKDB.GetScalar<int>(IdTowaru, -1, FKDB.P("Kod", kod));
        }

        public string GetKodTowaru(int id)
        {
            return FKDB.GetScalar(KodTowaru, "", FKDB.P("ID", id));
        }

        /// <summary>
        /// Creates or updates an enova365 product, including its prices and, for bundles, its
        /// component list. It follows the same find-or-add, commit, save and read-back pattern as
        /// DodajKontrahenta. Here, however, a read-only field aborts the export.
        /// </summary>
        public bool DodajTowar(GoNetCommon.Entities.Towar towar, out int exxid, out string exxkod, out string log)
        {
            exxid = -1;
            exxkod = "";
            log = "";
            // With the flag set to true, each read-only field that has an `else if (errorLog)`
            // branch stops the export with the field's check name in `log`. Nothing has been
            // committed at that point.
            bool errorLog = true;
            if (towar is null)
            {
                log = "w czasie eksportu towaru wystąpił błąd: nieokreślony towar";
                return false;
            }
            try
            {
                Soneta.Towary.Towar towarEnova;

                using (Session session = this.login.CreateSession(false, false))
                {
                    using (ITransaction transaction = session.Logout(true))
                    {
                        // Existing products are fetched by the ID from the ODBC lookup, so
                        // exporting again updates the same row.
                        if (IstniejeTowar(towar.Skrotnazwy))
                        {
                            towarEnova = TowaryModule.GetInstance(session).Towary.FindRow($"#{GetIdTowaru(towar.Skrotnazwy)}");
                        }
                        else
                        {
                            towarEnova = new Soneta.Towary.Towar();
                            TowaryModule.GetInstance(session).Towary.AddRow(towarEnova);
                        }
                        
                        //kody towaru
                        if (!towarEnova.IsReadOnlyKod())
                        {
                            if ((towar.Skrotnazwy??"").Trim().Equals(""))
                            {
                                towarEnova.Kod = "?";
                            }
                            else
                            {
                                // The product code is taken in full. The lookup in GetIdTowaru
                                // also uses the untruncated code, so the two stay consistent.
                                towarEnova.Kod = towar.Skrotnazwy;
                            }
                        }
                        else if (errorLog)
                        {
                            log = "IsReadOnlyKod";
                            return false;
                        }

                        //pełna nazwa towaru
                        if (!towarEnova.IsReadOnlyNazwa())
                        {
                            if ((towar.Nazwa??"").Trim().Equals(""))
                            {
                                towarEnova.Nazwa = towarEnova.Kod;
                            }
                            else
                            {
                                towarEnova.Nazwa = (towar.Nazwa ?? "").Left(200);
                            }
                        }
                        else if (errorLog)
                        {
                            log = "IsReadOnlyNazwa";
                            return false;
                        }

                        //numer katalogowy
                        towarEnova.NumerKatalogowy = towar.Kodtowaru;

                        //kod SWW
                        towarEnova.SWW = towar.Sww.Left(20);

                        //kod ean towaru
                        towarEnova.EAN = towar.Kod;

                        //masa
                        if (!towarEnova.IsReadOnlyMasaBrutto())
                        {
                            // Gross mass is written in kilograms. This block has no error branch,
                            // so a read-only mass is skipped even though errorLog is true.
                            towarEnova.MasaBrutto = new Soneta.Towary.Quantity(towar.Masa, "kg");
                        }

                        //wymiary
                        if (!towarEnova.Wymiary.IsReadOnly())
                        {
                            // Length, width and height are all stored in metres.
                            towarEnova.Wymiary.Dlugosc = new Soneta.Towary.Quantity(towar.Dlugosc, "m");
                            towarEnova.Wymiary.Szerokosc = new Soneta.Towary.Quantity(towar.Szerokosc, "m");
                            towarEnova.Wymiary.Wysokosc = new Soneta.Towary.Quantity(towar.Wysokosc, "m");
                        }
                        else if (errorLog)
                        {
                            log = "Wymiary.IsReadOnly";
                            return false;
                        }

                        // The product description is filled from Modyfikator only when
                        // OpisTowaruDo() returns 0.
                        if (Konfimport.OpisTowaruDo() == 0)
                            towarEnova.Opis = towar.Modyfikator;

                        // rodzaj towaru
                        if (!towarEnova.IsReadOnlyTyp())
                        {
                            // Source kind 0 becomes a physical good, 1 a service and 2 a bundle.
                            // Every other value also becomes a service.
                            switch (towar.Idrodzaj)
                            {
                                case 0: //towar rzeczowy
                                    towarEnova.Typ = TypTowaru.Towar;
                                    break;

                                case 1: //usługa
                                    towarEnova.Typ = TypTowaru.Usługa;
                                    break;

                                case 2: //towar kompletny
                                    towarEnova.Typ = TypTowaru.Komplet;
                                    break;

                                default:
                                    towarEnova.Typ = TypTowaru.Usługa;
                                    break;
                            }
                        }
                        else if (errorLog)
                        {
                            log = "IsReadOnlyTyp";
                            return false;
                        }



                        // jednostka
                        if (!towarEnova.IsReadOnlyJednostka())
                        {
                            // The unit is looked up by code with dots removed, the same
                            // normalisation IstniejeJednostkaMiary uses. If the product has no
                            // unit, the key passed is null.
                            towarEnova.Jednostka = TowaryModule.GetInstance(session).Jednostki.WgKodu[towar.Jednostka?.Nazwa.Replace(".", "")];
                        }
                        else if (errorLog)
                        {
                            log = "IsReadOnlyJednostka";
                            return false;
                        }


                        // 1. ceny towaru
                        towarEnova.DefinicjaStawki = CoreModule.GetInstance(session).DefStawekVat.WgKodu[towar.VAT?.Nazwa] ?? towarEnova.DefinicjaStawki;
                        // 2. cena detaliczna
                        if (Konfimport.IdCennikaDetal() > 0)
                        {
                            // Each configured price list with an ID above 0 receives one source
                            // price: Cena0 for retail, then Cena1 to Cena3 for lists A to C. A
                            // list for which the product has no price entry (c is null) is
                            // skipped.
                            ICena c = towarEnova.Ceny[TowaryModule.GetInstance(session).DefinicjeCen[Konfimport.IdCennikaDetal()]];
                            if (c is not null)
                            {
                                c.Netto = new DoubleCy(towar.Cena0);
                            }
                        }
                        // 3. cena A
                        if (Konfimport.IdCennikaA() > 0)
                        {
                            ICena c = towarEnova.Ceny[TowaryModule.GetInstance(session).DefinicjeCen[Konfimport.IdCennikaA()]];
                            if (c is not null)
                            {
                                c.Netto = new DoubleCy(towar.Cena1);
                            }
                        }
                        // 4. cena B
                        if (Konfimport.IdCennikaB() > 0)
                        {
                            ICena c = towarEnova.Ceny[TowaryModule.GetInstance(session).DefinicjeCen[Konfimport.IdCennikaB()]];
                            if (c is not null)
                            {
                                c.Netto = new DoubleCy(towar.Cena2);
                            }
                        }

                        // 5. cena C
                        if (Konfimport.IdCennikaC() > 0)
                        {
                            ICena c = towarEnova.Ceny[TowaryModule.GetInstance(session).DefinicjeCen[Konfimport.IdCennikaC()]];
                            if (c is not null)
                            {
                                c.Netto = new DoubleCy(towar.Cena3);
                            }
                        }

                        // 6. cena D
                        if (Konfimport.IdCennikaD() > 0)
                        {
                            // Price D is the only one written with a currency: Waluta4's code, or
                            // "PLN" when the product has no Waluta4.
                            ICena c = towarEnova.Ceny[TowaryModule.GetInstance(session).DefinicjeCen[Konfimport.IdCennikaD()]];
                            if (c is not null)
                            {
                                c.Netto = new DoubleCy(towar.Cena4, towar.Waluta4?.Kod ?? "PLN");
                            }
                        }


                        // 8. towary powiązane
                        if (towarEnova.Typ == TypTowaru.Komplet) // towar kompletny
                        {
                            // Elements from an earlier export are replaced, not added to.
                            foreach (ElementKompletu stary in towarEnova.ElementyKompletu.ToArray()) stary.Delete();
                            // Each related product must carry a Towar. Its ID is found through the
                            // ODBC connection rather than the open session, so the related product
                            // must already be stored in the database.
                            foreach (Towarpowiazany tp in towar.TowaryPowiazane)
                            {
                                if (tp.Towar is not null)
                                {
                                    int itp = GetIdTowaru(tp.Towar.Skrotnazwy);
                                    if (itp > 0)
                                    {
                                        ElementKompletu ek = new ElementKompletu(towarEnova);
                                        TowaryModule.GetInstance(session).ElemKompletow.AddRow(ek);
                                        ek.Towar = TowaryModule.GetInstance(session).Towary.FindRow($"#{itp}");
                                        ek.Ilosc = new Soneta.Towary.Quantity(tp.Ilosc);
                                    }
                                    else
                                    {
                                        // A related product that cannot be found stops the export
                                        // before Commit. The bundle and the deletions of its
                                        // previous elements are therefore not saved.
                                        log = $"w czasie eksportu '{towar.Skrotnazwy}' wystąpił błąd: nie znaleziono towaru powiązanego '{tp.Towar.Skrotnazwy}'";
                                        return false;
                                    }
                                }
                                else
                                {
                                    // A related entry without a product only sets this message and
                                    // the loop continues. If the export then succeeds, the success
                                    // log at the end replaces the message.
                                    log = $"w czasie eksportu '{towar.Skrotnazwy}' wystąpił błąd: nieokreślony towar powiązany";
                                }
                            }
                        }
                        // The commit and Save run only after every field and bundle element has
                        // been set without an early return.
                        transaction.Commit();
                    }
                    session.Save();
                    exxid = towarEnova.ID;
                    exxkod = towarEnova.Kod;
                    log = $"wyeksportowano '{towar.Skrotnazwy}', id w {SystemOut}: {exxid}";
                    return true;
                }
            }
            catch (Exception e)
            {
                // The error is logged and control falls through to the shared `return false`
                // below.
                log = $"w czasie eksportu '{towar.Skrotnazwy}' wystąpił błąd: {e.Message}";
            }
            return false;
        }

        /// <summary>
        /// Finds a commercial document by its full number. The lookup returns -1 when no document
        /// matches.
        /// </summary>
        public int GetIdFaktury(string numer)
        {
            return FKDB.GetScalar(IdFaktury, -1, FKDB.P("NumerPelny", numer));
        }

        /// <summary>
        /// Renders the enova365 sales document whose number equals f.Numer_str to a PDF file in the
        /// EKSPORT_KATALOG folder. The file is named after that number, with characters invalid in
        /// file names replaced by '_'. On success, `log` holds the path of the written file.
        /// </summary>
        public bool PobierzFakture(Fakhead f, out string log)
        {
            log = "";
            // `s` records the last stage reached. The catch block includes it in the error
            // message, which shows where a failure happened: 1 is file removal, 2 to 4 are session
            // setup, 5 and 6 are report setup, 61 to 64 are writing the file, and 7 is the commit.
            int s = 0;
            //pdf
            string path = Utils.IO.IncludeTrailingBackslash(Ekspkonf.GetParam("EKSPORT_KATALOG", "")) + Utils.IO.ReplaceInvalidCharsInFilename(f.Numer_str, '_') + ".pdf";
            s = 1;
            try
            {
                // Any earlier file with that name is deleted first. The existence check is then
                // repeated, so a file that could not be removed is reported without starting the
                // report.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                if (File.Exists(path))
                {
                    log = $"w czasie pobierania pliku '{path}' wystąpił błąd: nie można usunąć pliku";
                    return false;
                }
                s = 2;
                using (Session session = this.login.CreateSession(false, false))
                {
                    s = 3;
                    using (ITransaction transaction = session.Logout(true))
                    {
                        s = 4;
                        // The report context is built for this session and given the document,
                        // which the report service then renders.
                        Context cx = Context.Empty.Clone(session);
                        // The document is found by its number through the business API. When
                        // nothing matches, the method stops with the code "błąd 0". A missing
                        // report service gives "błąd 1" instead.
                        Soneta.Handel.DokumentHandlowy dh = HandelModule.GetInstance(session).DokHandlowe.NumerWgNumeruDokumentu[f.Numer_str];
                        if (dh is null)
                        {
                            log = "błąd 0";
                            return false;
                        }
                        cx.Set(dh);

                        var reportService = ServiceProviderServiceExtensions.GetService<IReportService>(cx.Session);
                        if (reportService is null)
                        {
                            log = "błąd 1";
                            return false;
                        }
                        s = 5;
                        // The report is requested as a PDF sent to a file target, using a template
                        // from the project template source with a fixed template file name.
                        ReportResult parameters = new ReportResult
                        {
                            Caption = "Generowanie faktury",
                            Context = cx,
                            Target = ReportTargets.File,
                            OutputFormat = ReportFormats.Pdf,
                            TemplateFileSource = AspxSource.Project,
                            TemplateFileName = @"D:\Progr\enova365 2410.1.1\Aspx\handel\dokumenty sprzedazy.aspx"
                        };

                        s = 6;
                        // The generated stream is copied into the newly created file. The `using`
                        // declaration on the file also disposes it when this block ends.
                        using (Stream bytes = reportService.GenerateReport(parameters))
                        {
                            s = 61;
                            // zapis do pliku
                            using FileStream file = File.Create(path);
                            s = 62;
                            bytes.CopyTo(file);
                            s = 63;
                            file.Flush();
                            s = 64;
                            file.Close();
                        }

                        s = 7;
                        // The transaction is committed even though the document itself is not
                        // edited. After that, the method reports success without calling
                        // session.Save().
                        transaction.Commit();
                        log = $"fakturę {f.Numer_str} zapisano do pliku {path}";
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                // The stage number `s` is part of the message, so a failure can be traced to a
                // step without a stack trace.
                log = $"w czasie pobierania pliku '{path}' wystąpił błąd ({s}): {e.Message}";
                return false;
            }
        }

        /// <summary>
        /// Builds a new enova365 sales document from a source order: its definition, warehouse,
        /// buyer and recipient, header values, lines, payment and state. On success it returns the
        /// stored ID and full document number. A missing contractor, recipient or product throws an
        /// exception, which the outer catch converts into `log` and a false result.
        /// </summary>
        public bool DodajZamowienie(Zamhead z, out int exxid, out string exxkod, out string log)
        {
            exxid = -1;
            exxkod = "";
            log = "";
            try
            {
                DokumentHandlowy d;

                using (Session session = this.login.CreateSession(false, false))
                {
                    HandelModule hm = HandelModule.GetInstance(session);
                    TowaryModule tm = TowaryModule.GetInstance(session);
                    MagazynyModule mm = MagazynyModule.GetInstance(session);
                    CRMModule cm = CRMModule.GetInstance(session);
                    KasaModule km = KasaModule.GetInstance(session);
                    CoreModule coreModule = CoreModule.GetInstance(session);

                    using (ITransaction transaction = session.Logout(true))
                    {
                        // 1. Kreator zamówienia 

                        d = new Soneta.Handel.DokumentHandlowy();
                        // The document definition is chosen by its symbol from ZAMHEAD_SERIA,
                        // which defaults to "ZOO". The warehouse is chosen by the order's
                        // warehouse Infostring.
                        d.Definicja = hm.DefDokHandlowych.WgSymbolu[Ekspkonf.GetParam("ZAMHEAD_SERIA", "ZOO")];
                        d.Magazyn = mm.Magazyny.WgSymbol[z.Magazyn.Infostring];
                        // The definition and the warehouse are assigned before the document is
                        // added to the table.
                        hm.DokHandlowe.AddRow(d);


                        // 2. Odbiorca Zamowienia
                        Soneta.CRM.Kontrahent kk = cm.Kontrahenci.WgKodu[z.Kontrahent.Skrotnazwy.Left(20)];
                        // The buyer is matched on its short name truncated to 20 characters, the
                        // same form used when contractors are exported.
                        if (kk is null)
                        {
                            throw new Exception($"Nieznaleziono kontrahenta o kodzie '{z.Kontrahent.Skrotnazwy.Left(20)}'!");
                        }
                        d.Kontrahent = kk;

                        // A separate recipient is used only when the order's contractor ID differs
                        // from Idodbiorcyfpp and an Odbiorca object is present. In every other
                        // case the buyer is also the recipient.
                        if (z.Idkontrahenta != z.Idodbiorcyfpp && z.Odbiorca != null)
                        {
                            Soneta.CRM.Kontrahent k = cm.Kontrahenci.WgKodu[z.Odbiorca.Skrotnazwy.Left(20)];
                            if (k is null)
                            {
                                throw new Exception($"Nieznaleziono odbiorcy o kodzie '{z.Odbiorca.Skrotnazwy.Left(20)}'!");
                            }
                            d.Odbiorca = k;
                        }
                        else
                        {
                            d.Odbiorca = kk;
                        }



                        // 3. Podstawowe parametry
                        d.DataOtrzymania = (Date)z.Dataprzyjecia;
                        // The document date is always today's date. The receipt date comes from
                        // the order's acceptance date, and the delivery term from its completion
                        // date.
                        d.Data = (Date)DateTime.Today;

                        // The delivery method is the name that FieldValues gives for the transport
                        // ID. The description is built by Opis(z).
                        d.Dostawa.Sposob = FieldValues.IDTRANSPORTU.NAME(z.Idtransportu);
                        d.Dostawa.Termin = (Date)z.Terminrealizacji;
                        d.Opis = Opis(z);
                        // The external number is composed by WartoscPola from the order, using the
                        // ZAMHEAD_NUMEROBCY parameters, NUMERSTR, and the prefix and suffix
                        // parameters.
                        d.Obcy.Numer = WartoscPola(z, "ZAMHEAD_NUMEROBCY", "NUMERSTR", "ZAMHEAD_NUMEROBCY_PREFIX", "ZAMHEAD_NUMEROBCY_SUFIX");


                        // 4. Pozycje dokumentu
                        foreach (Zamdetail zz in z.Pozycje)
                        {
                            // Each source line becomes a new document line, which is added to the
                            // table before its product is set.
                            Soneta.Handel.PozycjaDokHandlowego p = new Soneta.Handel.PozycjaDokHandlowego(d);
                            hm.PozycjeDokHan.AddRow(p);
                            Soneta.Towary.Towar t = tm.Towary.WgKodu[zz.Towar.Skrotnazwy];
                            if (t is null)
                            {
                                // When no product has the source short name as its code, the first
                                // enova365 ID that Idout returns for this product is used instead.
                                // A product found by neither way aborts the whole order.
                                int[] it = zz.Towar.Idout((int)ExpObiekty.Towar, Konfimport.Wersjazrodla);
                                if (it.Length > 0)
                                {
                                    t = tm.Towary[it[0]];
                                }
                            }
                            if (t is null)
                            {
                                throw new Exception($"Nieznaleziono towaru o kodzie '{zz.Towar.Skrotnazwy}'!");
                            }
                            p.Towar = t;
                            // opis w pozycji
                            if (!p.IsReadOnlyPełnaNazwa())
                            {
                                // The line's full name is the source name. When
                                // ZAMHEAD_POZYCJA_OPIS is "MODYFIKATOR" (also its default), the
                                // modifier is added on a new line. Surrounding whitespace is
                                // trimmed, so an empty modifier leaves just the name.
                                string s = zz.Nazwa??"";
                                if (Ekspkonf.GetParam("ZAMHEAD_POZYCJA_OPIS", "MODYFIKATOR") == "MODYFIKATOR")
                                    s = s+"\r\n" + zz.Modyfikator;
                                p.PełnaNazwa = s.Trim();
                            }
                            // The quantity uses the product's unit name with dots removed,
                            // matching the unit codes used elsewhere in the class.
                            p.Ilosc = new Soneta.Towary.Quantity(zz.Ilosc, zz.Towar.Jednostka.Nazwa.Replace(".", ""));
                            // Price and discount are written only when the document definition is
                            // not set to zero prices and values (CenaWartosc0) and the field is
                            // editable. The price uses the order's currency code.
                            if (!p.IsReadOnlyCena() && !d.Definicja.CenaWartosc0)
                            {
                                p.Cena = new Soneta.Types.DoubleCy(zz.Cenawaldok, z.Waluta.Kod);
                            }
                            if (!p.IsReadOnlyRabat() && !d.Definicja.CenaWartosc0)
                            {
                                // The source discount, in percent, becomes a negative fraction
                                // because enova365 treats a negative value as a reduction.
                                p.Rabat = new Soneta.Types.Percent(zz.Rabatproc / -100);
                            }

                            // The VAT rate is looked up by code. A code that does not match gives
                            // a null rate.
                            if (!p.IsReadOnlyDefinicjaStawki())
                            {
                                p.DefinicjaStawki = coreModule.DefStawekVat.WgKodu[zz.VAT.Nazwa];
                            }
                        }

                        // The gross amount is recalculated with the exchange rate of the order's
                        // currency whenever BruttoCy is editable.
                        if (!d.IsReadOnlyBruttoCy())
                        {
                            d.BruttoCy = d.PrzeliczWgKursu(d.BruttoCy, z.Waluta.Kod);
                        }
                        // Queued session events run here, before d.Platnosci is read and before
                        // the payment amount is copied from d.BruttoCy.
                        session.Events.Invoke();

                        // 5. Płatność dokumentu
                        var naleznosc = d.Platnosci.GetNext();
                        // The first payment already on the document is reused. A new receivable is
                        // created only when there is none and the definition has a payment
                        // direction other than Brak. When neither is the case, the payment step is
                        // skipped.
                        if (naleznosc is null && d.Definicja.KierunekPlatnosci != KierunekPlatnosci.Brak)
                        {
                            naleznosc = new Naleznosc(d);
                            km.Platnosci.AddRow(naleznosc);
                        }
                        if (naleznosc is not null)
                        {
                            // The payment takes the order's term in days, the payment method found
                            // by name, and the document's gross amount as calculated above.
                            naleznosc.TerminDni = z.Terminplatnosci;
                            naleznosc.SposobZaplaty = km.SposobyZaplaty.WgNazwy[FieldValues.IDFORMYPLATNOSCI.NAME(z.Idformyplatnosci)];
                            naleznosc.Kwota = d.BruttoCy;
                        }


                        // ZAMHEAD_BUFOR defaults to "1", which leaves the document in the buffer.
                        // Any other value approves it before the commit.
                        if (Ekspkonf.GetParam("ZAMHEAD_BUFOR", "1") == "1")
                        {
                            d.Stan = StanDokumentuHandlowego.Bufor;
                        }
                        else
                        {
                            d.Stan = StanDokumentuHandlowego.Zatwierdzony;
                        }
                        transaction.Commit();
                    }
                    session.Save();
                    exxid = d.ID;
                    // The full document number is read after Save, so it is the number that
                    // enova365 assigned.
                    exxkod = d.Numer.NumerPelny;
                    log = $"wyeksportowano {z.Numerstr} => {exxkod}, id w {SystemOut}: {exxid}";
                    return true;
                }

            }
            catch (Exception e)
            {
                // Errors, including the exceptions thrown above for missing contractors,
                // recipients or products, end here. Nothing is saved, and the method returns false
                // below.
                log = $"w czasie eksportu '{z.Numerstr}' wystąpił błąd: {e.Message}";
            }
            return false;
        }

        /// <summary>
        /// Creates a buffered customer order in the company warehouse from fixed values. The only
        /// things taken from zamhead are the null check and its number for the log.
        /// </summary>
        public bool DodajDokument(Zamhead zamhead, out int exxid, out string exxkod, out string log)
        {
            exxid = -1;
            exxkod = "";
            log = "";
            if (zamhead is null)
            {
                log = "w czasie eksportu dokumentu wystąpił błąd: nieokreślony dokument";
                return false;
            }
            try
            {
                Soneta.Handel.DokumentHandlowy dh;
                using (Session session = this.login.CreateSession(false, false))
                {
                    using (ITransaction transaction = session.Logout(true))
                    {
                        dh = new Soneta.Handel.DokumentHandlowy();
                        dh.Definicja = HandelModule.GetInstance(session).DefDokHandlowych.ZamówienieOdbiorcy;
                        dh.Magazyn = MagazynyModule.GetInstance(session).Magazyny.Firma;
                        HandelModule.GetInstance(session).DokHandlowe.AddRow(dh);
                        // The contractor is fixed as the one with code "BK". When it is missing,
                        // an exception is thrown and reported through `log`.
                        Soneta.CRM.Kontrahent contr = CRMModule.GetInstance(session).Kontrahenci.WgKodu["BK"];
                        if (contr is null)
                        {
                            throw new InvalidOperationException("Nieznaleziony kontrahent o kodzie BK.");
                        }
                        dh.Kontrahent = contr;
                        // A line is added only when a product with code "TRANSPORT" exists.
                        // Without it, the order is saved with no lines.
                        Soneta.Towary.Towar towarEnova = TowaryModule.GetInstance(session).Towary.WgKodu["TRANSPORT"];
                        if (towarEnova is not null)
                        {
                            PozycjaDokHandlowego pdh = new PozycjaDokHandlowego(dh);
                            HandelModule.GetInstance(session).PozycjeDokHan.AddRow(pdh);
                            pdh.Towar = towarEnova;
                            // The line has quantity 1 with no unit, a price of 100 EUR and, when
                            // editable, the "0%" VAT rate.
                            pdh.Ilosc = new Soneta.Towary.Quantity(1, (string)null);
                            pdh.Cena = new DoubleCy(100, "EUR");
                            if (!pdh.IsReadOnlyDefinicjaStawki())
                            {
                                pdh.DefinicjaStawki = CoreModule.GetInstance(session).DefStawekVat.WgKodu["0%"];
                            }
                        }
                        // The gross amount is recalculated with the EUR rate, and the rate details
                        // are then written to the log.
                        dh.BruttoCy = dh.PrzeliczWgKursu(dh.BruttoCy, "EUR");
                        L.Info(dh.KursWartościInfo);
                        dh.Stan = StanDokumentuHandlowego.Bufor;
                        transaction.Commit();
                    }
                    session.Save();
                    exxid = dh.ID;
                    exxkod = dh.Numer.NumerPelny;
                    log = $"wyeksportowano '{zamhead.Numerstr}' => '{exxkod}', id w {SystemOut}: {exxid}";
                    return true;
                }

            }
            catch (Exception e)
            {
                log = $"w czasie eksportu '{zamhead.Numerstr}' wystąpił błąd: {e.Message}";
            }
            return false;
        }

        /// <summary>
        /// Connects in a fixed order: enova365 libraries, company database, login, then ODBC. The
        /// `&amp;&amp;` chain stops at the first step that returns false, and the later steps are
        /// not attempted. Exceptions are logged and rethrown.
        /// </summary>
        public override bool Connect()
        {
            // The working directory is set to the enova365 folder, the same folder the assembly
            // resolve handler loads DLLs from.
            Environment.CurrentDirectory = Ekspkonf.Sciezka;
            // The ODBC connection uses the Konfimport credentials, which are separate from the
            // Ekspkonf ones used for the enova365 login.
            FKDB = new OdbcDB { Name = Konfimport.Serwer, User = Konfimport.Login, Pass = Konfimport.Haslo, L = L };
            try
            {
                return LoadAssemblies() && InitDb() && Login() && FKDB.Connect();
            }
            catch (Exception e)
            {
                L?.Error("EnovaConnector.Connect: " + e.Message);
                // The exception is rethrown unchanged after logging, so callers see the original
                // error.
                throw;
            }
        }

        /// <summary>
        /// Reports the database server version and the assemblies path. It reads `db`, so it
        /// expects Connect to have set it.
        /// </summary>
        public override void OnTest()
        {
            base.OnTest();
            L?.Info("Wersja MSSQL: " + db.ServerVersion);
            L?.Info("Ścieżka: " + Loader.AssembliesPath);
        }

        public override void OnAfterConnect()
        {
            base.OnAfterConnect();
        }

        /// <summary>
        /// Loads the enova365 libraries with extras and UI enabled, and extensions and networking
        /// disabled. A failure is logged and returns false instead of throwing.
        /// </summary>
        private bool LoadAssemblies()
        {
            try
            {
                loader = new Loader()
                {
                    WithExtensions = false,
                    WithExtra = true,
                    WithUI = true,
                    WithNet = false
                };
                loader.Load();
                return true;
            }
            catch (Exception e)
            {
                L?.Error("W czasie wczytywania bibliotek " + SystemOut + " wystąpił błąd: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Selects the company database named by Ekspkonf.Serwer. When that fails, the names of the
        /// available databases are logged to help correct the setting.
        /// </summary>
        private bool InitDb()
        {
            try
            {
                db = BusApplication.Instance[Ekspkonf.Serwer];
                return true;
            }
            catch (Exception e)
            {
                L?.Error("W czasie wyboru firmy '" + Ekspkonf.Serwer + "' wystąpił błąd: " + e.Message);
                try
                {
                    L?.Error("Lista dostępnych baz:");
                    // Errors while listing the databases are swallowed, so the original failure is
                    // still reported as a false result.
                    BusApplication.Instance.Cast<Database>().ToList().ForEach(delegate (Database db)
                    {
                        L?.Error(db.Name);
                    });
                }
                catch
                {
                }
                return false;
            }
        }

        /// <summary>
        /// Logs in to the selected database with the Ekspkonf user and password. Failures are
        /// logged, including the inner exception's message when there is one, and return false.
        /// </summary>
        private bool Login()
        {
            try
            {
                login = db.Login(false, Ekspkonf.Login, Ekspkonf.Haslo);
                return true;
            }
            catch (Exception e)
            {
                L?.Error("W czasie logowania na użytkownika '" + Ekspkonf.Login + "' wystąpił błąd: " + e.Message);
                if (e.InnerException is not null)
                {
                    L?.Error("e.InnerException.Message: " + e.InnerException.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// Closes the enova365 login and its database, then the ODBC connection. Errors at each
        /// step are only logged at debug level, so Disconnect does not throw for them. FKDB is set
        /// to null in all cases, while `login` keeps its reference.
        /// </summary>
        public override void Disconnect()
        {
            L?.Info("");
            L?.Info("Rozłączanie z " + SystemOut + " ...");
            if (login is not null)
            {
                try
                {
                    L?.Debug("Zamykanie sesji " + SystemOut + " ...");
                    // The database reached through the login is disposed before the login itself.
                    login.Database.Dispose();
                    login.Dispose();
                }
                catch (Exception e)
                {
                    L?.Debug("W czasie zamykania sesji wystąpił błąd: " + e.Message + "!");
                }
            }
            if (FKDB is not null)
            {
                try
                {
                    L?.Debug("Rozłączanie z bazą danych ...");
                    FKDB.Disconnect();
                }
                catch (Exception e)
                {
                    L?.Debug($"W czasie rozłączania z bazą danych {FKDB.DbName} wystąpił błąd: {e.Message}!");
                }
            }
            FKDB = null;
        }

        /// <summary>
        /// The lookup SQL uses ODBC's positional `?` markers. Each statement has exactly one,
        /// filled by the single parameter that the calling method passes to GetScalar.
        /// </summary>
        public string IdKontrahenta => "SELECT ID FROM Kontrahenci WHERE Kod = ?";
        public string KodKontrahenta => "SELECT Kod FROM Kontrahenci WHERE ID = ?";
        public string IdTowaru => "SELECT ID FROM Towary WHERE Kod = ?";
        public string KodTowaru => "SELECT Kod FROM Towary WHERE ID = ?";
        public string IdFaktury => "SELECT ID FROM DokHandlowe WHERE NumerPelny = ?";
        /// <summary>
        /// Units and VAT rates whose blocked flag is set are excluded, so the existence checks
        /// treat them as missing.
        /// </summary>
        public string IdJednostki => "SELECT ID FROM Jednostki WHERE Blokada = 0 AND Kod = ?";
        public string IdVAT => "SELECT ID FROM DefStawekVat WHERE Zablokowane = 0 AND Kod = ?";
        public string IdMagazynu => "SELECT ID FROM Magazyny WHERE Symbol = ?";

    }
}
