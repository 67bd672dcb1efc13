// Stand-in for the enova365 API: how rows are kept in the company's database. Each row type names
// its table; each settable property is one column (lower case, Polish letters as ASCII), a row held
// by a property is kept as that row's ID, a sub-record (Adres, Kontakt, ...) gives prefixed columns
// ("adres_ulica"), and an amount or quantity gives a second column for its symbol ("cena_symbol").
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Soneta.Tools;
using Soneta.Towary;
using Soneta.Types;

namespace Soneta.Business
{
    /// <summary>The table that keeps rows of the marked type.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    internal sealed class DbTableAttribute : Attribute
    {
        public DbTableAttribute(string name) => Name = name;
        public string Name { get; }
    }

    /// <summary>A column's own name (no prefix).</summary>
    [AttributeUsage(AttributeTargets.Property)]
    internal sealed class ColAttribute : Attribute
    {
        public string Name { get; set; }
    }

    internal sealed class Column
    {
        public string Name;
        public PropertyInfo Holder, Prop;   // Holder: the sub-record property, null for the row's own
        public bool Symbol;                 // the symbol half of a DoubleCy or Quantity
        public Type Ref;                    // the row type of a reference column
        public OdbcType DbType;

        object Target(Row r) => Holder == null ? r : Holder.GetValue(r);
        public object Value(Row r) => Prop.GetValue(Target(r));

        /// <summary>The property's value as it goes to the database.</summary>
        public object Get(Row r) => Value(r) switch
        {
            null => DBNull.Value,
            Row x => x.ID > 0 ? x.ID : DBNull.Value,
            bool b => b ? 1 : 0,
            Enum e => Convert.ToInt32(e),
            Date d => d.IsEmpty ? DBNull.Value : d.ToDateTime(),
            Currency c => c.Value,
            Percent p => p.Value,
            DoubleCy d => Symbol ? (object)d.Symbol : d.Value,
            Quantity q => Symbol ? (object)q.Symbol ?? DBNull.Value : q.Value,
            object v => v
        };

        /// <summary>Sets the property from a database value; a reference is read through the session.</summary>
        public void Set(Row r, object v, Session s)
        {
            Type t = Prop.PropertyType;
            bool none = v == null || v is DBNull;
            object x;
            if (Ref != null) x = none ? null : s.Get(Ref, Convert.ToInt32(v));
            else if (t == typeof(DoubleCy))
            {
                var d = (DoubleCy)Value(r);
                x = Symbol ? new DoubleCy(d.Value, none ? null : (string)v) : new DoubleCy(none ? 0 : Convert.ToDouble(v), d.Symbol);
            }
            else if (t == typeof(Quantity))
            {
                var q = (Quantity)Value(r);
                x = Symbol ? new Quantity(q.Value, none ? null : (string)v) : new Quantity(none ? 0 : Convert.ToDouble(v), q.Symbol);
            }
            else if (none) x = t.IsValueType ? Activator.CreateInstance(t) : null;
            else if (t == typeof(bool)) x = Convert.ToInt32(v) != 0;
            else if (t.IsEnum) x = Enum.ToObject(t, Convert.ToInt32(v));
            else if (t == typeof(Date)) x = (Date)Convert.ToDateTime(v);
            else if (t == typeof(Currency)) x = (Currency)Convert.ToDecimal(v);
            else if (t == typeof(Percent)) x = new Percent(Convert.ToDouble(v));
            else x = Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
            Prop.SetValue(Target(r), x);
        }
    }

    internal static class Mapping
    {
        static readonly Dictionary<Type, Column[]> columns = new Dictionary<Type, Column[]>();

        public static string TableOf(Type t) => t.GetCustomAttribute<DbTableAttribute>(true)?.Name
            ?? throw new InvalidOperationException($"Typ {t.Name} nie ma tabeli.");

        public static Column[] Columns(Type t)
        {
            lock (columns)
            {
                if (!columns.TryGetValue(t, out Column[] c))
                {
                    var list = new List<Column>();
                    Add(t, null, "", list);
                    columns[t] = c = list.ToArray();
                }
                return c;
            }
        }

        public static Column Column(Type t, string name) => Columns(t).First(c => c.Name == name);

        static void Add(Type t, PropertyInfo holder, string prefix, List<Column> list)
        {
            foreach (PropertyInfo p in t.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (p.Name == nameof(Row.ID) || p.GetIndexParameters().Length > 0) continue;
                var a = p.GetCustomAttribute<ColAttribute>();
                string name = a?.Name ?? prefix + PdfPage.Ascii(p.Name).ToLowerInvariant();
                Type pt = p.PropertyType;
                if (p.SetMethod == null)
                {
                    if (holder == null && typeof(Record).IsAssignableFrom(pt)) Add(pt, p, name + "_", list);
                    continue;
                }
                Type r = typeof(Row).IsAssignableFrom(pt) ? pt : null;
                list.Add(new Column
                {
                    Name = name, Holder = holder, Prop = p, Ref = r,
                    DbType = pt == typeof(string) ? OdbcType.NVarChar
                        : r != null || pt == typeof(int) || pt == typeof(bool) || pt.IsEnum ? OdbcType.Int
                        : pt == typeof(Date) ? OdbcType.Date
                        : pt == typeof(Currency) || pt == typeof(decimal) ? OdbcType.Decimal
                        : pt == typeof(double) || pt == typeof(Percent) || pt == typeof(DoubleCy) || pt == typeof(Quantity) ? OdbcType.Double
                        : throw new InvalidOperationException($"Nieobsługiwany typ pola {t.Name}.{p.Name}.")
                });
                if (pt == typeof(DoubleCy) || pt == typeof(Quantity))
                    list.Add(new Column { Name = name + "_symbol", Holder = holder, Prop = p, Symbol = true, DbType = OdbcType.NVarChar });
            }
        }
    }

    /// <summary>ODBC commands with positional parameters.</summary>
    internal static class Sql
    {
        public static OdbcConnection Open(string connectionString)
        {
            var c = new OdbcConnection(connectionString);
            c.Open();
            return c;
        }

        public static OdbcCommand Command(OdbcConnection c, OdbcTransaction tx, string sql, params object[] args)
        {
            var cmd = new OdbcCommand(sql, c, tx);
            foreach (object a in args)
                cmd.Parameters.Add(a as OdbcParameter ?? Param(a, a switch
                {
                    int => OdbcType.Int, double => OdbcType.Double, decimal => OdbcType.Decimal,
                    DateTime => OdbcType.Date, _ => OdbcType.NVarChar
                }));
            return cmd;
        }

        public static OdbcParameter Param(object v, OdbcType t) => new OdbcParameter { OdbcType = t, Value = v ?? DBNull.Value };

        public static object Scalar(OdbcConnection c, OdbcTransaction tx, string sql, params object[] args)
        {
            using (OdbcCommand cmd = Command(c, tx, sql, args))
            {
                object v = cmd.ExecuteScalar();
                return v is DBNull ? null : v;
            }
        }
    }
}
