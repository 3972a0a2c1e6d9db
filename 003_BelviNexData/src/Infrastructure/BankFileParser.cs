using System.Data;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using BelviNex.Core.Logic;
using ExcelDataReader;
using UglyToad.PdfPig;
namespace BelviNex.Data.Infrastructure;
public static class BankFileParser
{
 public static string Hash(string value)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
 /// <summary>
 /// Treats the euro sign and non-breaking spaces as spaces and collapses whitespace runs, so
 /// spacing differences compare equal.
 /// </summary>
 static string Normalize(string value)=>string.Join(' ',value.ToLowerInvariant().Replace('€',' ').Replace('\u00A0',' ').Split((char[])null!,StringSplitOptions.RemoveEmptyEntries));
 /// <summary>
 /// DateTime cells pass straight through; text must match one of these formats exactly, otherwise
 /// null. Output is always yyyy-MM-dd.
 /// </summary>
 static string? Date(object? value){if(value is DateTime d)return d.ToString("yyyy-MM-dd");return DateTime.TryParseExact(value?.ToString()?.Trim(),new[]{"yyyy-MM-dd","dd/MM/yyyy","d/M/yyyy","dd-MM-yyyy","d-M-yyyy","dd.MM.yyyy","dd/MM/yy"},CultureInfo.InvariantCulture,DateTimeStyles.None,out var p)?p.ToString("yyyy-MM-dd"):null;}
 /// <summary>
 /// Returns cents, rounding halves away from zero. A trailing minus or surrounding parentheses make
 /// the amount negative. A single dot followed by exactly three digits with no comma is rejected,
 /// since "1.234" could be a thousand or a decimal. Any comma switches to it-IT parsing, so
 /// "1.234,56" gives 123456.
 /// </summary>
 static long MoneyCell(object?value,bool blankIsZero){if(value is double x)return(long)decimal.Round((decimal)x*100,0,MidpointRounding.AwayFromZero);if(value is decimal m)return(long)decimal.Round(m*100,0,MidpointRounding.AwayFromZero);var text=value?.ToString()?.Trim().Replace("€","").Replace("EUR","",StringComparison.OrdinalIgnoreCase).Replace(" ","").Replace("\u00A0","");if(string.IsNullOrEmpty(text)){if(blankIsZero)return 0;throw new FormatException();}if(text.EndsWith('-'))text="-"+text[..^1];if(text.StartsWith('(')&&text.EndsWith(')'))text="-"+text[1..^1];if(!text.Contains(',')&&text.Count(c=>c=='.')==1&&text.Split('.')[1].Length==3)throw new FormatException("Separatore importo ambiguo.");var culture=text.Contains(',')?CultureInfo.GetCultureInfo("it-IT"):CultureInfo.InvariantCulture;return(long)decimal.Round(decimal.Parse(text,NumberStyles.Number,culture)*100,0,MidpointRounding.AwayFromZero);}
}
