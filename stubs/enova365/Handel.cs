// Stand-in for the enova365 API (Soneta.Handel, Soneta.Kasa, Soneta.Waluty): trade documents with
// their lines and payments, payment methods, and currency rates (table Waluty, PLN per unit).
using System;
using System.Collections.Generic;
using System.Linq;
using Soneta.Business;
using Soneta.Core;
using Soneta.CRM;
using Soneta.Handel;
using Soneta.Kasa;
using Soneta.Magazyny;
using Soneta.Towary;
using Soneta.Types;
using Soneta.Waluty;

namespace Soneta.Handel
{
    public class HandelModule
    {
        HandelModule(Session session)
        {
            DokHandlowe = new DokHandloweTable(session);
            PozycjeDokHan = new Table<PozycjaDokHandlowego>(session);
            DefDokHandlowych = new DefDokHandlowychTable(session);
        }

        public static HandelModule GetInstance(Session session) => session.Module(() => new HandelModule(session));
        public DokHandloweTable DokHandlowe { get; }
        public Table<PozycjaDokHandlowego> PozycjeDokHan { get; }
        public DefDokHandlowychTable DefDokHandlowych { get; }
    }

    public class DokHandloweTable : Table<DokumentHandlowy>
    {
        internal DokHandloweTable(Session session) : base(session) { }
        public Key<DokumentHandlowy> NumerWgNumeruDokumentu => Key("numerpelny");
    }

    public class DefDokHandlowychTable : Table<DefDokHandlowego>
    {
        internal DefDokHandlowychTable(Session session) : base(session) { }
        public Key<DefDokHandlowego> WgSymbolu => Key("symbol");

        /// <summary>The definition of customer orders.</summary>
        public DefDokHandlowego ZamówienieOdbiorcy => Session.Find<DefDokHandlowego>("zamowienieodbiorcy", 1);
    }

    [DbTable("DefDokHandlowych")]
    public class DefDokHandlowego : Row
    {
        public string Symbol { get; private set; }
        public string Nazwa { get; private set; }
        public bool CenaWartosc0 { get; private set; }
        public KierunekPlatnosci KierunekPlatnosci { get; private set; }
        public bool ZamowienieOdbiorcy { get; private set; }
    }

    public enum StanDokumentuHandlowego { Bufor, Zatwierdzony }

    public class Dostawa : Record
    {
        public string Sposob { get; set; }
        public Date Termin { get; set; }
    }

    public class Obcy : Record
    {
        public string Numer { get; set; }
    }

    /// <summary>The document's number: "symbol/number/year", given when the document is first saved.</summary>
    public class NumerDokumentu : Record
    {
        [Col(Name = "numerpelny")] public string NumerPelny { get; private set; }
        public int Kolejny { get; private set; }
        public int Rok { get; private set; }

        internal void Set(string symbol, int kolejny, int rok)
        {
            Kolejny = kolejny;
            Rok = rok;
            NumerPelny = $"{symbol}/{kolejny}/{rok}";
        }
    }

    public class PlatnosciDokumentu
    {
        readonly DokumentHandlowy dokument;
        internal PlatnosciDokumentu(DokumentHandlowy dokument) => this.dokument = dokument;

        /// <summary>The document's first payment, or null.</summary>
        public Naleznosc GetNext() => dokument.Session?.Children<Naleznosc>(dokument, "dokument").FirstOrDefault();
    }

    [DbTable("DokHandlowe")]
    public class DokumentHandlowy : Row
    {
        public DokumentHandlowy() => Platnosci = new PlatnosciDokumentu(this);

        public DefDokHandlowego Definicja { get; set; }
        public MagazynTowarowy Magazyn { get; set; }
        public Kontrahent Kontrahent { get; set; }
        public Kontrahent Odbiorca { get; set; }
        public Date Data { get; set; }
        public Date DataOtrzymania { get; set; }
        public Dostawa Dostawa { get; } = new Dostawa();
        public string Opis { get; set; }
        public Obcy Obcy { get; } = new Obcy();
        public DoubleCy BruttoCy { get; set; }
        public string KursWartościInfo { get; private set; }
        public StanDokumentuHandlowego Stan { get; set; }
        public NumerDokumentu Numer { get; } = new NumerDokumentu();
        public PlatnosciDokumentu Platnosci { get; }

        public bool IsReadOnlyBruttoCy() => false;

        Session Sesja => Session ?? throw new InvalidOperationException("Dokument nie należy do żadnej tabeli.");

        internal List<PozycjaDokHandlowego> Pozycje() =>
            Session == null ? new List<PozycjaDokHandlowego>() : Session.Children<PozycjaDokHandlowego>(this, "dokument").OrderBy(p => p.Lp).ToList();

        /// <summary>The value converted to the currency at the rates of table Waluty.</summary>
        public DoubleCy PrzeliczWgKursu(DoubleCy wartosc, string symbol)
        {
            WalutyModule wm = WalutyModule.GetInstance(Sesja);
            symbol = string.IsNullOrEmpty(symbol) ? "PLN" : symbol;
            double kurs = wm.Kurs(symbol);
            KursWartościInfo = FormattableString.Invariant($"1 {symbol} = {kurs:0.0000} PLN");
            return new DoubleCy(Math.Round(wm.Przelicz(wartosc.Value, wartosc.Symbol, symbol), 2, MidpointRounding.AwayFromZero), symbol);
        }

        /// <summary>The gross total from the lines, in the currency of the first line's price.</summary>
        internal override void OnEvents()
        {
            List<PozycjaDokHandlowego> pozycje = Pozycje();
            if (pozycje.Count == 0 && ID > 0) return;
            WalutyModule wm = WalutyModule.GetInstance(Sesja);
            string symbol = pozycje.Count > 0 ? pozycje[0].Cena.Symbol : BruttoCy.Symbol;
            double suma = pozycje.Sum(p => wm.Przelicz(p.WartoscBrutto, p.Cena.Symbol, symbol));
            BruttoCy = new DoubleCy(Math.Round(suma, 2, MidpointRounding.AwayFromZero), symbol);
        }

        /// <summary>The next free number of the definition in the document's year.</summary>
        internal override void BeforeInsert()
        {
            if (Definicja == null) throw new InvalidOperationException("Dokument nie ma określonej definicji.");
            if (Data.IsEmpty) Data = (Date)DateTime.Today;
            int kolejny = Convert.ToInt32(Sesja.Scalar(
                "SELECT COALESCE(MAX(numer_kolejny), 0) + 1 FROM DokHandlowe WHERE Definicja = ? AND numer_rok = ?", Definicja.ID, Data.Year));
            Numer.Set(Definicja.Symbol, kolejny, Data.Year);
        }
    }

    [DbTable("PozycjeDokHan")]
    public class PozycjaDokHandlowego : Row
    {
        PozycjaDokHandlowego() { }

        public PozycjaDokHandlowego(DokumentHandlowy dokument)
        {
            Dokument = dokument;
            Lp = dokument.Pozycje().Count + 1;
        }

        public DokumentHandlowy Dokument { get; private set; }
        public int Lp { get; private set; }
        public Towar Towar { get; set; }
        public string PełnaNazwa { get; set; }
        public Quantity Ilosc { get; set; }
        public DoubleCy Cena { get; set; }
        public Percent Rabat { get; set; }
        public DefinicjaStawkiVat DefinicjaStawki { get; set; }

        public bool IsReadOnlyPełnaNazwa() => false;
        public bool IsReadOnlyCena() => false;
        public bool IsReadOnlyRabat() => false;
        public bool IsReadOnlyDefinicjaStawki() => false;

        /// <summary>Quantity x price x (1 + discount) x (1 + VAT rate; the product's rate when the line has none).</summary>
        internal double WartoscBrutto =>
            Ilosc.Value * Cena.Value * (1 + Rabat.Value) * (1 + ((DefinicjaStawki ?? Towar?.DefinicjaStawki)?.Stawka.Value ?? 0));
    }
}

namespace Soneta.Kasa
{
    public class KasaModule
    {
        KasaModule(Session session)
        {
            SposobyZaplaty = new SposobyZaplatyTable(session);
            Platnosci = new Table<Naleznosc>(session);
        }

        public static KasaModule GetInstance(Session session) => session.Module(() => new KasaModule(session));
        public SposobyZaplatyTable FormyPlatnosci => SposobyZaplaty;
        public SposobyZaplatyTable SposobyZaplaty { get; }
        public Table<Naleznosc> Platnosci { get; }
    }

    public class SposobyZaplatyTable : Table<SposobZaplaty>
    {
        internal SposobyZaplatyTable(Session session) : base(session) { }
        public Key<SposobZaplaty> WgNazwy => Key("nazwa");
    }

    [DbTable("SposobyZaplaty")]
    public class SposobZaplaty : Row
    {
        public string Nazwa { get; private set; }
    }

    public enum KierunekPlatnosci { Brak, Przychód, Rozchód }

    /// <summary>A receivable of a document, kept in the table Platnosci with the document's ID.</summary>
    [DbTable("Platnosci")]
    public class Naleznosc : Row
    {
        Naleznosc() { }
        public Naleznosc(DokumentHandlowy dokument) => Dokument = dokument;
        public DokumentHandlowy Dokument { get; private set; }
        public int TerminDni { get; set; }
        public SposobZaplaty SposobZaplaty { get; set; }
        public DoubleCy Kwota { get; set; }
    }
}

namespace Soneta.Waluty
{
    public class WalutyModule
    {
        readonly Session session;
        readonly Dictionary<string, double> kursy = new Dictionary<string, double>();
        WalutyModule(Session session) => this.session = session;
        public static WalutyModule GetInstance(Session session) => session.Module(() => new WalutyModule(session));

        /// <summary>PLN for one unit of the currency.</summary>
        internal double Kurs(string symbol)
        {
            if (!kursy.TryGetValue(symbol, out double k))
                kursy[symbol] = k = Convert.ToDouble(session.Scalar("SELECT Kurs FROM Waluty WHERE Symbol = ?", symbol)
                                                     ?? throw new InvalidOperationException($"Nieznana waluta '{symbol}'."));
            return k;
        }

        internal double Przelicz(double wartosc, string z, string na) => z == na ? wartosc : wartosc * Kurs(z) / Kurs(na);
    }
}
