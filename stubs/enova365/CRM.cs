// Stand-in for the enova365 API (Soneta.CRM): customers, kept in the table Kontrahenci.
using System.Linq;
using Soneta.Business;
using Soneta.Kasa;
using Soneta.Types;

namespace Soneta.CRM
{
    public class CRMModule
    {
        CRMModule(Session session) => Kontrahenci = new TableWgKodu<Kontrahent>(session);
        public static CRMModule GetInstance(Session session) => session.Module(() => new CRMModule(session));
        public TableWgKodu<Kontrahent> Kontrahenci { get; }
    }

    /// <summary>Regions in the order of their numbers (0: none).</summary>
    public enum Wojewodztwa
    {
        Nieokreślone, Dolnośląskie, KujawskoPomorskie, Lubelskie, Lubuskie, Łódzkie, Małopolskie, Mazowieckie,
        Opolskie, Podkarpackie, Podlaskie, Pomorskie, Śląskie, Świętokrzyskie, WarmińskoMazurskie, Wielkopolskie,
        Zachodniopomorskie
    }

    public enum StatusPodmiotu { PodmiotGospodarczy, Finalny }

    public enum TypLimituKredytowego { Brak, OkreślonaWWalucie }

    /// <summary>An address, kept in the customer's columns adres_... or adresdokorespondencji_...</summary>
    public class Adres : Record
    {
        public string Ulica { get; set; }
        public string NrDomu { get; set; }
        public string NrLokalu { get; set; }
        public int KodPocztowy { get; set; }
        public string ZagranicznyKodPocztowy { get; set; }
        public string Miejscowosc { get; set; }
        public Wojewodztwa Wojewodztwo { get; set; }
        public string Kraj { get; set; }
        public string Telefon { get; set; }
        public string Faks { get; set; }
        public bool IsReadOnly() => false;
    }

    /// <summary>Contact data, kept in the customer's columns kontakt_...</summary>
    public class Kontakt : Record
    {
        public string WWW { get; set; }
        public string TelefonKomorkowy { get; set; }
        public string EMAIL { get; set; }
        public bool IsReadOnly() => false;
    }

    /// <summary>A web address of a customer.</summary>
    public class AdresWWW
    {
        internal AdresWWW(string adres) => Adres = adres;
        public string Adres { get; }
    }

    public class AdresyWWWKontrahenta
    {
        readonly Kontrahent kontrahent;
        internal AdresyWWWKontrahenta(Kontrahent kontrahent) => this.kontrahent = kontrahent;

        /// <summary>The customer's web address (as a link, with "http://" when it has no scheme).</summary>
        public View<AdresWWW> CreateView() => new View<AdresWWW>(() =>
            string.IsNullOrWhiteSpace(kontrahent.Kontakt.WWW) ? Enumerable.Empty<AdresWWW>()
            : new[] { new AdresWWW(kontrahent.Kontakt.WWW.StartsWith("http") ? kontrahent.Kontakt.WWW : "http://" + kontrahent.Kontakt.WWW) });
    }

    [DbTable("Kontrahenci")]
    public class Kontrahent : Row
    {
        public Kontrahent() => AdresyWWW = new AdresyWWWKontrahenta(this);

        public string Kod { get; set; }
        public string Nazwa { get; set; }
        public string NIP { get; set; }
        public string EuVAT { get; set; }
        public string REGON { get; set; }
        public string KRS { get; set; }
        public Adres Adres { get; } = new Adres();
        public Adres AdresDoKorespondencji { get; } = new Adres();
        public Kontakt Kontakt { get; } = new Kontakt();
        public AdresyWWWKontrahenta AdresyWWW { get; }
        public bool Blokada { get; set; }
        public string Uwagi { get; set; }
        public string KomunikatCRM { get; set; }
        public StatusPodmiotu StatusPodmiotu { get; set; }
        public TypLimituKredytowego TypLimituKredytowego { get; set; }
        public Currency LimitKredytu { get; set; }
        public SposobZaplaty SposobZaplaty { get; set; }
        public int Termin { get; set; }
        public Percent RabatTowaru { get; set; }
        public Soneta.Towary.DefinicjaCeny CenaTowaru { get; set; }

        public bool IsReadOnlyKod() => false;
        public bool IsReadOnlyNazwaFormatowana() => false;
        public bool IsReadOnlyNIP() => false;
        public bool IsReadOnlyEuVAT() => false;
        public bool IsReadOnlyBlokada() => false;
        public bool IsReadOnlyTypLimituKredytowego() => false;
        public bool IsReadOnlyLimitKredytu() => false;
        public bool IsReadOnlySposobZaplaty() => false;
        public bool IsReadOnlyTermin() => false;
        public bool IsReadOnlyRabatTowaru() => false;
        public bool IsReadOnlyCenaTowaru() => false;
    }
}
