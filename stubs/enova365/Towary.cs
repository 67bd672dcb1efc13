// Stand-in for the enova365 API (Soneta.Towary, Soneta.Core, Soneta.Magazyny): products with their
// prices and kit elements, units, price definitions, VAT rates and warehouses.
using System;
using System.Collections.Generic;
using System.Linq;
using Soneta.Business;
using Soneta.Core;
using Soneta.Types;

namespace Soneta.Towary
{
    /// <summary>
    /// Row classes for products, their units, price definitions, kit elements, VAT rates and
    /// warehouses, each table reached through a module object that GetInstance asks session.Module
    /// for. CenyTowaru looks for a product's price in one definition among the session's Cena
    /// children and adds an empty one when none matches.
    /// </summary>
    public class TowaryModule
    {
        TowaryModule(Session session)
        {
            Towary = new TableWgKodu<Towar>(session);
            Jednostki = new TableWgKodu<JednostkaMiary>(session);
            DefinicjeCen = new Table<DefinicjaCeny>(session);
            ElemKompletow = new Table<ElementKompletu>(session);
        }

        public static TowaryModule GetInstance(Session session) => session.Module(() => new TowaryModule(session));
        public TableWgKodu<Towar> Towary { get; }
        public TableWgKodu<JednostkaMiary> Jednostki { get; }
        public Table<DefinicjaCeny> DefinicjeCen { get; }
        public Table<ElementKompletu> ElemKompletow { get; }
    }

    /// <summary>An amount of something in a unit given by its code.</summary>
    public readonly struct Quantity
    {
        public Quantity(double value) : this(value, null) { }
        public Quantity(double value, string unit)
        {
            Value = value;
            Symbol = unit;
        }
        public double Value { get; }
        public string Symbol { get; }
        public override string ToString() => (Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " " + Symbol).Trim();
    }

    public enum TypTowaru { Towar, Usługa, Komplet }

    [DbTable("Jednostki")]
    public class JednostkaMiary : Row
    {
        public string Kod { get; private set; }
        public string Nazwa { get; private set; }
        public bool Blokada { get; private set; }
    }

    [DbTable("DefinicjeCen")]
    public class DefinicjaCeny : Row
    {
        public string Nazwa { get; private set; }
    }

    public interface ICena
    {
        DoubleCy Netto { get; set; }
    }

    /// <summary>The price of a product in one price definition.</summary>
    [DbTable("Ceny")]
    internal sealed class Cena : Row, ICena
    {
        public Towar Towar { get; set; }
        public DefinicjaCeny Definicja { get; set; }
        public DoubleCy Netto { get; set; }
    }

    /// <summary>Dimensions, kept in the product's columns wymiary_...</summary>
    public class Wymiary : Record
    {
        public Quantity Dlugosc { get; set; }
        public Quantity Szerokosc { get; set; }
        public Quantity Wysokosc { get; set; }
        public bool IsReadOnly() => false;
    }

    public class CenyTowaru
    {
        readonly Towar towar;
        internal CenyTowaru(Towar towar) => this.towar = towar;

        /// <summary>The product's price in the definition; a new one when it has none yet; null for no definition.</summary>
        public ICena this[DefinicjaCeny definicja]
        {
            get
            {
                if (definicja == null) return null;
                Session s = towar.Session ?? throw new InvalidOperationException("Towar nie należy do żadnej tabeli.");
                Cena c = s.Children<Cena>(towar, "towar").FirstOrDefault(x => x.Definicja == definicja);
                if (c == null) s.Add(c = new Cena { Towar = towar, Definicja = definicja });
                return c;
            }
        }
    }

    [DbTable("Towary")]
    public class Towar : Row
    {
        public Towar() => Ceny = new CenyTowaru(this);

        public string Kod { get; set; }
        public string Nazwa { get; set; }
        public string NumerKatalogowy { get; set; }
        public string SWW { get; set; }
        public string EAN { get; set; }
        public Quantity MasaBrutto { get; set; }
        public Wymiary Wymiary { get; } = new Wymiary();
        public string Opis { get; set; }
        public TypTowaru Typ { get; set; }
        public JednostkaMiary Jednostka { get; set; }
        public DefinicjaStawkiVat DefinicjaStawki { get; set; }
        public CenyTowaru Ceny { get; }
        public IEnumerable<ElementKompletu> ElementyKompletu => Session.Children<ElementKompletu>(this, "komplet");

        public bool IsReadOnlyKod() => false;
        public bool IsReadOnlyNazwa() => false;
        public bool IsReadOnlyMasaBrutto() => false;
        public bool IsReadOnlyTyp() => false;
        public bool IsReadOnlyJednostka() => false;
    }

    /// <summary>A product in a kit, with its quantity.</summary>
    [DbTable("ElemKompletow")]
    public class ElementKompletu : Row
    {
        ElementKompletu() { }
        public ElementKompletu(Towar komplet) => Komplet = komplet;
        public Towar Komplet { get; private set; }
        public Towar Towar { get; set; }
        public Quantity Ilosc { get; set; }
    }
}

namespace Soneta.Core
{
    public class CoreModule
    {
        CoreModule(Session session) => DefStawekVat = new TableWgKodu<DefinicjaStawkiVat>(session);
        public static CoreModule GetInstance(Session session) => session.Module(() => new CoreModule(session));
        public TableWgKodu<DefinicjaStawkiVat> DefStawekVat { get; }
    }

    [DbTable("DefStawekVat")]
    public class DefinicjaStawkiVat : Row
    {
        public string Kod { get; private set; }
        public string Nazwa { get; private set; }
        public Percent Stawka { get; private set; }
        public bool Zablokowane { get; private set; }
    }
}

namespace Soneta.Magazyny
{
    public class MagazynyModule
    {
        MagazynyModule(Session session) => Magazyny = new MagazynyTable(session);
        public static MagazynyModule GetInstance(Session session) => session.Module(() => new MagazynyModule(session));
        public MagazynyTable Magazyny { get; }
    }

    public class MagazynyTable : Table<MagazynTowarowy>
    {
        internal MagazynyTable(Session session) : base(session) { }
        public Key<MagazynTowarowy> WgSymbol => Key("symbol");

        /// <summary>The company's own warehouse.</summary>
        public MagazynTowarowy Firma => Session.Find<MagazynTowarowy>("firmowy", 1);
    }

    [DbTable("Magazyny")]
    public class MagazynTowarowy : Row
    {
        public string Symbol { get; private set; }
        public string Nazwa { get; private set; }
        public bool Firmowy { get; private set; }
    }
}
