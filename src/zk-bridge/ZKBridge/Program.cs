/*
 * Command-line bridge to a fingerprint reader through libzkfpcsharp. Main initializes the library,
 * opens the first device and runs the subcommand named by the first argument, with finally blocks
 * that close the device and terminate the library. Commands that capture go through CaptureBoth,
 * which polls the reader until a template arrives or a deadline passes. Commands that compare
 * templates open a matching context with DBInit, score pairs with DBMatch and release the context
 * afterwards. Raw scores become 0–100 percentages by dividing by the average self-match score of
 * the templates involved, or by a fixed --scale value. JSON or Base64 results go to standard
 * output; prompts, debug lines and errors go to standard error.
 */
using System;
using System.IO;
using System.Net;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;                      // para PNG
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ZKBridge
{
    /// <summary>
    /// Static entry point plus helpers. The device handle and the JSON serializer are created in
    /// Main and passed or captured explicitly; the class holds no mutable static fields.
    /// </summary>
    class Program
    {
        // ======== Helpers comunes ========
        static int ReadIntParam(IntPtr dev, int code)
        {
            // Reads a 4-byte device parameter into buf and converts it with BitConverter, which
            // uses host byte order. len is passed by ref, so the library can report how many bytes
            // it wrote. Any non-OK return becomes an exception, which Main's outer catch prints as
            // ERR: with exit code 9.
            var buf = new byte[4];
            int len = 4;
            int ret = libzkfpcsharp.zkfp2.GetParameters(dev, code, buf, ref len);
            if (ret != libzkfpcsharp.zkfp.ZKFP_ERR_OK)
                throw new Exception($"GetParameters({code})={ret}");
            return BitConverter.ToInt32(buf, 0);
        }

        /// <summary>
        /// Copies only the first len bytes, so Base64 output and later matching see just the valid
        /// part of the 2048-byte capture buffer. A len larger than tpl.Length makes
        /// Buffer.BlockCopy throw.
        /// </summary>
        static byte[] TrimTpl(byte[] tpl, int len)
        {
            var o = new byte[len];
            Buffer.BlockCopy(tpl, 0, o, 0, len);
            return o;
        }
        static CapturePack CaptureBoth(IntPtr dev, int timeoutMs = 10000)
        {
            // The values read with parameter codes 1 and 2 are used as image width and height, and
            // they size the grayscale buffer as w*h bytes, one byte per pixel.
            int w = ReadIntParam(dev, 1);
            int h = ReadIntParam(dev, 2);
            var img = new byte[w * h];
            var tpl = new byte[2048];
            // len starts at the buffer's full capacity and is passed by ref, so AcquireFingerprint
            // receives the room available and returns the template size.
            int len = tpl.Length;
            // The deadline is in UTC and is checked at the bottom of the loop, so at least one
            // acquisition attempt runs even when timeoutMs is zero or negative.
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            int ret;
            do
            {
                ret = libzkfpcsharp.zkfp2.AcquireFingerprint(dev, img, tpl, ref len);
                if (ret == libzkfpcsharp.zkfp.ZKFP_ERR_OK)
                {
                    // Img is the same array that AcquireFingerprint filled, while Tpl is a trimmed
                    // copy. Len therefore always equals Tpl.Length in the returned pack.
                    return new CapturePack { W = w, H = h, Img = img, Tpl = TrimTpl(tpl, len), Len = len };
                }
                // Waits 50 ms between failed polls. With the default 10000 ms deadline that allows
                // about 200 attempts, fewer if each native call takes time.
                System.Threading.Thread.Sleep(50);
            } while (DateTime.UtcNow < deadline);
            // ret holds the code from the final failed attempt, which helps tell a timeout with no
            // finger apart from a device error.
            throw new Exception($"Timeout capture, last ret={ret}");
        }

        // Compatibilidad: seguimos pudiendo extraer solo la plantilla
        static CaptureResult CaptureTemplate(IntPtr dev, int timeoutMs = 10000)
        {
            // Runs the full capture and drops the image, keeping only the trimmed template and its
            // length.
            var cap = CaptureBoth(dev, timeoutMs);
            return new CaptureResult { Tpl = cap.Tpl, Len = cap.Len };
        }

        static string CaptureBase64(IntPtr dev)
        {
            var res = CaptureTemplate(dev, 10000);
            // Encodes exactly Len bytes, which is the whole trimmed template.
            return Convert.ToBase64String(res.Tpl, 0, res.Len);
        }

        /// <summary>
        /// Strict decoder with no cleanup. Malformed input throws FormatException, which reaches
        /// the outer catch as ERR:. TryDecodeTpl is the lenient alternative used for API data.
        /// </summary>
        static byte[] FromB64(string b64) => Convert.FromBase64String(b64);

        /// <summary>
        /// Maps a user id to the integer key that DBAdd needs. Numeric ids are used as they are,
        /// for example "42" becomes 42. Other ids are hashed with a 23/31 polynomial.
        /// </summary>
        static int SafeFid(string id)
        {
            if (int.TryParse(id, out int n)) return n;
            // unchecked lets the multiply-add wrap around on long ids instead of throwing.
            // Example: "ab" gives 23*31+97 = 810, then 810*31+98 = 25208.
            unchecked
            {
                int h = 23;
                // A null id is treated as empty, so it hashes to the seed 23. Different ids can
                // hash to the same number.
                foreach (char c in id ?? "")
                    h = (h * 31) + c;
                return Math.Abs(h);
            }
        }

        // === Utilidades de imagen ===
        static string PngFromGray(byte[] gray, int w, int h)
        {
            // Expands 8-bit grayscale into a 24-bit bitmap by writing the same byte to the blue,
            // green and red channels. It copies row by row through LockBits, encodes the bitmap as
            // PNG and returns bare Base64; callers add the data:image/png prefix.
            using (var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb))
            {
                var rect = new Rectangle(0, 0, w, h);
                var bd = bmp.LockBits(rect, ImageLockMode.WriteOnly, bmp.PixelFormat);
                try
                {
                    // Stride can be negative for bottom-up bitmaps, so its absolute value is used
                    // to size the row buffer and step between rows.
                    int stride = Math.Abs(bd.Stride);
                    // Useful bytes per row at 3 bytes per pixel. For w=3 that is 9, and a stride
                    // of 12 would leave 3 padding bytes at the end of each row.
                    int bmpRowBytes = w * 3;
                    var row = new byte[stride];
                    // srcIdx runs on across rows without resetting, so gray must hold at least w*h
                    // bytes laid out row after row.
                    int srcIdx = 0;

                    for (int y = 0; y < h; y++)
                    {
                        int idx = 0;
                        for (int x = 0; x < w; x++)
                        {
                            // gray -> copia a R, G y B
                            byte g = gray[srcIdx++];
                            // Format24bppRgb stores each pixel in memory as blue, green, red, so
                            // the three writes follow that byte order.
                            row[idx++] = g; // B
                            row[idx++] = g; // G
                            row[idx++] = g; // R
                        }

                        // The row address is computed in 64-bit arithmetic from Scan0 so large
                        // images do not overflow an int offset.
                        IntPtr dst = new IntPtr(bd.Scan0.ToInt64() + (long)y * stride);
                        // Copies the full stride, padding included, into the locked bitmap row.
                        System.Runtime.InteropServices.Marshal.Copy(row, 0, dst, stride); // <-- copia  el stride completo

                        // Zeroes the padding after each copy. row is zero-filled when allocated,
                        // and each row's pixel bytes are overwritten, so the padding region stays
                        // zero from row to row.
                        if (stride > bmpRowBytes)
                            Array.Clear(row, bmpRowBytes, stride - bmpRowBytes);     // limpia padding
                    }
                }
                finally
                {
                    // Unlocking in finally keeps the bitmap usable for Save, and leaves it
                    // unlocked even if a copy throws.
                    bmp.UnlockBits(bd);
                }

                using (var ms = new MemoryStream())
                {
                    // The PNG is encoded into memory, and ToArray takes exactly the bytes written.
                    bmp.Save(ms, ImageFormat.Png);
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        // ---- Decodificador robusto (quita data:, limpia, soporta base64url y padding) ----
        static byte[] TryDecodeTpl(string s)
        {
            // Null or empty input returns null. The API loader treats null as a failed decode and
            // skips the record.
            if (string.IsNullOrEmpty(s)) return null;
            s = s.Trim();

            // Quita dataURL si vino "data:image/...;base64,XXXX"
            int comma = s.LastIndexOf(',');
            // Strips a data-URL prefix only when the text starts with data: and the last comma is
            // not the final character. Example: "data:x;base64,QUJD" becomes "QUJD".
            if (s.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma >= 0 && comma < s.Length - 1)
                s = s.Substring(comma + 1);

            // Limpia saltos y espacios
            s = s.Replace("\r", "").Replace("\n", "").Replace(" ", "");

            // 1) Intento Base64 estándar
            try { return Convert.FromBase64String(s); } catch { /* sigue */ }

            // 2) Convierte Base64URL -> Base64 estándar y arregla padding
            string b = s.Replace('-', '+').Replace('_', '/');
            // Restores padding that URL-safe Base64 often omits. A 10-character string (remainder
            // 2) gets "==" and an 11-character string (remainder 3) gets "=". Remainder 1 is left
            // alone and fails to decode.
            int m = b.Length % 4;
            if (m == 2) b += "==";
            else if (m == 3) b += "=";
            // Second attempt, using the URL-safe alphabet mapped back to the standard one with
            // padding added.
            try { return Convert.FromBase64String(b); } catch { /* sigue */ }

            // 3) Fallback: por si vino con puntos en lugar de '+'
            if (b.IndexOf('+') < 0 && b.IndexOf('.') >= 0)
            {
                // Last attempt, made only when the text has no '+' but contains '.'. Dots are read
                // as '+' and the padding is fixed again.
                var t = b.Replace('.', '+');
                int m2 = t.Length % 4;
                if (m2 == 2) t += "=="; else if (m2 == 3) t += "=";
                try { return Convert.FromBase64String(t); } catch { /* ignora */ }
            }

            // Reached when all decode attempts throw, or when the third one was skipped.
            return null; // ninguna pista: no parece base64
        }

        // ---- HTTP GET súper simple en .NET 4.x
        static string HttpGet(string url, Dictionary<string, string> headers = null)
        {
            // Synchronous GET with a 30-second timeout. GetResponse throws WebException on
            // non-success status codes, and the exception propagates to the caller.
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.Timeout = 30000;
            if (headers != null)
            {
                foreach (var kv in headers)
                {
                    // Authorization is matched case-insensitively and stored under its canonical
                    // name. Other header names are used as given.
                    if (kv.Key.Equals("Authorization", StringComparison.OrdinalIgnoreCase))
                        req.Headers["Authorization"] = kv.Value; // Bearer xxx
                    else
                        req.Headers[kv.Key] = kv.Value;
                }
            }
            // Reads the whole body as one string. Response and reader are disposed even if reading
            // fails.
            using (var res = (HttpWebResponse)req.GetResponse())
            using (var sr = new StreamReader(res.GetResponseStream()))
                return sr.ReadToEnd();
        }
        private static void PrintUsage()
        {
            // Usage goes to standard error so standard output stays reserved for results.
            Console.Error.WriteLine("Uso:");
            Console.Error.WriteLine("  ZKBridge.exe capture [--with-image]");
            Console.Error.WriteLine("  ZKBridge.exe verify --ref <tplB64> [--min <0-100>] [--debug] [--scale <n>] [--repeat 2] [--with-image]");
            Console.Error.WriteLine("  ZKBridge.exe enroll --id <id> [--debug] [--min <0-100>] [--scale <n>] [--with-image]");
            Console.Error.WriteLine("  ZKBridge.exe match --a <tplB64> --b <tplB64> [--debug] [--scale <n>]");
            Console.Error.WriteLine("  ZKBridge.exe identify --probe <tplB64> --db <file.json> [--debug] [--scale <n>]");
        }

        // ======== MAIN ========
        static int Main(string[] args)
        {
            // With no arguments the program returns 64 before the native library is touched.
            if (args.Length == 0)
            {
                PrintUsage();
                return 64;
            }

            // Init failure is handled outside the try, so Terminate is called here directly and
            // the program returns 1.
            var ret = libzkfpcsharp.zkfp2.Init();
            if (ret != libzkfpcsharp.zkfp.ZKFP_ERR_OK)
            {
                Console.Error.WriteLine($"ErrorInit:{ret}");
                libzkfpcsharp.zkfp2.Terminate();
                return 1;
            }

            // Shared across subcommands. Each command that supports images sets it from its own
            // arguments.
            bool withImage = false;
            try
            {
                // Returns 2 with no device present. The enclosing finally still calls Terminate.
                if (libzkfpcsharp.zkfp2.GetDeviceCount() <= 0)
                {
                    Console.Error.WriteLine("NoDevice");
                    return 2;
                }
                // Only device index 0 is used. A zero handle means the open failed, and the
                // program returns 3.
                var dev = libzkfpcsharp.zkfp2.OpenDevice(0);
                if (dev == IntPtr.Zero)
                {
                    Console.Error.WriteLine("ErrorOpen");
                    return 3;
                }

                // This inner try makes CloseDevice run for every subcommand exit, whether a normal
                // return or an exception.
                try
                {
                    // JavaScriptSerializer turns Dictionary<string, object> into a JSON object and
                    // parses JSON into object[] and Dictionary<string, object>.
                    var json = new System.Web.Script.Serialization.JavaScriptSerializer();

                    // The subcommand name is case-insensitive, but flags are compared as exact,
                    // case-sensitive strings.
                    switch (args[0].ToLowerInvariant())
                    {
                        case "capture":
                            // The flag is found anywhere in args. Without it the output is the
                            // bare template Base64; with it the output is a JSON object with
                            // template and png.
                            withImage = Array.Exists(args, a => a == "--with-image");
                            if (!withImage)
                            {
                                string b64 = CaptureBase64(dev);
                                Console.WriteLine(b64);
                                return 0;
                            }
                            else
                            {
                                // One capture supplies both the template and the matching image,
                                // so the PNG shows the exact impression that was encoded.
                                var cap = CaptureBoth(dev, 10000);
                                string tplB64 = Convert.ToBase64String(cap.Tpl, 0, cap.Len);
                                string pngB64 = PngFromGray(cap.Img, cap.W, cap.H);
                                var dictCap = new Dictionary<string, object>
                                {
                                    ["template"] = tplB64,
                                    ["png"] = "data:image/png;base64," + pngB64
                                };
                                Console.WriteLine(json.Serialize(dictCap));
                                return 0;
                            }

                        // Compares a live capture with a reference template. With --repeat 2 it
                        // also captures a second impression and requires both scores to reach the
                        // threshold.
                        case "verify":
                            {
                                string refB64 = null;
                                bool debug = Array.Exists(args, a => a == "--debug");
                                withImage  = Array.Exists(args, a => a == "--with-image");
                                int minOk = 70;
                                int manualScale = 0;
                                int repeat = 1;

                                // The loop stops one short of the end, so a flag given as the last
                                // argument has no value and is ignored. A repeated flag keeps its
                                // last value.
                                for (int i = 1; i < args.Length - 1; i++)
                                {
                                    if (args[i] == "--ref") refB64 = args[i + 1];
                                    if (args[i] == "--min" && int.TryParse(args[i + 1], out int m))
                                        minOk = Math.Max(0, Math.Min(100, m));
                                    if (args[i] == "--scale" && int.TryParse(args[i + 1], out int s))
                                        manualScale = Math.Max(1, s);
                                    if (args[i] == "--repeat" && int.TryParse(args[i + 1], out int r))
                                        repeat = Math.Max(1, Math.Min(2, r));
                                }
                                if (string.IsNullOrEmpty(refB64))
                                    throw new Exception("verify requiere --ref <tplB64>");

                                // The reference is decoded before any capture, so a bad --ref
                                // fails without waiting for a finger.
                                var reference = FromB64(refB64);
                                // Both captures happen before the matching context is created. The
                                // second one is a separate finger placement.
                                var cap1 = CaptureBoth(dev, 10000);
                                CapturePack cap2 = null;
                                if (repeat == 2) cap2 = CaptureBoth(dev, 10000);

                                IntPtr db = libzkfpcsharp.zkfp2.DBInit();
                                // DBInit failure throws before the try, so DBFree runs only for a
                                // context that was created.
                                if (db == IntPtr.Zero) throw new Exception("DBInit failed");
                                try
                                {
                                    // spr is the reference-to-probe score. The two self-matches
                                    // estimate the highest score each template can reach.
                                    int spr = libzkfpcsharp.zkfp2.DBMatch(db, reference, cap1.Tpl);
                                    int srrRef = libzkfpcsharp.zkfp2.DBMatch(db, reference, reference);
                                    int srrCap = libzkfpcsharp.zkfp2.DBMatch(db, cap1.Tpl, cap1.Tpl);

                                    // The denominator is the average of the two self-matches, at
                                    // least 1. Example: srrRef=100 and srrCap=80 give 90, and
                                    // spr=60 then scores 60/90 = 66.7, rounded to 67, which fails
                                    // the default min of 70.
                                    double selfBase = Math.Max(1, (srrRef + srrCap) / 2.0);
                                    double den = manualScale > 0 ? manualScale : selfBase;

                                    if (debug) Console.Error.WriteLine($"DEBUG raw={spr}, selfMax≈{selfBase:F1}, den={den}");

                                    // The percentage is clamped to 0..100 before rounding, so a
                                    // raw score above the denominator reports 100.
                                    int scorePct = (int)Math.Round(Math.Max(0, Math.Min(100, (spr / den) * 100.0)));

                                    int scorePct2 = -1;
                                    if (repeat == 2)
                                    {
                                        // The stability check compares the two live captures with
                                        // each other, not with the reference. Its denominator
                                        // averages their two self-matches.
                                        int spr2 = libzkfpcsharp.zkfp2.DBMatch(db, cap1.Tpl, cap2.Tpl);
                                        int srr2 = libzkfpcsharp.zkfp2.DBMatch(db, cap2.Tpl, cap2.Tpl);
                                        double den2 = manualScale > 0 ? manualScale : Math.Max(1, (srrCap + srr2) / 2.0);
                                        scorePct2 = (int)Math.Round(Math.Max(0, Math.Min(100, (spr2 / den2) * 100.0)));
                                        if (debug) Console.Error.WriteLine($"DEBUG stabDen={den2}");
                                    }

                                    // With one reading only scorePct decides. With two, both
                                    // scorePct and scorePct2 must reach minOk.
                                    bool pass = (scorePct >= minOk) && (repeat != 2 || scorePct2 >= minOk);

                                    // den is reported so callers can see whether the scale was
                                    // fixed or derived.
                                    var dictVer = new Dictionary<string, object>
                                    {
                                        ["result"] = pass ? "OK" : "LOW_MATCH",
                                        ["score"] = scorePct,
                                        ["min"] = minOk,
                                        ["den"] = den
                                    };

                                    if (withImage)
                                    {
                                        // png always shows the first capture; png2 is added only
                                        // when a second capture exists.
                                        dictVer["png"] = "data:image/png;base64," + PngFromGray(cap1.Img, cap1.W, cap1.H);
                                        if (repeat == 2 && cap2 != null)
                                            dictVer["png2"] = "data:image/png;base64," + PngFromGray(cap2.Img, cap2.W, cap2.H);
                                    }

                                    if (repeat == 2) dictVer["stabilityScore"] = scorePct2;

                                    Console.WriteLine(json.Serialize(dictVer));
                                    return 0;
                                }
                                finally
                                {
                                    libzkfpcsharp.zkfp2.DBFree(db);
                                }
                            }

                        // Loads template records from an HTTP endpoint into memory, then captures
                        // a finger and scores it against every record, reporting the best. --watch
                        // repeats this forever, and --refresh-sec re-downloads the records once
                        // they are old enough.
                        case "identifyapi":
                            {
                                string url = null;
                                string idKey  = "id";
                                string tplKey = "huella";
                                bool debug  = Array.Exists(args, a => a == "--debug");
                                withImage   = Array.Exists(args, a => a == "--with-image");
                                bool watch  = Array.Exists(args, a => a == "--watch");
                                int manualScale = 0;
                                int minOk = 70;
                                string authHeader = null;
                                int refreshSec = 0;
                                // The capture timeout here is fixed at 8 seconds, shorter than the
                                // 10 seconds used by the other commands.
                                int captureTimeoutMs = 8000;

                                for (int i = 1; i < args.Length - 1; i++)
                                {
                                    if (args[i] == "--url") url = args[i + 1];
                                    if (args[i] == "--id-key") idKey = args[i + 1];
                                    // --tpl-key and --huella-key are aliases for the field that
                                    // holds the template.
                                    if (args[i] == "--tpl-key" || args[i] == "--huella-key") tplKey = args[i + 1];
                                    if (args[i] == "--scale" && int.TryParse(args[i + 1], out int s)) manualScale = Math.Max(1, s);
                                    if (args[i] == "--min" && int.TryParse(args[i + 1], out int m)) minOk = Math.Max(0, Math.Min(100, m));
                                    // A refresh interval of 0, the default, keeps the first
                                    // download for the whole run.
                                    if (args[i] == "--refresh-sec" && int.TryParse(args[i + 1], out int rs)) refreshSec = Math.Max(0, rs);
                                    if (args[i] == "--auth") authHeader = args[i + 1];
                                }
                                if (string.IsNullOrEmpty(url))
                                    throw new Exception("identifyapi requiere --url <http(s)://...>");

                                // ---- cache en memoria + refresh
                                DateTime lastFetch = DateTime.MinValue;
                                // lastFetch and baseMem are captured by both lambdas. baseMem is
                                // replaced only after a download parses completely, so a failed
                                // refresh leaves the previous list in place.
                                List<BaseRec> baseMem = null;

                                // Downloads the records, accepts three root shapes, decodes each
                                // template leniently and swaps in the new list. Any HTTP or shape
                                // error is thrown to the caller.
                                Action refreshBase = () =>
                                {
                                    Console.Error.WriteLine("Descargando base desde API...");
                                    var hdrs = new Dictionary<string, string>();
                                    if (!string.IsNullOrEmpty(authHeader)) hdrs["Authorization"] = authHeader;
                                    string body = HttpGet(url, hdrs);

                                    // Soporta array plano, {data:[...]} o {items:[...]}
                                    var root = json.DeserializeObject(body);
                                    object[] arr = null;

                                    // A bare JSON array is used directly. For an object root,
                                    // "data" is tried before "items".
                                    if (root is object[] plain) arr = plain;
                                    else if (root is Dictionary<string, object> dict)
                                    {
                                        if (dict.TryGetValue("data",  out var d)  && d  is object[]) arr = (object[])d;
                                        else if (dict.TryGetValue("items", out var it) && it is object[]) arr = (object[])it;
                                    }
                                    // An object root that has neither key as an array, or any
                                    // other root such as a string, is rejected.
                                    if (arr == null) throw new Exception("La API no devolvió un array ni 'data'/'items' como array");

                                    var fresh = new List<BaseRec>();
                                    int totalRows = 0, withTpl = 0;

                                    for (int idx = 0; idx < arr.Length; idx++)
                                    {
                                        // Array elements that are not JSON objects are skipped and
                                        // not counted in totalRows.
                                        if (!(arr[idx] is Dictionary<string, object> obj)) continue;
                                        totalRows++;

                                        string id = "";
                                        // Convert.ToString turns numeric ids into text. A missing
                                        // or null id becomes an empty string but does not exclude
                                        // the record.
                                        if (obj.ContainsKey(idKey) && obj[idKey] != null)
                                            id = Convert.ToString(obj[idKey]);

                                        string tplB64 = null;
                                        if (obj.ContainsKey(tplKey) && obj[tplKey] != null)
                                            tplB64 = Convert.ToString(obj[tplKey]);

                                        // Blank or very short template values are skipped without
                                        // a debug message, so they count in totalRows but not in
                                        // withTpl.
                                        if (string.IsNullOrWhiteSpace(tplB64) || tplB64.Length < 20) continue;

                                        var decoded = TryDecodeTpl(tplB64);
                                        if (decoded != null)
                                        {
                                            // The whole source row is kept, so a match can return
                                            // the full user object as "usuario".
                                            fresh.Add(new BaseRec { Id = id, Tpl = decoded, Row = obj });
                                            withTpl++;
                                        }
                                        else
                                        {
                                            if (debug) Console.Error.WriteLine("DEBUG decode FAIL id=" + id);
                                        }
                                    }

                                    baseMem = fresh;
                                    lastFetch = DateTime.UtcNow;
                                    // Reports valid templates out of object rows. For example,
                                    // "Base cargada: 8/10" means two rows had no usable template.
                                    Console.Error.WriteLine("Base cargada: " + withTpl + "/" + totalRows + " huellas válidas.");
                                };

                                // ---- primera carga
                                refreshBase();

                                // Created after the first download, so a failed initial fetch
                                // never opens a context. That failure reaches the outer catch and
                                // exits with code 9.
                                IntPtr db = libzkfpcsharp.zkfp2.DBInit();
                                if (db == IntPtr.Zero) throw new Exception("DBInit failed");
                                try
                                {
                                    // One identification round: refresh the records if due,
                                    // capture, then score against every record. Returns null when
                                    // the capture fails so the caller can choose how to report it.
                                    Func<Dictionary<string, object>> doOnce = () =>
                                    {
                                        // Example with refreshSec=60: a round starting 60 or more
                                        // seconds after the last successful fetch downloads again.
                                        // A failed refresh only logs a warning and leaves
                                        // lastFetch unchanged, so the next round tries again.
                                        if (refreshSec > 0 && (DateTime.UtcNow - lastFetch).TotalSeconds >= refreshSec)
                                        {
                                            try { refreshBase(); }
                                            catch (Exception ex) { Console.Error.WriteLine("WARN refresh base: " + ex.Message); }
                                        }

                                        Console.Error.WriteLine("Esperando dedo...");
                                        CapturePack cap;
                                        // A capture timeout or device error is not fatal here. It
                                        // turns into a null result.
                                        try { cap = CaptureBoth(dev, captureTimeoutMs); }
                                        catch (Exception exCap)
                                        {
                                            if (debug) Console.Error.WriteLine("DEBUG capture: " + exCap.Message);
                                            return null;
                                        }
                                        byte[] probe = cap.Tpl;

                                        // The probe's self-match is computed once per capture and
                                        // reused for every record's denominator.
                                        int srrProbe = libzkfpcsharp.zkfp2.DBMatch(db, probe, probe);
                                        if (debug) Console.Error.WriteLine("DEBUG spp=" + srrProbe);

                                        string bestId = "";
                                        int bestIdx = -1;
                                        // best starts at -1, so the first record scoring 0 or more
                                        // becomes the leader. With an empty list the result keeps
                                        // index -1 and score -1 and reports NO_MATCH.
                                        int best = -1;
                                        double bestDen = 0;
                                        Dictionary<string, object> bestRow = null;

                                        for (int k = 0; k < baseMem.Count; k++)
                                        {
                                            var rec = baseMem[k];

                                            int spr = libzkfpcsharp.zkfp2.DBMatch(db, probe, rec.Tpl);
                                            int srr = libzkfpcsharp.zkfp2.DBMatch(db, rec.Tpl, rec.Tpl);

                                            // Each record gets its own denominator. Example:
                                            // srrProbe=90 and srr=110 give 100, so a raw 75 scores
                                            // 75.
                                            double den = manualScale > 0 ? manualScale : Math.Max(1, (srrProbe + srr) / 2.0);
                                            int pct = (int)Math.Round(Math.Max(0, Math.Min(100, (spr / den) * 100.0)));

                                            if (debug)
                                                Console.Error.WriteLine("DEBUG idx=" + k + " id='" + rec.Id + "' raw=" + spr + " srr=" + srr + " den=" + den + " score=" + pct);

                                            // Strict greater-than means ties keep the earliest
                                            // record in list order.
                                            if (pct > best)
                                            {
                                                best = pct;
                                                bestId = rec.Id;
                                                bestIdx = k;
                                                bestDen = den;
                                                bestRow = rec.Row;
                                            }
                                        }

                                        bool ok = best >= minOk;

                                        // The id is blanked unless the threshold is met, but
                                        // index, score and den of the best candidate are always
                                        // reported.
                                        var dictId = new Dictionary<string, object>
                                        {
                                            ["result"] = ok ? "OK" : "NO_MATCH",
                                            ["id"] = ok ? bestId : "",
                                            ["index"] = bestIdx,
                                            ["score"] = best,
                                            ["min"] = minOk,
                                            ["den"] = bestDen
                                        };
                                        // The matched user's full source row is attached only on
                                        // success.
                                        if (ok && bestRow != null) dictId["usuario"] = bestRow;
                                        // Imagen opcional (misma nomenclatura que en verify/enroll)
                                        if (withImage) dictId["png"] = "data:image/png;base64," + PngFromGray(cap.Img, cap.W, cap.H);
                                        return dictId;
                                    };

                                    if (!watch)
                                    {
                                        // Single-shot mode always prints one JSON line. A failed
                                        // capture prints a NO_FINGER object instead.
                                        var once = doOnce();
                                        if (once != null)
                                            Console.WriteLine(json.Serialize(once));
                                        else
                                            Console.WriteLine("{\"result\":\"NO_FINGER\"}"); // fallback si algo falló

                                        return 0;
                                    }
                                    else
                                    {
                                        Console.Error.WriteLine("WATCH MODE activo. Ctrl+C para salir.");
                                        // Runs until the process is killed, so the DBFree in the
                                        // finally is not reached on that path. Failed captures
                                        // print nothing and are retried after 100 ms.
                                        while (true)
                                        {
                                            var res = doOnce();
                                            if (res != null)
                                            {
                                                Console.WriteLine(json.Serialize(res));
                                                // Flushing after each result lets a process reading
                                                // the pipe receive every match as it happens.
                                                Console.Out.Flush();
                                            }
                                            System.Threading.Thread.Sleep(100);
                                        }
                                    }
                                }
                                finally
                                {
                                    libzkfpcsharp.zkfp2.DBFree(db);
                                }
                            }

                        // Takes 1 to 3 readings, checks that every pair of readings matches well
                        // enough, and merges them into one template with DBMerge. Below-threshold
                        // stability prints a FAIL object with exit code 0 instead of throwing.
                        case "enroll":
                            {
                                // Parse args
                                string id = null;
                                bool debug = Array.Exists(args, a => a == "--debug");
                                withImage  = Array.Exists(args, a => a == "--with-image");
                                int minOk = 70;
                                int manualScale = 0; // 0 = usar denominador propio; >0 = fijo
                                int readings = 3;    // 1..3

                                for (int i = 1; i < args.Length - 1; i++)
                                {
                                    // The id is only echoed in the output; it does not affect
                                    // capture or merging.
                                    if (args[i] == "--id")
                                    {
                                        id = args[i + 1];
                                    }
                                    if (args[i] == "--min" && int.TryParse(args[i + 1], out int m)) minOk = Math.Max(0, Math.Min(100, m));
                                    if (args[i] == "--scale" && int.TryParse(args[i + 1], out int s)) manualScale = Math.Max(1, s);
                                    // The reading count is clamped to 1..3, matching the three
                                    // template slots DBMerge takes.
                                    if (args[i] == "--readings" && int.TryParse(args[i + 1], out int r)) readings = Math.Max(1, Math.Min(3, r));
                                }

                                IntPtr db = libzkfpcsharp.zkfp2.DBInit();
                                if (db == IntPtr.Zero) throw new Exception("DBInit failed");
                                try
                                {
                                    // Each pack is converted so the images stay available for the
                                    // optional PNG.
                                    var caps = new List<CaptureResult>();
                                    for (int i = 0; i < readings; i++)
                                    {
                                        Console.Error.WriteLine($"Coloque el dedo ({i + 1}/{readings})...");
                                        caps.Add(capturePackToCaptureResult(CaptureBoth(dev, 10000)));
                                    }

                                    // Matriz de estabilidad (entre pares)
                                    var raws = new List<int>();
                                    // Scores every unordered pair once: 3 readings give 3 pairs, 2
                                    // give 1, and 1 gives none.
                                    for (int i = 0; i < caps.Count; i++)
                                    for (int j = i + 1; j < caps.Count; j++)
                                        raws.Add(libzkfpcsharp.zkfp2.DBMatch(db, caps[i].Tpl, caps[j].Tpl));

                                    // Autodetección de escala: promedio de los self-match
                                    double selfMax = 1.0;
                                    // readings is at least 1, so the list is never empty here. The
                                    // denominator is the mean self-match, at least 1.
                                    if (caps.Count > 0)
                                    {
                                        var selfs = caps.Select(c => libzkfpcsharp.zkfp2.DBMatch(db, c.Tpl, c.Tpl)).ToList();
                                        selfMax = Math.Max(1, selfs.Average());
                                    }

                                    // A --scale value overrides the averaged self-match.
                                    double den = manualScale > 0 ? manualScale : selfMax;

                                    if (debug)
                                    {
                                        Console.Error.WriteLine($"DEBUG raw scores: {string.Join(", ", raws)} | selfMax≈{selfMax:F1} | den={den}");
                                    }

                                    // Función local para score por par
                                    Func<int, int> toPct = s =>
                                    {
                                        // Same clamp-then-round rule as verify. Example: raw 72
                                        // with den 80 gives 90.
                                        double pct = (s / den) * 100.0;
                                        if (pct < 0) pct = 0;
                                        if (pct > 100) pct = 100;
                                        return (int)Math.Round(pct);
                                    };

                                    // Scores stay in the same order as raws because both come from
                                    // the same i<j loop order.
                                    var scores = raws.Select(toPct).ToList();
                                    var dictScores = new Dictionary<string, int>();
                                    int idx = 0;
                                    // idx follows the i<j order again, so readings 1-2, 1-3 and
                                    // 2-3 become keys score12, score13 and score23.
                                    for (int i = 0; i < caps.Count; i++)
                                        for (int j = i + 1; j < caps.Count; j++)
                                            dictScores[$"score{i + 1}{j + 1}"] = scores[idx++];

                                    // Validar estabilidad: todas >= minOk
                                    if (scores.Any(s => s < minOk))
                                    {
                                        // Any single pair below minOk rejects the enrollment. With
                                        // one reading there are no pairs, so the check passes.
                                        var fail = new Dictionary<string, object>
                                        {
                                            ["result"] = "FAIL",
                                            ["reason"] = "LOW_STABILITY",
                                            ["min"] = minOk,
                                            ["den"] = den,
                                            ["scores"] = dictScores
                                        };

                                        // The preview image is always the first reading.
                                        if (withImage && caps.Count > 0)
                                            fail["png"] = "data:image/png;base64," + PngFromGray(caps[0].Img, caps[0].W, caps[0].H);

                                        Console.WriteLine(json.Serialize(fail));
                                        return 0;
                                    }

                                    // Construir plantilla
                                    var outTpl = new byte[2048];
                                    // outLen starts at buffer capacity and returns the merged
                                    // template size.
                                    int outLen = outTpl.Length;

                                    // Missing readings are filled with the first one, so a single
                                    // reading is passed to DBMerge three times.
                                    int merr = libzkfpcsharp.zkfp2.DBMerge(
                                        db,
                                        caps[0].Tpl,
                                        caps.Count > 1 ? caps[1].Tpl : caps[0].Tpl,
                                        caps.Count > 2 ? caps[2].Tpl : caps[0].Tpl,
                                        outTpl, ref outLen
                                    );
                                    // A merge error throws and reaches the outer catch, so no
                                    // partial template is printed.
                                    if (merr != libzkfpcsharp.zkfp.ZKFP_ERR_OK) throw new Exception($"DBMerge={merr}");

                                    // Only the outLen bytes actually produced are encoded.
                                    string tplB64 = Convert.ToBase64String(outTpl, 0, outLen);
                                    // A missing --id is reported as an empty string.
                                    var ok = new Dictionary<string, object>
                                    {
                                        ["result"]   = "OK",
                                        ["id"]       = id ?? "",
                                        ["template"] = tplB64,
                                        ["min"]      = minOk,
                                        ["den"]      = den,
                                        ["scores"]   = dictScores
                                    };

                                    if (withImage && caps.Count > 0)
                                        ok["png"] = "data:image/png;base64," + PngFromGray(caps[0].Img, caps[0].W, caps[0].H);

                                    Console.WriteLine(json.Serialize(ok));
                                    return 0;
                                }
                                finally
                                {
                                    libzkfpcsharp.zkfp2.DBFree(db);
                                }
                            }


                        // Scores two given templates against each other without using the sensor,
                        // although the device must still open for Main to reach this point.
                        case "match":
                            {
                                string aB64 = null, bB64 = null;
                                bool debug = Array.Exists(args, x => x == "--debug");
                                int manualScale = 0; // opcional

                                for (int i = 1; i < args.Length - 1; i++)
                                {
                                    if (args[i] == "--a") aB64 = args[i + 1];
                                    if (args[i] == "--b") bB64 = args[i + 1];
                                    if (args[i] == "--scale" && int.TryParse(args[i + 1], out int s)) manualScale = Math.Max(1, s);
                                }

                                // Both templates are required; an absent one throws and exits with
                                // code 9.
                                if (string.IsNullOrEmpty(aB64) || string.IsNullOrEmpty(bB64))
                                    throw new Exception("match requiere --a y --b");

                                // Contexto ZKFinger para poder autodetectar la escala por dispositivo/lector
                                IntPtr db = libzkfpcsharp.zkfp2.DBInit();
                                // A context is still needed because DBMatch takes one, even though
                                // nothing is added to it.
                                if (db == IntPtr.Zero) throw new Exception("DBInit failed");

                                try
                                {
                                    // Strict decoding: invalid Base64 throws inside the try, and
                                    // the finally still frees the context.
                                    var a = FromB64(aB64);
                                    var b = FromB64(bB64);

                                    // Match REAL actual
                                    int spr = libzkfpcsharp.zkfp2.DBMatch(db, a, b);

                                    // Mejor match conocido con A vs A y B vs B
                                    int srrA = libzkfpcsharp.zkfp2.DBMatch(db, a, a);
                                    // Each template's self-match estimates its top possible score.
                                    int srrB = libzkfpcsharp.zkfp2.DBMatch(db, b, b);

                                    // Example: srrA=100 and srrB=60 give 80, so a cross score of
                                    // 64 yields 80 percent.
                                    double selfMax = Math.Max(1, (srrA + srrB) / 2.0);
                                    double den = manualScale > 0 ? manualScale : selfMax;

                                    if (debug)
                                        Console.Error.WriteLine($"DEBUG raw={spr}, selfMax≈{selfMax:F1}, den={den}");

                                    // Clamped to 0..100 before rounding.
                                    double pct = (spr / den) * 100.0;
                                    if (pct < 0) pct = 0;
                                    if (pct > 100) pct = 100;

                                    // This command has no --min flag; the pass mark is fixed at 80
                                    // in the result below.
                                    int score = (int)Math.Round(pct);

                                    // Respuesta JSON
                                    var dictResult = new Dictionary<string, object>
                                    {
                                        ["score"] = score,
                                        ["result"] = (score >= 80 ? "OK" : "LOW_MATCH"),
                                        ["den"] = den
                                    };
                                    // Output holds the score, result and den only, with no
                                    // template or image.
                                    Console.WriteLine(json.Serialize(dictResult));
                                    return 0;
                                }
                                finally
                                {
                                    libzkfpcsharp.zkfp2.DBFree(db);
                                }
                            }

                        // One-to-many identification against a JSON file. Every user's template is
                        // added to the matching context under an integer key, DBIdentify picks the
                        // best candidate, and its raw score is normalized like the other commands.
                        case "identify":
                            {
                                string probeB64 = null;
                                string dbFile = null;
                                bool debug = Array.Exists(args, x => x == "--debug");
                                int manualScale = 0; // opcional: si lo pasas, se usa como denominador fijo

                                for (int i = 1; i < args.Length - 1; i++)
                                {
                                    if (args[i] == "--probe") probeB64 = args[i + 1];
                                    if (args[i] == "--db") dbFile = args[i + 1];
                                    if (args[i] == "--scale" && int.TryParse(args[i + 1], out int s)) manualScale = Math.Max(1, s);
                                }
                                if (string.IsNullOrEmpty(probeB64) || string.IsNullOrEmpty(dbFile))
                                    throw new Exception("identify requiere --probe y --db");

                                // The whole file is read at once, then mapped onto DbRoot, whose
                                // users list holds id and template strings.
                                string raw = File.ReadAllText(dbFile);
                                // A null deserialization result falls back to an empty DbRoot,
                                // which adds no users.
                                var root = json.Deserialize<DbRoot>(raw) ?? new DbRoot();

                                IntPtr db = libzkfpcsharp.zkfp2.DBInit();
                                if (db == IntPtr.Zero) throw new Exception("DBInit failed");
                                try
                                {
                                    // Maps the numeric key back to the original id string. If two
                                    // ids produce the same key, the later id replaces the earlier
                                    // one.
                                    var idsPorFid = new Dictionary<int, string>(); // fid -> id del usuario
                                    foreach (var u in root.users)
                                    {
                                        // Each template is decoded strictly, so one bad entry
                                        // aborts the whole command through the outer catch.
                                        var tpl = FromB64(u.template);
                                        int fid = SafeFid(u.id);
                                        idsPorFid[fid] = u.id;
                                        // An add failure throws with the user id, and the finally
                                        // still clears and frees the context.
                                        int aerr = libzkfpcsharp.zkfp2.DBAdd(db, fid, tpl);
                                        if (aerr != libzkfpcsharp.zkfp.ZKFP_ERR_OK)
                                            throw new Exception($"DBAdd fid={u.id} => {aerr}");
                                    }

                                    var probe = FromB64(probeB64);

                                    // Both outputs start at -1 and are filled by reference by
                                    // DBIdentify.
                                    int outFid = -1, outScore = -1;
                                    // idRet decides OK or NO_MATCH below, while outScore feeds the
                                    // percentage whatever the outcome.
                                    int idRet = libzkfpcsharp.zkfp2.DBIdentify(db, probe, ref outFid, ref outScore);

                                    // Autodetección de escala como en "verify"
                                    // Comparación de control: probe contra sí mismo → máximo alcanzable por el lector
                                    int srrProbe = libzkfpcsharp.zkfp2.DBMatch(db, probe, probe);
                                    // The denominator here is only the probe's self-match, not an
                                    // average of two. Example: outScore 45 with srrProbe 90 gives
                                    // 50.
                                    double selfMax = Math.Max(1, srrProbe);
                                    double den = manualScale > 0 ? manualScale : selfMax;

                                    if (debug)
                                        Console.Error.WriteLine($"DEBUG raw={outScore}, selfMax≈{selfMax:F1}, den={den}");

                                    // Normalizar a 0..100 con den autodetectado
                                    double pct = (outScore / den) * 100.0;
                                    if (pct < 0) pct = 0;
                                    if (pct > 100) pct = 100;
                                    int score = (int)Math.Round(pct);

                                    // On success the numeric key is turned back into the user's id
                                    // string; otherwise the id is empty.
                                    var dictFinal = new Dictionary<string, object>
                                    {
                                        ["id"]     = idRet == libzkfpcsharp.zkfp.ZKFP_ERR_OK ? idsPorFid[outFid] : "",
                                        ["score"]  = score,
                                        ["result"] = idRet == libzkfpcsharp.zkfp.ZKFP_ERR_OK ? "OK" : "NO_MATCH",
                                        ["den"]    = den
                                    };
                                    Console.WriteLine(json.Serialize(dictFinal));
                                    return 0;
                                }
                                finally
                                {
                                    // Stored templates are cleared before the context is freed.
                                    libzkfpcsharp.zkfp2.DBClear(db);
                                    libzkfpcsharp.zkfp2.DBFree(db);
                                }
                            }

                        default:
                            PrintUsage();
                            // An unknown subcommand prints usage and returns 65, after the device
                            // has already been opened; the finally closes it.
                            return 65; // uso inválido
                    }
                }
                finally
                {
                    // Runs for every path inside the command switch, including exceptions, before
                    // the outer finally terminates the library.
                    libzkfpcsharp.zkfp2.CloseDevice(dev);
                }
            }
            catch (Exception ex)
            {
                // Every exception from argument checks, captures, decoding, HTTP or native calls
                // ends here as one ERR: line with exit code 9.
                Console.Error.WriteLine("ERR:" + ex.Message);
                return 9;
            }
            finally
            {
                // Pairs with the successful Init. It runs after the device is closed and after
                // every return inside the outer try.
                libzkfpcsharp.zkfp2.Terminate();
            }
        }

        internal static CaptureResult capturePackToCaptureResult(CapturePack capturePack)
        {
            // Copies references only, so the returned object shares the Tpl and Img arrays with
            // the pack.
            return new CaptureResult
            {
                Tpl = capturePack.Tpl,
                Len = capturePack.Len,
                Img = capturePack.Img,
                W   = capturePack.W,
                H   = capturePack.H
            };
        }

        // ======== Modelos auxiliares ========
        class DbRoot
        {
            /// <summary>
            /// Starts as an empty list, so a file without "users" adds nothing and DBIdentify runs
            /// on an empty context.
            /// </summary>
            public List<UserTpl> users { get; set; } = new List<UserTpl>();
        }
        class UserTpl
        {
            /// <summary>
            /// Defaults to empty strings. An entry with no template decodes to zero bytes, and
            /// SafeFid hashes an empty id to 23.
            /// </summary>
            public string id { get; set; } = "";
            public string template { get; set; } = "";
        }
    }
}
