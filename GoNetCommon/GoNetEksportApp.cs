/*
 * GoNetConsoleApp gives console programs a logger and the command-line arguments.
 * GoNetEksportApp.Execute reads the database settings from gonet.ini, connects through ODBC, loads
 * the ekspkonf and konfimport rows for IdSystemOut and asks the subclass for the connector. With a
 * "test" argument it only runs the connector's test. Otherwise Eksportuj walks the pending
 * ekspdetail queue, hands each row to the subclass method for its object kind, writes the result
 * back and, for status 2, records the external id in impeksp. Both connections are released in the
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using GoNetCommon;
using GoNetCommon.Consts;
using GoNetCommon.DB;
using GoNetCommon.Entities;
using GoNetConsole;

namespace GoNetConsole
{
    /// <summary>Podstawa programu konsolowego GoNet.</summary>
    public abstract class GoNetConsoleApp
    {
        public Logger L { get; set; } = new Logger();
        /// <summary>
        /// Skip(1) drops the program path that GetCommandLineArgs puts first.
        /// </summary>
        public string[] Args { get; set; } = Environment.GetCommandLineArgs().Skip(1).ToArray();
        public virtual void Execute() { }
    }
}

namespace GoNetEksport
{
    /// <summary>Eksport kolejki ekspdetail bazy GoNet do systemu zewnętrznego IdSystemOut.</summary>
    public abstract class GoNetEksportApp : GoNetConsoleApp
    {
        public OdbcDB DB { get; set; }
        public FKConnector FK { get; set; }
        public Ekspkonf Ekspkonf { get; set; }
        public Konfimport Konfimport { get; set; }

        public abstract string SystemOut { get; }
        public abstract int IdSystemOut { get; }
        protected abstract FKConnector OnGetFKConnector();
        public virtual void OnLogEkspkonf() { }

        public abstract bool SprawdzKontrahenta(Kontrahent k, out string err);
        public abstract bool IstniejeKontrahent(Kontrahent k, out int id, out string kod);
        /// <summary>
        /// Eksportuj calls the three Eksportuj methods and PobierzFakture; the number each returns
        /// becomes ekspdetail.status, where 3 is logged as an error and 2 with a positive exxid
        /// stores a link.
        /// </summary>
        public abstract int EksportujKontrahenta(int id, string kod, out string ekspdetailstatusinfo, out int exxid, out string exxkod);
        public abstract bool SprawdzTowar(Towar t, out string err);
        public abstract bool IstniejeTowar(Towar t, out int id, out string kod);
        public abstract int EksportujTowar(int id, string kod, out string ekspdetailstatusinfo, out int exxid, out string exxkod);
        public abstract bool SprawdzZamowienie(Zamhead z, out string err);
        public abstract bool IstniejeZamowienie(Zamhead z, out int id, out string kod);
        public abstract int EksportujZamowienie(int id, string kod, out string ekspdetailstatusinfo, out int exxid, out string exxkod);
        public abstract bool SprawdzFakture(Fakhead f, out string err);
        public abstract bool IstniejeFaktura(Fakhead f, out int id);
        public abstract int PobierzFakture(int id, string kod, out string ekspdetailstatusinfo);

        public override void Execute()
        {
            try
            {
                // gonet.ini: DSN=, User=, Password=; linie ';' to komentarze
                var ini = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // The file must be in the program folder, or the read throws and the outer catch
                // logs the error. Lines starting with ';' and lines with no '=' after the first
                // character are skipped, keys are case-insensitive, and a later key overrides an
                // earlier one; "DSN = gonet" stores gonet under DSN.
                foreach (var s in File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "gonet.ini")).Select(s => s.Trim()))
                    if (!s.StartsWith(';') && s.IndexOf('=') is int i and > 0) ini[s[..i].Trim()] = s[(i + 1)..].Trim();
                // A missing key gives null, which the connection string then carries as an empty
                // value.
                DB = new OdbcDB { Name = ini.Get("DSN"), User = ini.Get("User"), Pass = ini.Get("Password"), L = L };
                // Connect has already logged its error, and returning here still runs the finally
                // block.
                if (!DB.Connect()) return;

                // The lowest id for the system is used, or -1 when there is none, which loads no
                // row unless a row with id -1 exists. Depth 1 loads the Parametry that GetParam
                // reads.
                Ekspkonf = DB.GetDbEntity<Ekspkonf>(DB.GetScalar("SELECT id FROM ekspkonf WHERE idsystemout = ? ORDER BY id", -1, DB.P("idsystemout", IdSystemOut)), 1);
                Konfimport = DB.GetDbEntity<Konfimport>(DB.GetScalar("SELECT id FROM konfimport WHERE idsystemout = ? ORDER BY id", -1, DB.P("idsystemout", IdSystemOut)), 0);
                if (Ekspkonf == null || Konfimport == null)
                {
                    L?.Error($"Brak konfiguracji eksportu (ekspkonf, konfimport) dla systemu {IdSystemOut}!");
                    return;
                }

                L?.Info($"Eksport GoNet => {SystemOut} (idsystemout: {IdSystemOut})");
                L?.Info(" - alias ODBC bazy danych GoNet: " + DB.Name);
                L?.Info(" - wersja źródła: " + Ekspkonf.Wersjazrodla);
                OnLogEkspkonf();

                // Called after DB, Ekspkonf and Konfimport are set, so the subclass can use them
                // to build the connector.
                FK = OnGetFKConnector();
                L?.Info("Łączenie z " + SystemOut + " ...");
                if (!FK.Connect()) return;
                FK.OnAfterConnect();

                // Matches an argument "test" exactly, case included.
                if (Args.Contains("test")) FK.OnTest();
                else Eksportuj();
            }
            catch (Exception e)
            {
                // Only the message is logged and nothing is rethrown, so Execute returns normally.
                L?.Error("W czasie eksportu wystąpił błąd: " + e.Message);
            }
            finally
            {
                FK?.Disconnect();
                DB?.Disconnect();
            }
        }

        /// <summary>Przetwarza oczekujące (status 0) pozycje kolejki ekspdetail systemu IdSystemOut.</summary>
        private void Eksportuj()
        {
            var rows = DB.Query("SELECT id, obiekt, idrekordu, kod FROM ekspdetail WHERE idsystemout = ? AND status = 0 ORDER BY id", DB.P("idsystemout", IdSystemOut)).Rows;
            L?.Info($"Pozycji do eksportu: {rows.Count}");
            foreach (DataRow r in rows)
            {
                // exxid starts at -1, so a path that does not set it never creates a link.
                int id = Convert.ToInt32(r["id"]), idrekordu = Convert.ToInt32(r["idrekordu"]), status, exxid = -1;
                var obiekt = (ExpObiekty)Convert.ToInt32(r["obiekt"]);
                string kod = r["kod"] as string ?? "", info = "", exxkod = "";
                L?.Info($"Eksport {obiekt} '{kod}' (id: {idrekordu}) ...");
                try
                {
                    switch (obiekt)
                    {
                        case ExpObiekty.Kontrahent: status = EksportujKontrahenta(idrekordu, kod, out info, out exxid, out exxkod); break;
                        case ExpObiekty.Towar: status = EksportujTowar(idrekordu, kod, out info, out exxid, out exxkod); break;
                        case ExpObiekty.Zamowienie: status = EksportujZamowienie(idrekordu, kod, out info, out exxid, out exxkod); break;
                        // Invoices return only a status and info, so exxid stays -1, exxkod stays
                        // empty, and no impeksp link is written for them.
                        case ExpObiekty.Faktura: status = PobierzFakture(idrekordu, kod, out info); break;
                        default: throw new Exception($"nieobsługiwany rodzaj obiektu {obiekt}!");
                    }
                }
                catch (Exception e)
                {
                    // A failure in one row gives that row status 3, and the loop goes on to the
                    // next row.
                    status = 3;
                    info = e.Message;
                }
                if (status == 3) L?.Error($" - status {status}: {info}");
                else L?.Info($" - status {status}: {info} (id w {SystemOut}: {exxid}, kod: {exxkod})");

                DB.Execute("UPDATE ekspdetail SET status = ?, statusinfo = ?, exxid = ?, exxkod = ? WHERE id = ?",
                    DB.P("status", status), DB.P("statusinfo", info ?? ""), DB.P("exxid", exxid), DB.P("exxkod", exxkod ?? ""), DB.P("id", id));
                if (status == 2 && exxid > 0)
                {
                    // Deleting before inserting keeps one link per object, record, system and
                    // source version; exporting product 7 with exxid 120 leaves a single impeksp
                    // row with idout "120".
                    DB.Execute("DELETE FROM impeksp WHERE obiekt = ? AND idrekordu = ? AND idsystemout = ? AND wersjazrodla = ?",
                        DB.P("obiekt", (int)obiekt), DB.P("idrekordu", idrekordu), DB.P("idsystemout", IdSystemOut), DB.P("wersjazrodla", Ekspkonf.Wersjazrodla));
                    DB.Execute("INSERT INTO impeksp (obiekt, idrekordu, idsystemout, wersjazrodla, idout) VALUES (?, ?, ?, ?, ?)",
                        DB.P("obiekt", (int)obiekt), DB.P("idrekordu", idrekordu), DB.P("idsystemout", IdSystemOut), DB.P("wersjazrodla", Ekspkonf.Wersjazrodla), DB.P("idout", exxid.ToString()));
                }
            }
        }
    }
}
