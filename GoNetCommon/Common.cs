/*
 * Collects shared helpers for the export programs: null-tolerant string and dictionary extensions,
 * a console logger, file-name helpers, and tables that turn payment-form and transport ids into
 * names. FKConnector is the base for connectors to the external system, and WartoscPola reads its
 * Ekspkonf property, so that property must be set before WartoscPola is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using GoNetCommon.Entities;

namespace GoNetCommon
{
    public static class Extensions
    {
        /// <summary>
        /// Returns s unchanged when it is null or no longer than n; "abcdef".Left(3) gives "abc".
        /// </summary>
        public static string Left(this string s, int n) => s?.Length > n ? s.Substring(0, n) : s;

        /// <summary>
        /// Trims before parsing, so " 42 " gives 42, while null, empty or non-numeric text such as
        /// "12a" gives def.
        /// </summary>
        public static int ToIntDef(this string s, int def = 0) => int.TryParse(s?.Trim(), out int i) ? i : def;

        public static V Get<K, V>(this IDictionary<K, V> d, K key) => d.TryGetValue(key, out V v) ? v : default;
    }

    public class Logger
    {
        /// <summary>
        /// Writes one line to standard output: the local time as year-month-day hour:minute:second,
        /// then the level and the message.
        /// </summary>
        private static void Write(string level, string m) => Console.Out.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {m}");
        public void Info(string m) => Write("INFO", m);
        public void Debug(string m) => Write("DEBUG", m);
        public void Error(string m) => Write("ERROR", m);
    }

    /// <summary>Podstawa konektora do systemu zewnętrznego (FK).</summary>
    public abstract class FKConnector
    {
        public virtual string SystemOut => "";
        public Logger L { get; set; }
        public Ekspkonf Ekspkonf { get; set; }
        public Konfimport Konfimport { get; set; }

        public virtual bool Connect() => true;
        public virtual void OnTest() => L?.Info("Test połączenia z " + SystemOut);
        public virtual void OnAfterConnect() => L?.Info("Połączono z " + SystemOut);
        public virtual void Disconnect() { }

        /// <summary>Opis dokumentu: uwagi zamówienia.</summary>
        protected string Opis(Zamhead z) => z.Uwagi ?? "";

        /// <summary>Prefiks + pole zamówienia wskazane parametrem param (domyślnie defaultField) + sufiks.</summary>
        protected string WartoscPola(Zamhead z, string param, string defaultField, string prefixParam, string suffixParam)
        {
            // The parameter named by param picks the Zamhead property, and defaultField is used
            // when that parameter is absent; public properties match case-insensitively, so
            // "numerobcy" selects Numerobcy, and an unknown name leaves p null.
            var p = typeof(Zamhead).GetProperty(Ekspkonf.GetParam(param, defaultField), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            // A null property or null value adds an empty string, so with an unknown field the
            // result is just the prefix plus the suffix.
            return Ekspkonf.GetParam(prefixParam, "") + (p?.GetValue(z)?.ToString() ?? "") + Ekspkonf.GetParam(suffixParam, "");
        }
    }
}

namespace GoNetCommon.Utils
{
    public class Utils
    {
        public static class IO
        {
            public static string IncludeTrailingBackslash(string s) => Path.EndsInDirectorySeparator(s) ? s : s + Path.DirectorySeparatorChar;

            public static string ReplaceInvalidCharsInFilename(string s, char c)
            {
                // Adds the Windows-reserved characters to the platform's list, so they are
                // replaced on every platform; "a/b:c" with '_' gives "a_b_c".
                var bad = Path.GetInvalidFileNameChars().Concat("\\/:*?\"<>|").ToHashSet();
                // Null input gives an empty string.
                return new string((s ?? "").Select(ch => bad.Contains(ch) ? c : ch).ToArray());
            }
        }
    }
}

namespace GoNetCommon.Consts
{
    /// <summary>Rodzaje obiektów kolejki eksportu (ekspdetail.obiekt, impeksp.obiekt).</summary>
    public enum ExpObiekty { Kontrahent = 1, Towar = 2, Zamowienie = 3, Faktura = 4 }

    public static class FieldValues
    {
        public static class IDFORMYPLATNOSCI
        {
            /// <summary>
            /// Ids outside 0 to 3 give an empty string; IDTRANSPORTU.NAME below works the same way.
            /// </summary>
            public static string NAME(int id) => id switch { 0 => "gotówka", 1 => "przelew", 2 => "karta", 3 => "pobranie", _ => "" };
        }

        public static class IDTRANSPORTU
        {
            public static string NAME(int id) => id switch { 0 => "odbiór własny", 1 => "kurier", 2 => "poczta", 3 => "transport własny", _ => "" };
        }
    }
}
