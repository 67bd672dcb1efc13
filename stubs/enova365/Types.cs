// Stand-in for the enova365 API (Soneta.Types, Soneta.Tools): dates, amounts in a currency, money,
// percentages, and a one-page PDF writer for the reports.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Soneta.Types
{
    /// <summary>A calendar day; the default value is the empty date.</summary>
    public readonly struct Date
    {
        readonly DateTime value;
        Date(DateTime value) => this.value = value.Date;
        public static explicit operator Date(DateTime value) => new Date(value);
        public bool IsEmpty => value == default;
        public int Year => value.Year;
        internal DateTime ToDateTime() => value;
        public override string ToString() => IsEmpty ? "" : value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>An amount in a currency given by its symbol (PLN when none is given).</summary>
    public readonly struct DoubleCy
    {
        readonly string symbol;
        public DoubleCy(double value) : this(value, "PLN") { }
        public DoubleCy(double value, string symbol)
        {
            Value = value;
            this.symbol = symbol;
        }
        public double Value { get; }
        public string Symbol => string.IsNullOrEmpty(symbol) ? "PLN" : symbol;
        public override string ToString() => Value.ToString("0.00", CultureInfo.InvariantCulture) + " " + Symbol;
    }

    /// <summary>An amount of money in the company's currency.</summary>
    public readonly struct Currency
    {
        Currency(decimal value) => Value = value;
        public decimal Value { get; }
        public static explicit operator Currency(decimal value) => new Currency(value);
        public override string ToString() => Value.ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>A percentage given as a fraction (0.23 is 23%).</summary>
    public readonly struct Percent
    {
        public Percent(double fraction) => Value = fraction == 0 ? 0 : fraction;   // no "-0"
        public double Value { get; }
        public override string ToString() => (Value * 100).ToString("0.##", CultureInfo.InvariantCulture) + "%";
    }
}

namespace Soneta.Tools
{
    /// <summary>A one-page A4 PDF 1.4 of lines of text in Helvetica (Polish letters as ASCII).</summary>
    public sealed class PdfPage
    {
        readonly StringBuilder content = new StringBuilder();

        public void Text(double x, double y, double size, string text) =>
            content.Append(FormattableString.Invariant($"BT /F1 {size} Tf {x} {y} Td ({Escape(Ascii(text))}) Tj ET\n"));

        public byte[] ToBytes()
        {
            string[] objects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
                $"<< /Length {content.Length} >>\nstream\n{content}endstream"
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
            foreach (int o in offsets) pdf.Append($"{o:D10} 00000 n \n");
            pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");

        const string Polish = "ąćęłńóśźżĄĆĘŁŃÓŚŹŻ", Latin = "acelnoszzACELNOSZZ";

        /// <summary>The text with Polish letters as plain ASCII letters and other characters outside ASCII as '?'.</summary>
        internal static string Ascii(string s) => new string((s ?? "").Select(c =>
            Polish.IndexOf(c) is int i && i >= 0 ? Latin[i] : c == '\t' ? ' ' : c < 32 || c > 126 ? '?' : c).ToArray());
    }
}
