// Stand-in for the enova365 API (Soneta.Business.UI): the report service. It prints the trade
// document set in the context as a one-page PDF: number, dates, customer, lines and total.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Soneta.Handel;
using Soneta.Tools;

namespace Soneta.Business.UI
{
    public enum ReportTargets { File }

    public enum ReportFormats { Pdf }

    public enum AspxSource { Project }

    public class ReportResult
    {
        public string Caption { get; set; }
        public Context Context { get; set; }
        public ReportTargets Target { get; set; }
        public ReportFormats OutputFormat { get; set; }
        public AspxSource TemplateFileSource { get; set; }
        public string TemplateFileName { get; set; }
    }

    public interface IReportService
    {
        Stream GenerateReport(ReportResult result);
    }

    internal sealed class ReportService : IReportService
    {
        static string N(double v) => v.ToString("0.00", CultureInfo.InvariantCulture);

        /// <summary>
        /// This stub reads only OutputFormat and Context, and it lays out the same page itself. It
        /// ignores Caption, Target, TemplateFileSource and TemplateFileName. The public service
        /// instead prints the document from the template those properties name.
        /// </summary>
        public Stream GenerateReport(ReportResult result)
        {
            if (result.OutputFormat != ReportFormats.Pdf) throw new NotSupportedException("Obsługiwany jest tylko wydruk do PDF.");
            DokumentHandlowy d = result.Context?.Get<DokumentHandlowy>()
                ?? throw new InvalidOperationException("W kontekście wydruku nie ma dokumentu handlowego.");
            var page = new PdfPage();
            double y = 790;
            void Line(double x, double size, string text) => page.Text(x, y, size, text ?? "");

            Line(50, 16, $"{d.Definicja?.Nazwa ?? "Dokument"} {d.Numer.NumerPelny}");
            y -= 26;
            Line(50, 10, $"Data: {d.Data}   " + (d.DataOtrzymania.IsEmpty ? "" : $"Data otrzymania: {d.DataOtrzymania}   ") + $"Stan: {d.Stan}");
            foreach ((string label, var k) in new[] { ("Kontrahent", d.Kontrahent), ("Odbiorca", d.Odbiorca) })
            {
                if (k == null || (label == "Odbiorca" && k == d.Kontrahent)) continue;
                y -= 16;
                Line(50, 10, $"{label}: {k.Kod} - {k.Nazwa}");
                Soneta.CRM.Adres a = k.Adres;
                string kod = a.KodPocztowy > 0 ? $"{a.KodPocztowy / 1000:00}-{a.KodPocztowy % 1000:000}" : a.ZagranicznyKodPocztowy;
                string adres = string.Join(", ", new[] {
                    $"{a.Ulica} {a.NrDomu}{(string.IsNullOrEmpty(a.NrLokalu) ? "" : "/" + a.NrLokalu)}".Trim(),
                    $"{kod} {a.Miejscowosc}".Trim(), string.IsNullOrEmpty(k.NIP) ? "" : "NIP: " + k.NIP }.Where(s => s != ""));
                if (adres != "") { y -= 13; Line(50, 10, adres); }
            }
            if (!string.IsNullOrEmpty(d.Obcy.Numer)) { y -= 16; Line(50, 10, $"Numer obcy: {d.Obcy.Numer}"); }
            y -= 28;
            string[] head = { "Lp", "Nazwa", "Ilosc", "Cena", "VAT", "Wartosc brutto" };
            double[] x = { 50, 75, 300, 370, 450, 490 };
            for (int i = 0; i < head.Length; i++) page.Text(x[i], y, 10, head[i]);
            foreach (PozycjaDokHandlowego p in d.Pozycje())
            {
                if (y < 90) { y -= 14; Line(75, 9, "..."); break; }
                y -= 14;
                string nazwa = (p.PełnaNazwa ?? p.Towar?.Nazwa ?? "").Split('\r', '\n')[0];
                string[] cols = { p.Lp.ToString(), nazwa.Length > 45 ? nazwa.Substring(0, 45) : nazwa,
                    $"{p.Ilosc.Value.ToString("0.###", CultureInfo.InvariantCulture)} {p.Ilosc.Symbol ?? p.Towar?.Jednostka?.Kod}",
                    $"{N(p.Cena.Value)} {p.Cena.Symbol}", (p.DefinicjaStawki ?? p.Towar?.DefinicjaStawki)?.Kod, $"{N(p.WartoscBrutto)} {p.Cena.Symbol}" };
                for (int i = 0; i < cols.Length; i++) page.Text(x[i], y, 9, cols[i] ?? "");
            }
            y -= 26;
            Line(330, 12, $"Razem brutto: {N(d.BruttoCy.Value)} {d.BruttoCy.Symbol}");
            return new MemoryStream(page.ToBytes());
        }
    }
}
