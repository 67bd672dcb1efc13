// Stand-in for the enova365 API (Soneta.Start, Soneta.Business.App): the loader and the list of
// companies. The companies are read from firmy.txt beside this assembly, one a line:
// "name;ODBC connection string" (lines starting with # are comments).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Soneta.Business.App;

namespace Soneta.Start
{
    public class Loader
    {
        public bool WithExtensions { get; set; }
        public bool WithExtra { get; set; }
        public bool WithUI { get; set; }
        public bool WithNet { get; set; }

        /// <summary>The folder of the enova365 assemblies (here: of this stand-in).</summary>
        public static string AssembliesPath =>
            Path.GetDirectoryName(typeof(Loader).Assembly.Location) is string d && d != "" ? d : AppContext.BaseDirectory;

        public void Load()
        {
            if (!File.Exists(BusApplication.FileName))
                throw new FileNotFoundException($"Brak pliku z listą firm '{BusApplication.FileName}'.");
        }
    }
}

namespace Soneta.Business.App
{
    public sealed class BusApplication : IEnumerable<Database>
    {
        static BusApplication instance;
        readonly List<Database> databases;

        internal static string FileName => Path.Combine(Soneta.Start.Loader.AssembliesPath, "firmy.txt");

        BusApplication()
        {
            databases = File.ReadAllLines(FileName)
                .Select(l => l.Trim())
                .Where(l => l != "" && !l.StartsWith("#") && l.Contains(';'))
                .Select(l => new Database(l.Substring(0, l.IndexOf(';')).Trim(), l.Substring(l.IndexOf(';') + 1).Trim()))
                .ToList();
        }

        public static BusApplication Instance => instance ??= new BusApplication();

        public Database this[string name] =>
            databases.FirstOrDefault(d => string.Equals(d.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"Nie znaleziono firmy (bazy danych) o nazwie '{name}'. Dostępne firmy: " +
                                           string.Join(", ", databases.Select(d => d.Name)) + ".");

        public IEnumerator<Database> GetEnumerator() => databases.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
