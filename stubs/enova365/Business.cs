// Stand-in for the enova365 API (Soneta.Business): companies' databases, logins, sessions, rows and
// tables. A session reads its rows from the company's PostgreSQL database through ODBC and writes
// new and changed rows back on Save().
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Linq;
using Soneta.Business.UI;

namespace Soneta.Business
{
    /// <summary>A row of a table; ID is given by the database when the row is first saved.</summary>
    public abstract class Row
    {
        public int ID { get; internal set; }
        internal Session Session;
        internal object[] Stored;   // column values as last read or written; null for a new row
        internal bool Deleted;

        /// <summary>Marks the row to be deleted from its table when the session is saved.</summary>
        public void Delete() => Deleted = true;

        /// <summary>Work of the session's pending events (document totals).</summary>
        internal virtual void OnEvents() { }

        /// <summary>Work just before a new row is inserted (document numbers).</summary>
        internal virtual void BeforeInsert() { }
    }

    /// <summary>A part of a row kept in the row's own table under prefixed columns.</summary>
    public abstract class Record
    {
    }

    public interface ITransaction : IDisposable
    {
        void Commit();
    }

    /// <summary>An edit of a session: without Commit() its changes are dropped on Dispose().</summary>
    internal sealed class EditTransaction : ITransaction
    {
        readonly Session session;
        bool committed;
        public EditTransaction(Session session) => this.session = session;
        public void Commit() => committed = true;
        public void Dispose() { if (!committed) session.Discard(); }
    }

    public class SessionEvents
    {
        readonly Session session;
        internal SessionEvents(Session session) => this.session = session;

        /// <summary>Runs the pending work of the session's rows: documents' totals from their lines.</summary>
        public void Invoke()
        {
            foreach (Row r in session.Rows.ToList()) r.OnEvents();
        }
    }

    public class Session : IDisposable, IServiceProvider
    {
        internal readonly List<Row> Rows = new List<Row>();
        readonly Dictionary<(string, int), Row> byId = new Dictionary<(string, int), Row>();
        readonly Dictionary<Type, object> modules = new Dictionary<Type, object>();
        OdbcConnection connection;
        OdbcTransaction tx;

        internal Session(Login login)
        {
            Login = login;
            Events = new SessionEvents(this);
        }

        public Login Login { get; }
        public SessionEvents Events { get; }

        public ITransaction Logout(bool editMode) => new EditTransaction(this);

        public object GetService(Type serviceType) => serviceType == typeof(IReportService) ? new ReportService() : null;

        public void Dispose()
        {
            Discard();
            connection?.Dispose();
            connection = null;
        }

        internal T Module<T>(Func<T> create)
        {
            if (!modules.TryGetValue(typeof(T), out object m)) modules[typeof(T)] = m = create();
            return (T)m;
        }

        OdbcConnection Connection => connection ??= Sql.Open(Login.Database.ConnectionString);

        internal OdbcCommand Command(string sql, params object[] args) => Sql.Command(Connection, tx, sql, args);

        internal object Scalar(string sql, params object[] args) => Sql.Scalar(Connection, tx, sql, args);

        internal void Discard()
        {
            Rows.Clear();
            byId.Clear();
        }

        internal void Add(Row row)
        {
            if (row.Session == this && Rows.Contains(row)) return;
            if (row.Session != null && row.Session != this)
                throw new InvalidOperationException("Wiersz należy do innej sesji.");
            row.Session = this;
            Rows.Add(row);
            if (row.ID > 0) byId[(Mapping.TableOf(row.GetType()), row.ID)] = row;
        }

        /// <summary>Rows of type t that match the condition, in ID order; rows already in the session are reused.</summary>
        internal List<Row> Query(Type t, string where, params object[] args)
        {
            string table = Mapping.TableOf(t);
            Column[] cols = Mapping.Columns(t);
            var records = new List<object[]>();
            using (OdbcCommand c = Command($"SELECT * FROM {table} WHERE {where} ORDER BY ID", args))
            using (OdbcDataReader r = c.ExecuteReader())
            {
                int[] ord = cols.Select(k => r.GetOrdinal(k.Name)).ToArray();
                int idOrd = r.GetOrdinal("id");
                while (r.Read())
                    records.Add(new[] { r.GetValue(idOrd) }.Concat(ord.Select(r.GetValue)).ToArray());
            }
            var list = new List<Row>();
            foreach (object[] rec in records)
            {
                int id = Convert.ToInt32(rec[0]);
                if (!byId.TryGetValue((table, id), out Row row))
                {
                    row = (Row)Activator.CreateInstance(t, true);
                    row.ID = id;
                    Add(row);
                    for (int i = 0; i < cols.Length; i++) cols[i].Set(row, rec[i + 1], this);
                    row.Stored = cols.Select(k => k.Get(row)).ToArray();
                }
                list.Add(row);
            }
            return list;
        }

        internal Row Get(Type t, int id) =>
            id <= 0 ? null : byId.TryGetValue((Mapping.TableOf(t), id), out Row r) ? r : Query(t, "ID = ?", id).FirstOrDefault();

        /// <summary>The first row whose column holds the key: a new row of the session, else a stored one.</summary>
        internal T Find<T>(string column, object key) where T : Row
        {
            if (key == null) return null;
            Column c = Mapping.Column(typeof(T), column);
            return Rows.OfType<T>().FirstOrDefault(r => r.ID == 0 && Equals(c.Get(r), key))
                ?? (T)Query(typeof(T), column + " = ?", key).FirstOrDefault();
        }

        /// <summary>Rows of type T that hold the parent row in the column, stored and new ones.</summary>
        internal List<T> Children<T>(Row parent, string column) where T : Row
        {
            if (parent.ID > 0) Query(typeof(T), column + " = ?", parent.ID);
            Column c = Mapping.Column(typeof(T), column);
            return Rows.OfType<T>().Where(r => !r.Deleted && c.Value(r) == parent).ToList();
        }

        /// <summary>Runs the pending events, then writes new and changed rows in one database transaction.</summary>
        public void Save()
        {
            Events.Invoke();
            var written = new List<(Row row, bool inserted)>();
            tx = Connection.BeginTransaction();
            try
            {
                foreach (Row r in Rows.ToList()) Write(r, written);
                tx.Commit();
            }
            catch
            {
                tx.Rollback();
                foreach ((Row r, bool inserted) in written)
                {
                    if (inserted) { byId.Remove((Mapping.TableOf(r.GetType()), r.ID)); r.ID = 0; }
                    r.Stored = null;
                }
                throw;
            }
            finally
            {
                tx = null;
            }
        }

        void Write(Row r, List<(Row, bool)> written)
        {
            Type t = r.GetType();
            string table = Mapping.TableOf(t);
            if (r.Deleted)
            {
                if (r.ID > 0) using (OdbcCommand c = Command($"DELETE FROM {table} WHERE ID = ?", r.ID)) c.ExecuteNonQuery();
                byId.Remove((table, r.ID));
                Rows.Remove(r);
                return;
            }
            Column[] cols = Mapping.Columns(t);
            foreach (Column c in cols)
                if (c.Ref != null && c.Value(r) is Row x && x.ID == 0 && x.Session == this) Write(x, written);
            if (r.ID == 0) r.BeforeInsert();
            object[] values = cols.Select(c => c.Get(r)).ToArray();
            var args = cols.Select((c, i) => (object)Sql.Param(values[i], c.DbType)).ToList();
            if (r.ID == 0)
            {
                string sql = $"INSERT INTO {table} ({string.Join(", ", cols.Select(c => c.Name))}) " +
                             $"VALUES ({string.Join(", ", cols.Select(c => "?"))}) RETURNING ID";
                using (OdbcCommand c = Command(sql, args.ToArray())) r.ID = Convert.ToInt32(c.ExecuteScalar());
                byId[(table, r.ID)] = r;
                written.Add((r, true));
            }
            else if (r.Stored == null || !values.SequenceEqual(r.Stored))
            {
                byId.TryAdd((table, r.ID), r);
                args.Add(r.ID);
                using (OdbcCommand c = Command($"UPDATE {table} SET {string.Join(", ", cols.Select(k => k.Name + " = ?"))} WHERE ID = ?", args.ToArray()))
                    c.ExecuteNonQuery();
                written.Add((r, false));
            }
            else return;
            r.Stored = values;
        }
    }

    /// <summary>A table of a session: rows by ID, and new rows.</summary>
    public class Table<T> where T : Row
    {
        internal readonly Session Session;
        internal Table(Session session) => Session = session;

        public T this[int id] => (T)Session.Get(typeof(T), id);

        /// <summary>A row by its key "#ID"; null when there is no such row.</summary>
        public T FindRow(string key) =>
            key != null && key.StartsWith("#") && int.TryParse(key.Substring(1), out int id) ? this[id] : null;

        public void AddRow(T row) => Session.Add(row);

        internal Key<T> Key(string column) => new Key<T>(Session, column);
    }

    /// <summary>A table whose rows are also found by their code.</summary>
    public class TableWgKodu<T> : Table<T> where T : Row
    {
        internal TableWgKodu(Session session) : base(session) { }
        public Key<T> WgKodu => Key("kod");
    }

    /// <summary>Rows by the value of one column; null when none matches or the key is null.</summary>
    public class Key<T> where T : Row
    {
        readonly Session session;
        readonly string column;
        internal Key(Session session, string column) { this.session = session; this.column = column; }
        public T this[string key] => session.Find<T>(column, key);
    }

    /// <summary>The rows that a report or an action works on.</summary>
    public class Context
    {
        readonly List<object> items = new List<object>();
        public static Context Empty { get; } = new Context();
        public Session Session { get; private set; }

        public Context Clone(Session session)
        {
            var c = new Context { Session = session };
            c.items.AddRange(items);
            return c;
        }

        public void Set(object row)
        {
            items.RemoveAll(i => i.GetType() == row.GetType());
            items.Add(row);
        }

        internal T Get<T>() => items.OfType<T>().FirstOrDefault();
    }

    /// <summary>A filtered view of rows.</summary>
    public class View<T>
    {
        readonly Func<IEnumerable<T>> source;
        internal View(Func<IEnumerable<T>> source) => this.source = source;
        public FieldCondition Condition { get; set; }
        public int Count => source().Count(r => Condition == null || Condition.Match(r));
    }

    public abstract class FieldCondition
    {
        internal abstract bool Match(object row);

        public static FieldCondition operator &(FieldCondition a, FieldCondition b) =>
            a is null ? b : b is null ? a : new And(a, b);

        sealed class And : FieldCondition
        {
            readonly FieldCondition a, b;
            public And(FieldCondition a, FieldCondition b) { this.a = a; this.b = b; }
            internal override bool Match(object row) => a.Match(row) && b.Match(row);
        }

        /// <summary>The named property of the row equals the value.</summary>
        public class Equal : FieldCondition
        {
            readonly string field;
            readonly object value;
            public Equal(string field, object value) { this.field = field; this.value = value; }
            internal override bool Match(object row) => Equals(row.GetType().GetProperty(field)?.GetValue(row), value);
        }
    }

    /// <summary>A company: its name and the ODBC connection string of its database.</summary>
    public class Database : IDisposable
    {
        internal Database(string name, string connectionString)
        {
            Name = name;
            ConnectionString = connectionString;
        }

        public string Name { get; }
        internal string ConnectionString { get; }

        public string ServerVersion
        {
            get { using (OdbcConnection c = Sql.Open(ConnectionString)) return (string)Sql.Scalar(c, null, "SELECT version()"); }
        }

        /// <summary>Logs in as an operator of the company, checked against its table Operatorzy.</summary>
        public Login Login(bool trusted, string operatorName, string password)
        {
            using (OdbcConnection c = Sql.Open(ConnectionString))
            {
                object ok = Sql.Scalar(c, null, "SELECT CASE WHEN Haslo = md5(?) THEN 1 ELSE 0 END FROM Operatorzy WHERE Nazwa = ?",
                    password ?? "", operatorName ?? "");
                if (ok == null)
                    throw new UnauthorizedAccessException($"Operator '{operatorName}' nie istnieje w firmie '{Name}'.");
                if (Convert.ToInt32(ok) != 1)
                    throw new UnauthorizedAccessException($"Nieprawidłowe hasło operatora '{operatorName}' w firmie '{Name}'.");
            }
            return new Login(this);
        }

        public void Dispose() { }
    }

    public class Login : IDisposable
    {
        bool disposed;
        internal Login(Database database) => Database = database;

        public Database Database { get; }

        public Session CreateSession(bool readOnly, bool config) =>
            disposed ? throw new ObjectDisposedException(nameof(Login), "Operator został wylogowany.") : new Session(this);

        public void Dispose() => disposed = true;
    }
}
