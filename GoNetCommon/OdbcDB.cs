/*
 * Wraps one ODBC connection for parameterised commands and loads entity rows by reflection.
 * Connect must succeed before any command, because every command uses the shared connection.
 * GetDbEntity uses Get to read a row by id and Load to fill an object from it, and Load calls Get
 * and itself again for Ref and Sub properties while the depth stays above zero.
 */
using System;
using System.Data;
using System.Data.Odbc;
using System.Reflection;

namespace GoNetCommon.DB
{
    /// <summary>Właściwość-obiekt wczytywany z wiersza o id z kolumny Column.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class RefAttribute(string column) : Attribute
    {
        public string Column { get; } = column;
    }

    /// <summary>Tablica wierszy tabeli elementu, których kolumna Column = id (i obiekt = Obiekt, gdy podany).</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class SubAttribute(string column, int obiekt = 0) : Attribute
    {
        public string Column { get; } = column;
        /// <summary>
        /// Zero adds no obiekt condition.
        /// </summary>
        public int Obiekt { get; } = obiekt;
    }

    public class OdbcDB
    {
        private OdbcConnection conn;
        public string Name { get; set; }
        public string User { get; set; }
        public string Pass { get; set; }
        public Logger L { get; set; }
        public string DbName => conn?.Database is { Length: > 0 } d ? d : Name;

        public bool Connect()
        {
            try
            {
                L?.Debug("Łączenie z bazą danych " + Name + " ...");
                conn = new OdbcConnection($"DSN={Name};UID={User};PWD={Pass}");
                conn.Open();
                return true;
            }
            catch (Exception e)
            {
                L?.Error($"W czasie łączenia z bazą danych {Name} wystąpił błąd: {e.Message}");
                conn = null;
                return false;
            }
        }

        public void Disconnect()
        {
            conn?.Dispose();
            conn = null;
        }

        /// <summary>
        /// Null becomes DBNull.Value, so ODBC sends SQL NULL. ODBC binds '?' markers by position,
        /// so the order of the parameters, not their names, must follow the SQL.
        /// </summary>
        public OdbcParameter P(string name, object value) => new OdbcParameter(name, value ?? DBNull.Value);

        private OdbcCommand Cmd(string sql, OdbcParameter[] p)
        {
            var c = new OdbcCommand(sql, conn);
            c.Parameters.AddRange(p);
            return c;
        }

        public int Execute(string sql, params OdbcParameter[] p)
        {
            using var c = Cmd(sql, p);
            return c.ExecuteNonQuery();
        }

        public DataTable Query(string sql, params OdbcParameter[] p)
        {
            var t = new DataTable();
            using var a = new OdbcDataAdapter(Cmd(sql, p));
            a.Fill(t);
            return t;
        }

        public T GetScalar<T>(string sql, T def, params OdbcParameter[] p)
        {
            using var c = Cmd(sql, p);
            var v = c.ExecuteScalar();
            // Null or DBNull gives def; a value of another type is converted, so a long 5 read for
            // T int becomes 5, and a failed conversion throws.
            return v == null || v is DBNull ? def : v is T t ? t : (T)Convert.ChangeType(v, typeof(T));
        }

        /// <summary>Wiersz id tabeli typu T (null, gdy brak) z powiązaniami do głębokości depth.</summary>
        public T GetDbEntity<T>(int id, int depth) where T : class, new() => (T)Get(typeof(T), id, depth);

        private object Get(Type t, int id, int depth)
        {
            // The table name is the lowercased class name, so Zamhead reads from zamhead.
            var rows = Query($"SELECT * FROM {t.Name.ToLowerInvariant()} WHERE id = ?", P("id", id)).Rows;
            return rows.Count == 0 ? null : Load(t, rows[0], depth);
        }

        private object Load(Type t, DataRow r, int depth)
        {
            var o = Activator.CreateInstance(t);
            // Non-public properties are included, which is how the private properties of
            // Konfimport get filled.
            foreach (var p in t.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (p.GetCustomAttribute<SubAttribute>() is { } s)
                {
                    var et = p.PropertyType.GetElementType();
                    // For Towar.Impeksp this builds SELECT * FROM impeksp WHERE idrekordu = ? AND
                    // obiekt = ? ORDER BY id, bound to the product's id and 2.
                    var sql = $"SELECT * FROM {et.Name.ToLowerInvariant()} WHERE {s.Column} = ?" + (s.Obiekt > 0 ? " AND obiekt = ?" : "") + " ORDER BY id";
                    // At depth 0 no query runs and the property gets an empty array, not null.
                    var rows = depth > 0 ? Query(sql, s.Obiekt > 0 ? [P("id", r["id"]), P("obiekt", s.Obiekt)] : [P("id", r["id"])]).Rows : null;
                    var a = Array.CreateInstance(et, rows?.Count ?? 0);
                    for (int i = 0; i < a.Length; i++) a.SetValue(Load(et, rows[i], depth - 1), i);
                    p.SetValue(o, a);
                }
                else if (p.GetCustomAttribute<RefAttribute>() is { } f)
                {
                    // A null id column or depth 0 leaves the property null, and an id with no
                    // matching row also gives null from Get.
                    if (depth > 0 && r[f.Column] is not DBNull) p.SetValue(o, Get(p.PropertyType, Convert.ToInt32(r[f.Column]), depth - 1));
                }
                else if (p.CanWrite && r.Table.Columns.Contains(p.Name))
                {
                    // DataTable column lookup falls back to a case-insensitive match, which lets
                    // property Id read column id; a property with no matching column keeps its
                    // default.
                    var v = r[p.Name];
                    // Convert.ChangeType adapts the column type, for example a decimal column into
                    // a double property; a null string column becomes "" while other types keep
                    // their default.
                    if (v is not DBNull) p.SetValue(o, Convert.ChangeType(v, p.PropertyType));
                    else if (p.PropertyType == typeof(string)) p.SetValue(o, "");
                }
            }
            return o;
        }
    }
}
