/*
 * Moves GoNet records to the external system named by SystemOut and reads sales invoices back from
 * it. Every external call goes through the EnovaConnector, which is built by OnGetFKConnector and
 * reached through the Enova property. Each Eksportuj method loads its entity from DB, validates it
 * with the matching Sprawdz method and checks whether it already exists before asking the
 * connector to add it. The methods return 3 when validation or the connector fails, 10 when the
 * record already exists and is not to be updated, and 2 when the connector call succeeds.
 * PobierzFakture follows the same load-and-validate path but returns only 2 or 3.
 */
using System;

using GoNetEksport;
using GoNetConsole;
using GoNetCommon;
using GoNetCommon.DB;
using GoNetCommon.Entities;
using EnovaConnectorLib;
using static GoNetCommon.Extensions;
using EWEnova;

class Program
{
    /// <summary>
    /// Creates the app and hands control to Execute from the base class; args is not read.
    /// </summary>
    static void Main(string[] args)
    {
        new EWEnovaApp().Execute();
    }
}

namespace EWEnova
{
    public class EWEnovaApp : GoNetEksportApp
    {
        /// <summary>
        /// Casts FK on every access and relies on FK holding the object built by OnGetFKConnector;
        /// any other type makes the cast throw InvalidCastException.
        /// </summary>
        public EnovaConnector Enova { get => (EnovaConnector)FK; }

        /// <summary>
        /// Used only in log lines and error texts so the user sees which system rejected a record.
        /// </summary>
        public override string SystemOut { get => "enova365"; }

        /// <summary>
        /// Picks which saved Impeksp mapping IstniejeTowar may fall back to.
        /// </summary>
        public override int IdSystemOut { get => 11; }

        public override void OnLogEkspkonf()
        {
            // Trim removes the leading space of the prefix, and a trailing space when Sciezka is
            // empty.
            L?.Info($" - alias ODBC bazy danych {SystemOut}: {Konfimport.Serwer} {Konfimport.Sciezka}".Trim());

            L?.Info(" - nazwa firmy: " + Ekspkonf.Serwer);
            L?.Info(" - login do aplikacji: " + Ekspkonf.Login);
            L?.Info(" - katalog aplikacji: " + Ekspkonf.Sciezka);
            L?.Info("");
        }

        /// <summary>
        /// The connector gets the same configuration objects and logger as the app, so both read
        /// one set of export settings.
        /// </summary>
        protected override FKConnector OnGetFKConnector() => new EnovaConnector
        {
            Ekspkonf = Ekspkonf,
            Konfimport = Konfimport,
            L = L,
        };

        #region Kontrahent

        /// <summary>
        /// Only a null contractor is rejected; any non-null contractor passes with err left empty.
        /// </summary>
        public override bool SprawdzKontrahenta(Kontrahent k, out string err)
        {
            err = "";

            if (k == null)
            {
                err = $"nieokreślony kontrahent!";
                return false;
            }            

            return true;
        }

        public override bool IstniejeKontrahent(Kontrahent k, out int id, out string kod) => Enova.IstniejeKontrahent(k, out id, out kod);

        /// <summary>
        /// The out ids start at -1 and "" so every early return leaves them defined. Because
        /// &amp;&amp; short-circuits, setting KONTRAHENT_AKTUALIZUJ_DANE to "1" skips the existence
        /// check entirely and DodajKontrahenta runs even for a contractor that is already there.
        /// </summary>
        public override int EksportujKontrahenta(int id, string kod, out string ekspdetailstatusinfo, out int exxid, out string exxkod)
        {
            exxid = -1; 
            exxkod = "";
            
            L?.Debug($"  - walidacja '{kod}' ...");
            var k = DB.GetDbEntity<Kontrahent>(id, 1); 
            if (!(SprawdzKontrahenta(k, out ekspdetailstatusinfo)))
                return 3;

            if (Ekspkonf.GetParam("KONTRAHENT_AKTUALIZUJ_DANE") != "1" && IstniejeKontrahent(k, out exxid, out exxkod)) return 10;

            L?.Debug($"  - eksportowanie '{kod}' ...");           
            if (Enova.DodajKontrahenta(k, out exxid, out exxkod, out ekspdetailstatusinfo)) return 2;
            else return 3;
        }


        #endregion

        #region Towar

        /// <summary>
        /// The checks run in a fixed order, and the first one to fail sets err and returns false.
        /// The unit name and VAT name are checked for emptiness before the connector is asked
        /// whether they exist. For example, a product with a unit but no VAT gets the missing VAT
        /// message and never reaches the connector.
        /// </summary>
        public override bool SprawdzTowar(Towar t, out string err)
        {
            err = "";

            if (t == null) { err = $"nieokreślony towar!"; return false; }
            var towarGoNet = $"'{t.Skrotnazwy}' gonet://42/{t.Id}";
            if (string.IsNullOrEmpty(t.Jednostka?.Nazwa)) { err = $"brak jednostki miary dla towaru " + towarGoNet + ", uzupełnij jednostkę i ponów eksport!"; return false; }
            if (string.IsNullOrEmpty(t.VAT?.Nazwa)) { err = $"brak stawki VAT dla towaru " + towarGoNet + ", uzupełnij stawkę i ponów eksport!"; return false; }

            if (!Enova.IstniejeJednostkaMiary(t.Jednostka?.Nazwa))
            {
                err = $"nieprawidłowa jednostka miary '{t.Jednostka?.Nazwa}' dla towaru {towarGoNet}, załóż jednostkę w {SystemOut} i ponów eksport!";
                return false;
            }
            if (!Enova.IstniejeStawkaVAT(t.VAT?.Nazwa))
            {
                err = $"nieprawidłowa stawka VAT '{t.VAT?.Nazwa}' dla towaru {towarGoNet}, załóż stawkę w {SystemOut} i ponów eksport!";
                return false;
            }

            return true;
        }
        
        /// <summary>
        /// A product is first looked up by Skrotnazwy. Only when that lookup gives 0 or less is
        /// Idout from a saved mapping used. A mapping counts only if it matches both IdSystemOut
        /// and the source version in Ekspkonf.
        /// </summary>
        public override bool IstniejeTowar(Towar t, out int id, out string kod)
        {
            kod = "";
            id = Enova.GetIdTowaru(t.Skrotnazwy);
            if (id <= 0 && t.Impeksp?.Length > 0)
            { 
                // Only the saved mapping for this target system and source version is used.
                var imp = Array.Find(t.Impeksp, i => i.Idsystemout == IdSystemOut && i.Wersjazrodla == Ekspkonf.Wersjazrodla);                
                // With no matching mapping, imp is null and id falls to -1, so the method reports
                // that the product does not exist.
                id = imp?.Idout.ToIntDef(-1) ?? -1;
            }
            // Any id of 0 or more counts as found, and the code is then fetched from the external
            // system by that id.
            if (id >= 0) { kod = Enova.GetKodTowaru(id); return true; }
            else return false;
        }

        /// <summary>
        /// Follows the same flow as EksportujKontrahenta; setting TOWARY_AKTUALIZUJ_DANE to "1"
        /// skips the existence check and sends the product again.
        /// </summary>
        public override int EksportujTowar(int id, string kod, out string ekspdetailstatusinfo, out int exxid, out string exxkod)
        {
            exxid = -1;
            exxkod = "";
            
            L?.Debug($"  - walidacja '{kod}' ...");
            var t = DB.GetDbEntity<Towar>(id, 2);
            if (!(SprawdzTowar(t, out ekspdetailstatusinfo)))
                return 3;

            if (Ekspkonf.GetParam("TOWARY_AKTUALIZUJ_DANE") != "1" && IstniejeTowar(t, out exxid, out exxkod)) return 10;

            L?.Debug($"  - eksportowanie  '{kod}' ...");
            if (Enova.DodajTowar(t, out exxid, out exxkod, out ekspdetailstatusinfo)) return 2;
            else return 3;
        }


        #endregion

        #region Zamówienie, Oferta

        /// <summary>
        /// The recipient is validated separately only when its Id differs from the buyer's. Lines
        /// are checked after the warehouse and after confirming there is at least one line.
        /// </summary>
        public override bool SprawdzZamowienie(Zamhead z, out string err)
        {
            err = "";

            if (z == null) { err = $"nieokreślone zamówienie!"; return false; }

            if (!(SprawdzKontrahenta(z.Kontrahent, out err)))
                return false;

            if (z.Kontrahent.Id != z.Odbiorca.Id && !(SprawdzKontrahenta(z.Odbiorca, out err)))
                return false;

            if (string.IsNullOrWhiteSpace(z.Magazyn?.Infostring)) { err = $"nieokreśolny magazyn lub kod magazynu!"; return false; }

            if (!(Enova.IstniejeMagazyn(z.Magazyn?.Infostring)))
            {
                err = $"magazyn {z.Magazyn?.Infostring} nie istnieje w {SystemOut}!";
                return false;
            }

            if (z.Pozycje == null || z.Pozycje.Length < 1) { err = $"zamówienie nie ma pozycji!"; return false; }

            foreach (var pozycja in z.Pozycje)
            {
                if (!SprawdzTowar(pozycja.Towar, out err)) return false;

                // Each line carries its own unit and VAT, which may differ from the product's own,
                // so both are checked again against the external system.
                if (!Enova.IstniejeJednostkaMiary(pozycja.Jednostka?.Nazwa))
                {
                    err = $"nieprawidłowa jednostka miary '{pozycja.Jednostka?.Nazwa}' dla pozycji o Lp={pozycja.Lp}, załóż jednostkę w {SystemOut} i ponów eksport!";
                    return false;
                }
                if (!Enova.IstniejeStawkaVAT(pozycja.VAT?.Nazwa))
                {
                    err = $"nieprawidłowa stawka VAT '{pozycja.VAT?.Nazwa}' dla pozycji o Lp={pozycja.Lp}, załóż stawkę w {SystemOut} i ponów eksport!";
                    return false;
                }
            }

            return true;
        }


        /// <summary>
        /// An order is never reported as existing, so EksportujZamowienie cannot return 10 through
        /// this check.
        /// </summary>
        public override bool IstniejeZamowienie(Zamhead z, out int id, out string kod)
        {
            id = -1;
            kod = "";
            return false;
        }

        /// <summary>
        /// After validation, the buyer, the recipient and every product must exist in the external
        /// system. Missing ones are added only when ZAMHEAD_DODAJ_KONTRAHENTA or
        /// ZAMHEAD_DODAJ_TOWAR is "1"; otherwise the method stops with 3. The order itself is sent
        /// last.
        /// </summary>
        public override int EksportujZamowienie(int id, string kod, out string ekspdetailstatusinfo, out int exxid, out string exxkod)
        {
            exxkod = "";
            exxid = -1;
            ekspdetailstatusinfo = "";

            var z = DB.GetDbEntity<Zamhead>(id, 3);
            if (!(SprawdzZamowienie(z, out ekspdetailstatusinfo)))
                return 3;

            if (IstniejeZamowienie(z, out exxid, out exxkod)) return 10;

            if (!IstniejeKontrahent(z.Kontrahent, out int kontrahentId, out string kontrahentKod))
            {
                if (Ekspkonf.GetParam("ZAMHEAD_DODAJ_KONTRAHENTA") == "1")
                {
                    if (!Enova.DodajKontrahenta(z.Kontrahent, out kontrahentId, out kontrahentKod, out ekspdetailstatusinfo))
                    {
                        // += appends to any text DodajKontrahenta already wrote into
                        // ekspdetailstatusinfo, so the connector's own message comes first.
                        ekspdetailstatusinfo += $"Kontrahent o akronimie '{z.Kontrahent.Skrotnazwy}' nie istnieje i nie udało się go dodać (dodaj kontrahenta aby wyeksportować ofertę / zamówienie)!";
                        L?.Debug(ekspdetailstatusinfo);
                        return 3;
                    }
                }
                else
                {
                    ekspdetailstatusinfo += $"Kontrahent o akronimie '{z.Kontrahent.Skrotnazwy}' nie istnieje (dodaj kontrahenta aby wyeksportować ofertę / zamówienie)!";
                    L?.Debug(ekspdetailstatusinfo);
                    return 3;
                }
            }

            // The recipient is checked even when it is the same contractor as the buyer. The ids
            // and codes returned here are not used further.
            if (!IstniejeKontrahent(z.Odbiorca, out kontrahentId, out kontrahentKod))
            {
                if (Ekspkonf.GetParam("ZAMHEAD_DODAJ_KONTRAHENTA") == "1")
                {
                    if (!Enova.DodajKontrahenta(z.Odbiorca, out kontrahentId, out kontrahentKod, out ekspdetailstatusinfo))
                    {
                        ekspdetailstatusinfo += $"Kontrahent o akronimie '{z.Odbiorca.Skrotnazwy}' nie istnieje i nie udało się go dodać (dodaj kontrahenta aby wyeksportować ofertę / zamówienie)!";
                        L?.Debug(ekspdetailstatusinfo);
                        return 3;
                    }
                }
                else
                {
                    ekspdetailstatusinfo += $"Kontrahent o akronimie '{z.Odbiorca.Skrotnazwy}' nie istnieje (dodaj kontrahenta aby wyeksportować ofertę / zamówienie)!";
                    L?.Debug(ekspdetailstatusinfo);
                    return 3;
                }
            }

            // The loop stops at the first product that is missing and cannot be added.
            foreach (var pzd in z.Pozycje)
            {
                if (!IstniejeTowar(pzd.Towar, out int towarId, out string towarKod))
                {
                    if (Ekspkonf.GetParam("ZAMHEAD_DODAJ_TOWAR") == "1")
                    {
                        if (!Enova.DodajTowar(pzd.Towar, out towarId, out towarKod, out ekspdetailstatusinfo))
                        {
                            ekspdetailstatusinfo += $"Towar o kodzie '{pzd.Towar.Skrotnazwy}' nie istnieje i nie udało się go dodać (dodaj towar aby wyeksportować ofertę / zamówienie)!";
                            L?.Debug(ekspdetailstatusinfo);
                            return 3;
                        }
                    }
                    else
                    {
                        ekspdetailstatusinfo += $"Towar o kodzie '{pzd.Towar.Skrotnazwy}' nie istnieje (dodaj towar aby wyeksportować ofertę / zamówienie)!";
                        L?.Debug(ekspdetailstatusinfo);
                        return 3;
                    }
                    
                }
                else
                    pzd.Towar.Skrotnazwy = towarKod;
            }

            L?.Debug($"  - eksportowanie  '{kod}' ...");
            if (Enova.DodajZamowienie(z, out exxid, out exxkod, out ekspdetailstatusinfo)) return 2;
            else return 3;
        }

        #endregion

        #region Faktura sprzedaży

        /// <summary>
        /// Only an invoice with Idtypu 2 that is not a correction and has no Idrodzaj set passes.
        /// It must also already exist in the external system under its number, with the id stored
        /// for Konfimport's program type and source version equal to the id found there.
        /// </summary>
        public override bool SprawdzFakture(Fakhead f, out string err)
        {
            err = "";

            if (f == null)
            {
                err = $"nieokreślona faktura!";
                return false;
            }

            if (f.Idtypu != 2)
            {
                err = "pobieranie możliwe jest tylko dla faktur sprzedażowych!";
                return false;
            }

            if (f.Idkorygowanej > 0)
            {
                err = "pobieranie możliwe jest tylko dla faktur (nie dla korekt)!";
                return false;
            }

            if (f.Idrodzaj > 0)
            {
                err = "pobieranie możliwe jest tylko dla zwykłych faktur (nie dla zaliczkowych i proform)!";
                return false;
            }

            if (IstniejeFaktura(f, out int id))
            {
                if (f.IdOut(Konfimport.Typprogramu, Konfimport.Wersjazrodla) != id)
                {
                    err = "id faktury w GoNet różni się od id faktury w systemie zewnętrznym!";
                    return false;
                }
            }
            else
            {
                err = "nie znaleziono dokumentu " + f.Numer_str + " w systemie FK!";
                return false;
            }

            return true;
        }

        public override bool IstniejeFaktura(Fakhead f, out int id)
        {
            // Unlike IstniejeTowar, an id of 0 means not found here.
            id = Enova.GetIdFaktury(f.Numer_str);
            return id > 0;
        }

        /// <summary>
        /// Export parameters are checked before the invoice is loaded. The result is only ever 2 or
        /// 3.
        /// </summary>
        public override int PobierzFakture(int id, string kod, out string ekspdetailstatusinfo)
        {
            if (!SprawdzParametryEksportu(out ekspdetailstatusinfo))
                return 3;

            L?.Debug($"  - walidacja '{kod}' ...");
            var f = DB.GetDbEntity<Fakhead>(id, 1);
            if (!(SprawdzFakture(f, out ekspdetailstatusinfo)))
                return 3;

            L?.Debug($"  - pobieranie  '{kod}' ...");
            if (Enova.PobierzFakture(f, out ekspdetailstatusinfo)) return 2;
            else return 3;
        }

        #endregion

        #region EksportParams

        /// <summary>
        /// sprawdza, czy można wykonać eksport i połączenia
        /// </summary>
        public bool SprawdzParametryEksportu(out string err)
        {
            // Sets no error and returns true unconditionally, so the check in PobierzFakture never
            // stops an invoice.
            err = "";

            return true;
        }

        #endregion
    }
}
