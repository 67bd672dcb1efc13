/*
 * Defines the row types that OdbcDB.GetDbEntity fills. A plain property takes the column of the
 * same name, a Ref property loads one linked row through the id in the named column, and a Sub
 * property loads the child rows that point back at this row's id. The depth passed to GetDbEntity
 * limits how far links are followed, so an unloaded Ref stays null and an unloaded Sub holds an
 * empty array. Impeksp rows link records to ids in the external system, Towar and Fakhead read
 * those ids back, and Ekspkonf and Konfimport carry the export and import settings.
 */
using System;
using System.Linq;
using GoNetCommon.Consts;
using GoNetCommon.DB;

// Wiersze bazy GoNet: klasa = tabela o nazwie klasy małymi literami, właściwość = kolumna o tej samej nazwie.
namespace GoNetCommon.Entities
{
    /// <summary>
    /// Lookup rows reached only through Ref properties; Load fills just the listed column and
    /// ignores the rest of the table.
    /// </summary>
    public class Miasto { public string Nazwa { get; set; } }
    public class Wojewodztwo { public string Nazwa { get; set; } }
    public class Kraj { public string Nazwa { get; set; } }
    public class Jednostka { public string Nazwa { get; set; } }
    public class Vat { public string Nazwa { get; set; } }
    public class Waluta { public string Kod { get; set; } }
    public class Magazyn { public string Infostring { get; set; } }

    /// <summary>Powiązanie rekordu GoNet z rekordem systemu zewnętrznego.</summary>
    public class Impeksp
    {
        /// <summary>
        /// Holds an ExpObiekty value; a Sub attribute with an obiekt filter selects links on this
        /// column.
        /// </summary>
        public int Obiekt { get; set; }
        public int Idrekordu { get; set; }
        public int Idsystemout { get; set; }
        public int Wersjazrodla { get; set; }
        /// <summary>
        /// Text column; Eksportuj writes the exported id as a decimal string, and the readers parse
        /// it with ToIntDef.
        /// </summary>
        public string Idout { get; set; }
    }

    public class Kontrahent
    {
        public int Id { get; set; }
        public string Skrotnazwy { get; set; }
        public string Pelnanazwa { get; set; }
        public string Nip { get; set; }
        public string Regon { get; set; }
        public string Krs { get; set; }
        public string Adres { get; set; }
        public string Adresdom { get; set; }
        public string Adresmieszkanie { get; set; }
        public string Kodpocztowy { get; set; }
        /// <summary>
        /// Filled only when the row is loaded with depth above zero and idmiasta is not null;
        /// otherwise it stays null.
        /// </summary>
        [Ref("idmiasta")] public Miasto Miasto { get; set; }
        [Ref("idwojewodztwa")] public Wojewodztwo Wojewodztwo { get; set; }
        [Ref("idkraju")] public Kraj Kraj { get; set; }
        public string Adreskor { get; set; }
        public string Adresdomkor { get; set; }
        public string Adresmieszkaniekor { get; set; }
        public string Kodpocztowykor { get; set; }
        [Ref("idmiastakor")] public Miasto Miastokor { get; set; }
        [Ref("idwojewodztwakor")] public Wojewodztwo Wojewodztwokor { get; set; }
        [Ref("idkrajukor")] public Kraj Krajkor { get; set; }
        public string Telefon1 { get; set; }
        public string Fax { get; set; }
        public string Telefonkomorkowy { get; set; }
        public string Email { get; set; }
        public string Www { get; set; }
        public int Usuniety { get; set; }
        public int Arc { get; set; }
        public string Uwagi { get; set; }
        public string Informacja { get; set; }
        public int Firma { get; set; }
        public decimal Limitwartosc { get; set; }
        public int Idformyplatnosci { get; set; }
        public int Terminplatnosci { get; set; }
        public double Rabatproc { get; set; }
        public int Grupacenowa { get; set; }
    }

    public class Towar
    {
        public int Id { get; set; }
        public string Skrotnazwy { get; set; }
        public string Nazwa { get; set; }
        public string Kodtowaru { get; set; }
        public string Sww { get; set; }
        public string Kod { get; set; }
        public double Masa { get; set; }
        public double Dlugosc { get; set; }
        public double Szerokosc { get; set; }
        public double Wysokosc { get; set; }
        public string Modyfikator { get; set; }
        public int Idrodzaj { get; set; }
        [Ref("idjednostki")] public Jednostka Jednostka { get; set; }
        [Ref("idvat")] public Vat VAT { get; set; }
        public double Cena0 { get; set; }
        public double Cena1 { get; set; }
        public double Cena2 { get; set; }
        public double Cena3 { get; set; }
        public double Cena4 { get; set; }
        [Ref("idwaluty4")] public Waluta Waluta4 { get; set; }
        /// <summary>
        /// Needs a load depth of at least 2 to fill each element's Towar, because child rows are
        /// loaded with one less depth than the product.
        /// </summary>
        [Sub("idtowaru")] public Towarpowiazany[] TowaryPowiazane { get; set; }
        [Sub("idrekordu", (int)ExpObiekty.Towar)] public Impeksp[] Impeksp { get; set; }

        /// <summary>Id w systemie zewnętrznym (tylko > 0) z powiązań o danym obiekcie i wersji źródła.</summary>
        public int[] Idout(int obiekt, int wersjazrodla) => (Impeksp ?? []).Where(i => i.Obiekt == obiekt && i.Wersjazrodla == wersjazrodla)
            .Select(i => i.Idout.ToIntDef()).Where(i => i > 0).ToArray();
    }

    /// <summary>Element kompletu: towar i jego ilość.</summary>
    public class Towarpowiazany
    {
        [Ref("idtowarupowiazanego")] public Towar Towar { get; set; }
        public double Ilosc { get; set; }
    }

    public class Zamhead
    {
        private Kontrahent odbiorca;
        public int Id { get; set; }
        public string Numerstr { get; set; }
        public string Numerobcy { get; set; }
        public string Uwagi { get; set; }
        public int Idkontrahenta { get; set; }
        /// <summary>
        /// Idkontrahenta has no attribute and is filled from its column directly, while this
        /// property loads the whole row through the same column.
        /// </summary>
        [Ref("idkontrahenta")] public Kontrahent Kontrahent { get; set; }
        public int Idodbiorcyfpp { get; set; }
        /// <summary>Odbiorca, a gdy idodbiorcyfpp nie wskazuje wiersza: nabywca.</summary>
        [Ref("idodbiorcyfpp")] public Kontrahent Odbiorca { get => odbiorca ?? Kontrahent; set => odbiorca = value; }
        [Ref("idmagazynu")] public Magazyn Magazyn { get; set; }
        [Ref("idwaluty")] public Waluta Waluta { get; set; }
        public DateTime Dataprzyjecia { get; set; }
        public DateTime Terminrealizacji { get; set; }
        public int Idtransportu { get; set; }
        public int Idformyplatnosci { get; set; }
        public int Terminplatnosci { get; set; }
        /// <summary>
        /// Lines of the order whose idzamhead equals this order's id, in id order.
        /// </summary>
        [Sub("idzamhead")] public Zamdetail[] Pozycje { get; set; }
    }

    public class Zamdetail
    {
        public int Lp { get; set; }
        [Ref("idtowaru")] public Towar Towar { get; set; }
        [Ref("idjednostki")] public Jednostka Jednostka { get; set; }
        [Ref("idvat")] public Vat VAT { get; set; }
        public string Nazwa { get; set; }
        public string Modyfikator { get; set; }
        public double Ilosc { get; set; }
        public double Cenawaldok { get; set; }
        public double Rabatproc { get; set; }
    }

    public class Fakhead
    {
        public int Id { get; set; }
        /// <summary>
        /// The underscore is part of the name, so the property matches a column numer_str.
        /// </summary>
        public string Numer_str { get; set; }
        public int Idtypu { get; set; }
        public int Idkorygowanej { get; set; }
        public int Idrodzaj { get; set; }
        [Sub("idrekordu", (int)ExpObiekty.Faktura)] public Impeksp[] Impeksp { get; set; }

        /// <summary>Id faktury w systemie typprogramu dla wersji źródła, -1 gdy brak powiązania.</summary>
        public int IdOut(int typprogramu, int wersjazrodla) =>
            Array.Find(Impeksp ?? [], i => i.Idsystemout == typprogramu && i.Wersjazrodla == wersjazrodla)?.Idout.ToIntDef(-1) ?? -1;
    }

    public class Ekspkonfparam
    {
        public string Nazwa { get; set; }
        public string Wartosc { get; set; }
    }

    /// <summary>Konfiguracja eksportu do systemu zewnętrznego z parametrami (ekspkonfparam).</summary>
    public class Ekspkonf
    {
        public int Id { get; set; }
        public int Idsystemout { get; set; }
        public string Serwer { get; set; }
        public string Login { get; set; }
        public string Haslo { get; set; }
        public string Sciezka { get; set; }
        public int Wersjazrodla { get; set; }
        /// <summary>
        /// Filled only when the configuration is loaded with depth 1 or more, as Execute does;
        /// otherwise GetParam sees no parameters.
        /// </summary>
        [Sub("idekspkonf")] public Ekspkonfparam[] Parametry { get; set; }

        public string GetParam(string name) => GetParam(name, "");
        /// <summary>
        /// Names must match exactly, case included, and the first of several equal names wins; a
        /// missing parameter or a null Wartosc gives def.
        /// </summary>
        public string GetParam(string name, string def) => Array.Find(Parametry ?? [], p => p.Nazwa == name)?.Wartosc ?? def;
    }

    /// <summary>Konfiguracja importu (dostęp ODBC do bazy systemu zewnętrznego i cenniki).</summary>
    public class Konfimport
    {
        public int Id { get; set; }
        public int Idsystemout { get; set; }
        public string Serwer { get; set; }
        public string Login { get; set; }
        public string Haslo { get; set; }
        public string Sciezka { get; set; }
        public int Typprogramu { get; set; }
        public int Wersjazrodla { get; set; }
        /// <summary>
        /// These are private, but Load reads non-public properties too, so they take their values
        /// from the columns of the same names and are exposed only through the methods below.
        /// </summary>
        private int idcennikadetal { get; set; }
        private int idcennikaa { get; set; }
        private int idcennikab { get; set; }
        private int idcennikac { get; set; }
        private int idcennikad { get; set; }
        private int idcennikazakup { get; set; }
        private int opistowarudo { get; set; }

        public int IdCennikaDetal() => idcennikadetal;
        public int IdCennikaA() => idcennikaa;
        public int IdCennikaB() => idcennikab;
        public int IdCennikaC() => idcennikac;
        public int IdCennikaD() => idcennikad;
        public int IdCennikaZakup() => idcennikazakup;
        public int OpisTowaruDo() => opistowarudo;
    }
}
