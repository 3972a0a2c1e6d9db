/*
 * Turns sale lines into a semicolon-separated receipt text and hands it to an external program
 * through an input folder, then polls the matching output folder for a report with the same file
 * name. The receipt is written under a hidden temporary name and then moved into place, so the
 * watcher never sees a half-written file. The report decides the outcome: printed, uncertain,
 * pending or error.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using BelviNex.Core.Contracts;
using BelviNex.Devices.Fiscal;
using static BelviNex.Devices.Fiscal.Form200Procedures;

namespace BelviNex.Server.Services;

/// <summary>Lato gestionale del bridge EE: produce il TXT per ELA e ne attende il rapporto di esito.</summary>
public static class ElaFile
    {
        /// <summary>
        /// Emits one header record, one item record per unit and one closing record that carries
        /// paymentCode.
        /// </summary>
        public static string ReceiptText(IEnumerable<SaleLine> lines, int paymentCode)
        {
            var b = new StringBuilder("1020;1\r\n");
            // A line with Quantity 3 is written three times, each at the unit price; a Quantity of
            // 0 or below still writes one record.
            foreach (var l in lines) for (var i = 0; i < Math.Max(1, l.Quantity); i++)
                b.Append($"1021;1;;{l.Department};;;{OlivettiProtocol.SafeText(l.Description, 40).Replace(';', ' ')};{(l.UnitPriceCents / 100m).ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',')}\r\n");
            return b.Append($"1030;{paymentCode};1;;\r\n").ToString();
        }
        public static async Task<Outcome> SendAsync(FiscalSettingsDto cfg,long saleId,IReadOnlyList<SaleLine> lines,int paymentCode,CancellationToken ct)
        {
            // InstanceNo 2 gives EE_IN_2 and EE_OUT_2; 0 or below gives the unsuffixed folders.
            var suffix=cfg.InstanceNo>0?$"_{cfg.InstanceNo}":"";var input=Path.Combine(cfg.BasePath,"EE_IN"+suffix);var output=Path.Combine(cfg.BasePath,"EE_OUT"+suffix);
            // A missing base path returns an error before anything is written; the two subfolders
            // are created when absent.
            if(!Directory.Exists(cfg.BasePath))return new("error","ELA Execute non trovato in "+cfg.BasePath,null,"");Directory.CreateDirectory(input);Directory.CreateDirectory(output);
            // The sale id is padded to 8 digits and followed by UTC milliseconds, so a resend of
            // the same sale gets a new name; the file is UTF-8 without a BOM.
            var name=$"ELRAVIA_{saleId:D8}_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}.txt";var tmp=Path.Combine(input,"."+name+".tmp");await File.WriteAllTextAsync(tmp,ReceiptText(lines,paymentCode),new UTF8Encoding(false),ct);File.Move(tmp,Path.Combine(input,name));
            // TimeoutMs is clamped to 3–30 seconds: 60000 waits 30 s and 0 waits 3 s.
            var deadline=DateTime.UtcNow.AddMilliseconds(Math.Clamp(cfg.TimeoutMs,3_000,30_000));var result=Path.Combine(output,name);
            while(DateTime.UtcNow<deadline)
            {
                // An IOException while reading counts as empty text, which returns uncertain at
                // once rather than polling again.
                if(File.Exists(result)){string text;try{text=await File.ReadAllTextAsync(result,ct);}catch(IOException){text="";}
                    // Success needs a whole line reading ESITO: OK, in any case, with an optional
                    // period.
                    var ok=Regex.IsMatch(text,@"(?m)^ESITO[ \t]*:[ \t]*OK\.?[ \t]*\r?$",RegexOptions.IgnoreCase);
                    var receiptMatch=Regex.Match(text,@"Numero\s+Scontrino\s*:\s*([^\r\n]+)",RegexOptions.IgnoreCase);string? receipt=receiptMatch.Success?receiptMatch.Groups[1].Value.Trim():null;
                    var msg=ok?"Scontrino emesso correttamente.":(Regex.Match(text,@"ESITO\s*:\s*([^\r\n]+)",RegexOptions.IgnoreCase) is{Success:true} m?m.Groups[1].Value.Trim():"ELA ha restituito un esito non riconosciuto.");
                    return new(ok?"printed":"uncertain",msg,receipt,name);
                }
                await Task.Delay(350,ct);
            }
            // The receipt file stays in the input folder, so it may still be printed later.
            return new("pending","Scontrino inviato a ELA; esito non ancora ricevuto: verificare la cassa prima di qualsiasi nuovo invio.",null,name);
        }
        /// <summary>Esito dell’invio: <c>printed</c>/<c>uncertain</c>/<c>pending</c>/<c>error</c>.</summary>
        public sealed record Outcome(string Status,string Message,string? ReceiptNumber,string FileName);
    }
