using System.Data;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;
using ExcelDataReader;
using UglyToad.PdfPig;
namespace BelviNex.Data.Infrastructure;
public static class BankFileParser
{
 /// <summary>
 /// Reads a bank statement (CSV, XLS or XLSX) into preview rows. The header is the first of the first 50 rows that
 /// names a booking date and either an amount or debit/credit columns; rows after it with neither date nor amount are
 /// skipped. Row is the spreadsheet row number. With a bank reference the fingerprint is the reference alone, so a
 /// repeat with another date or amount is caught; without one it is date, amount and description. Occurrence counts
 /// equal fingerprints within the file, from 1.
 /// </summary>
 public static List<TreasuryImportRow> Parse(Stream stream,string fileName)
 {
  var table=Path.GetExtension(fileName).Equals(".csv",StringComparison.OrdinalIgnoreCase)?Csv(stream):Sheet(stream);
  for(int h=0;h<Math.Min(table.Count,50);h++)
  {
   var header=table[h].Select(x=>Normalize(x?.ToString()??"")).ToArray();
   var booking=Column(header,"data contabile","data operazione","data registrazione","data");var value=Column(header,"data valuta","valuta");var description=Column(header,"descrizione operazione","descrizione","causale","dettagli");
   var amount=Column(header,"importo","importo eur","importo (eur)");var debit=Column(header,"dare","addebiti","addebito","uscite");var credit=Column(header,"avere","accrediti","accredito","entrate");var reference=Column(header,"riferimento","riferimento banca","id operazione","cro","trn");
   if(booking<0||amount<0&&debit<0&&credit<0)continue;
   var rows=new List<TreasuryImportRow>();var seen=new Dictionary<string,int>();
   for(int i=h+1;i<table.Count;i++)
   {
    object? Cell(int index)=>index>=0&&index<table[i].Length?table[i][index]:null;
    bool Blank(int index)=>string.IsNullOrWhiteSpace(Cell(index)?.ToString());
    if(Blank(booking)&&Blank(amount)&&Blank(debit)&&Blank(credit))continue;
    var date=Date(Cell(booking));var text=Cell(description)?.ToString()?.Trim()??"";var bankReference=Blank(reference)?null:Cell(reference)!.ToString()!.Trim();
    long cents;
    try{cents=amount>=0?MoneyCell(Cell(amount),false):MoneyCell(Cell(credit),true)-Math.Abs(MoneyCell(Cell(debit),true));}
    catch(Exception e)when(e is FormatException or OverflowException){rows.Add(new(i+1,date??"",Date(Cell(value)),text,0,bankReference,"",0,"errore","Importo non valido."));continue;}
    if(date==null){rows.Add(new(i+1,"",Date(Cell(value)),text,cents,bankReference,"",0,"errore","Data contabile non valida."));continue;}
    var fingerprint=Hash(bankReference!=null?"ref|"+Normalize(bankReference):date+"|"+cents.ToString(CultureInfo.InvariantCulture)+"|"+Normalize(text));
    var occurrence=seen[fingerprint]=seen.GetValueOrDefault(fingerprint)+1;
    rows.Add(new(i+1,date,Date(Cell(value)),text,cents,bankReference,fingerprint,occurrence,"nuova",null));
   }
   return rows;
  }
  throw new ValidationException("Intestazione non riconosciuta: servono almeno le colonne data e importo.");
 }
 /// <summary>
 /// Exact header names win over prefixes, in the order given, so "data" does not take "data valuta".
 /// </summary>
 static int Column(string[] header,params string[] names){foreach(var n in names){var i=Array.IndexOf(header,n);if(i>=0)return i;}foreach(var n in names){var i=Array.FindIndex(header,x=>x.StartsWith(n+" ",StringComparison.Ordinal));if(i>=0)return i;}return -1;}
 /// <summary>
 /// XLS and XLSX through ExcelDataReader, first sheet only; legacy XLS needs the code-page encodings.
 /// </summary>
 static List<object?[]> Sheet(Stream stream)
 {
  Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
  try{using var reader=ExcelReaderFactory.CreateReader(stream);var rows=new List<object?[]>();while(reader.Read()){var row=new object?[reader.FieldCount];for(int i=0;i<row.Length;i++)row[i]=reader.GetValue(i);rows.Add(row);}return rows;}
  catch(ExcelDataReader.Exceptions.ExcelReaderException){throw new ValidationException("File non leggibile: usa un CSV, XLS o XLSX.");}
 }
 /// <summary>
 /// UTF-8 text, or Windows-1252 when it is not valid UTF-8. The separator is whichever of «;», tab and «,» occurs
 /// most in the first 20 lines; quoted cells may hold separators, doubled quotes and line breaks.
 /// </summary>
 static List<object?[]> Csv(Stream stream)
 {
  using var ms=new MemoryStream();stream.CopyTo(ms);var bytes=ms.ToArray();string text;
  try{text=new UTF8Encoding(false,true).GetString(bytes);}catch(DecoderFallbackException){Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);text=Encoding.GetEncoding(1252).GetString(bytes);}
  text=text.TrimStart('\uFEFF');var sample=string.Join('\n',text.Split('\n').Take(20));var separator=new[]{';','\t',','}.OrderByDescending(c=>sample.Count(x=>x==c)).First();
  var rows=new List<object?[]>();var row=new List<object?>();var cell=new StringBuilder();var quoted=false;
  for(int i=0;i<text.Length;i++)
  {
   var ch=text[i];
   if(quoted){if(ch!='"')cell.Append(ch);else if(i+1<text.Length&&text[i+1]=='"'){cell.Append('"');i++;}else quoted=false;}
   else if(ch=='"')quoted=true;
   else if(ch==separator){row.Add(cell.ToString());cell.Clear();}
   else if(ch is '\r' or '\n'){if(ch=='\r'&&i+1<text.Length&&text[i+1]=='\n')i++;row.Add(cell.ToString());cell.Clear();rows.Add(row.ToArray());row.Clear();}
   else cell.Append(ch);
  }
  if(cell.Length>0||row.Count>0){row.Add(cell.ToString());rows.Add(row.ToArray());}
  return rows;
 }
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
