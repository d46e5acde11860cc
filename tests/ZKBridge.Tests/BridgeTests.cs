using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace ZKBridge.Tests
{
    // Ejecuta ZKBridge.exe con mono, como sus llamadores, sobre el lector sustituto (ZKFP_FINGERS)
    public class BridgeTests : IDisposable
    {
        const int W = 80, H = 60;
        static readonly string Exe = typeof(BridgeTests).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ZKBridgeExe").Value;
        readonly string dir = Directory.CreateTempSubdirectory("zkbridge").FullName;

        public void Dispose() => Directory.Delete(dir, true);

        [Fact]
        public void CaptureGivesTemplateAndWithImageAPngOfTheSensorSize()
        {
            var (stdout, _, code) = Run(Finger(0), "capture");
            Assert.Equal(0, code);
            Assert.Equal(1024, Convert.FromBase64String(stdout.Trim()).Length);

            (stdout, _, code) = Run(Finger(0), "capture", "--with-image");
            Assert.Equal(0, code);
            var json = Json(stdout);
            Assert.Equal(1024, Convert.FromBase64String(json.GetProperty("template").GetString()).Length);
            string png = json.GetProperty("png").GetString();
            Assert.StartsWith("data:image/png;base64,", png);
            var bytes = Convert.FromBase64String(png.Substring(png.IndexOf(',') + 1));
            Assert.Equal(W, BigEndian(bytes, 16));   // IHDR: ancho y alto
            Assert.Equal(H, BigEndian(bytes, 20));
        }

        [Fact]
        public void MatchTellsOneFingerFromTwo()
        {
            string a1 = Template(Finger(0)), a2 = Template(Finger(0, 2)), b = Template(Finger(1));
            Assert.Equal("OK", Json(Run(Finger(0), "match", "--a", a1, "--b", a2).Out).GetProperty("result").GetString());
            Assert.Equal("LOW_MATCH", Json(Run(Finger(0), "match", "--a", a1, "--b", b).Out).GetProperty("result").GetString());

            var (_, stderr, code) = Run(Finger(0), "match", "--a", a1, "--b", "no es base64!");
            Assert.Equal(9, code);
            Assert.StartsWith("ERR:", stderr);
        }

        [Fact]
        public void VerifyAcceptsTheReferenceFingerOnly()
        {
            string refA = Template(Finger(0));
            var ok = Json(Run(Finger(0, 2), "verify", "--ref", refA, "--min", "80").Out);
            Assert.Equal("OK", ok.GetProperty("result").GetString());
            Assert.True(ok.GetProperty("score").GetInt32() >= 80);
            Assert.Equal("LOW_MATCH", Json(Run(Finger(1), "verify", "--ref", refA, "--min", "80").Out).GetProperty("result").GetString());

            var twice = Json(Run(Fingers(Finger(0, 2), Finger(0)), "verify", "--ref", refA, "--repeat", "2", "--with-image").Out);
            Assert.Equal("OK", twice.GetProperty("result").GetString());
            Assert.True(twice.GetProperty("stabilityScore").GetInt32() >= 70);
            Assert.StartsWith("data:image/png;base64,", twice.GetProperty("png").GetString());
            Assert.StartsWith("data:image/png;base64,", twice.GetProperty("png2").GetString());

            var (_, stderr, code) = Run(Finger(0), "verify");
            Assert.Equal(9, code);
            Assert.Contains("ERR:verify requiere --ref", stderr);
        }

        [Fact]
        public void EnrollMergesAgreeingReadingsAndRejectsDisagreeingOnes()
        {
            var ok = Json(Run(Fingers(Finger(0), Finger(0, 2), Finger(0)), "enroll", "--id", "5").Out);
            Assert.Equal("OK", ok.GetProperty("result").GetString());
            Assert.Equal("5", ok.GetProperty("id").GetString());
            var match = Json(Run(Finger(0), "match", "--a", ok.GetProperty("template").GetString(), "--b", Template(Finger(0, 2))).Out);
            Assert.Equal("OK", match.GetProperty("result").GetString());

            var fail = Json(Run(Fingers(Finger(0), Finger(1), Finger(2)), "enroll", "--id", "5").Out);
            Assert.Equal("FAIL", fail.GetProperty("result").GetString());
            Assert.Equal("LOW_STABILITY", fail.GetProperty("reason").GetString());
            Assert.Equal(new[] { "score12", "score13", "score23" }, fail.GetProperty("scores").EnumerateObject().Select(p => p.Name));

            // Con --readings 2 solo se toman dos lecturas: el tercer dedo, distinto, no cuenta
            var two = Json(Run(Fingers(Finger(0), Finger(0, 2), Finger(1)), "enroll", "--id", "5", "--readings", "2").Out);
            Assert.Equal("OK", two.GetProperty("result").GetString());
            Assert.Equal(new[] { "score12" }, two.GetProperty("scores").EnumerateObject().Select(p => p.Name));
        }

        [Fact]
        public void IdentifyAnswersTheUserIdOfTheProbe()
        {
            string db = Path.Combine(dir, "users.json");
            File.WriteAllText(db, JsonSerializer.Serialize(new
            {
                users = new[] { new { id = "7", template = Template(Finger(1)) }, new { id = "ana", template = Template(Finger(0)) } }
            }));
            Func<string, JsonElement> identify = probe => Json(Run(Finger(0), "identify", "--probe", probe, "--db", db).Out);

            var ana = identify(Template(Finger(0, 2)));
            Assert.Equal("OK", ana.GetProperty("result").GetString());
            Assert.Equal("ana", ana.GetProperty("id").GetString());
            Assert.Equal("7", identify(Template(Finger(1))).GetProperty("id").GetString());
            var none = identify(Template(Finger(2)));
            Assert.Equal("NO_MATCH", none.GetProperty("result").GetString());
            Assert.Equal("", none.GetProperty("id").GetString());
        }

        [Fact]
        public void IdentifyApiFindsTheUserAmongThoseTheApiServes()
        {
            string anaTpl = Template(Finger(0));
            string rows = JsonSerializer.Serialize(new[]
            {
                new { uid = "u1", nombre = "Luis", tpl = Template(Finger(1)) },
                new { uid = "u2", nombre = "Ana", tpl = anaTpl }
            });
            using (var api = new UsersApi("{\"data\":" + rows + "}"))
            {
                string[] args = { "identifyapi", "--url", api.Url, "--id-key", "uid", "--tpl-key", "tpl", "--auth", "Bearer secreto" };
                var ok = Json(Run(Finger(0, 2), args).Out);
                Assert.Equal("Bearer secreto", api.Authorization);
                Assert.Equal("OK", ok.GetProperty("result").GetString());
                Assert.Equal("u2", ok.GetProperty("id").GetString());
                Assert.Equal("Ana", ok.GetProperty("usuario").GetProperty("nombre").GetString());
                Assert.Equal(anaTpl, ok.GetProperty("usuario").GetProperty("tpl").GetString());

                Assert.Equal("NO_MATCH", Json(Run(Finger(2), args).Out).GetProperty("result").GetString());
            }
        }

        [Fact]
        public async Task IdentifyApiReadsEveryWrappingAndWatchesFingerAfterFinger()
        {
            string tpl = Template(Finger(0));
            // base64url sin relleno, como lo devuelven algunas APIs
            string tplUrl = tpl.Replace('+', '-').Replace('/', '_').TrimEnd('=');
            string plain = "[{\"id\":1,\"huella\":\"" + tpl + "\"}]";
            foreach (var body in new[] { "{\"items\":[{\"id\":1,\"huella\":\"" + tplUrl + "\"}]}", plain })
            using (var api = new UsersApi(body))
            {
                var ok = Json(Run(Finger(0, 2), "identifyapi", "--url", api.Url).Out);
                Assert.Equal("OK", ok.GetProperty("result").GetString());
                Assert.Equal("1", ok.GetProperty("id").GetString());
            }

            using (var api = new UsersApi(plain))
            using (var p = Start(Fingers(Finger(0, 2), Finger(1)), new[] { "identifyapi", "--url", api.Url, "--watch" }))
            {
                try
                {
                    foreach (var expected in new[] { "OK", "NO_MATCH" })
                    {
                        string line = await p.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30));
                        Assert.Equal(expected, Json(line).GetProperty("result").GetString());
                    }
                }
                finally
                {
                    p.Kill(true);
                }
            }
        }

        [Fact]
        public void CommandLineExitCodes()
        {
            var (_, stderr, code) = Run(Finger(0));
            Assert.Equal(64, code);
            Assert.StartsWith("Uso:", stderr);
            (_, stderr, code) = Run(Finger(0), "bogus");
            Assert.Equal(65, code);
            Assert.StartsWith("Uso:", stderr);
            (_, stderr, code) = Run(null, "capture");
            Assert.Equal(2, code);
            Assert.Equal("NoDevice", stderr.Trim());
        }

        // ======== Helpers ========
        static JsonElement Json(string stdout) => JsonDocument.Parse(stdout).RootElement;

        static string Template(string finger) => Run(finger, "capture").Out.Trim();

        static int BigEndian(byte[] b, int i) => (b[i] << 24) | (b[i + 1] << 16) | (b[i + 2] << 8) | b[i + 3];

        // Dedo sintético (espiral de crestas) en PGM; lectura 2 = el mismo dedo, algo desplazado y con ruido
        string Finger(int dedo, int lectura = 1)
        {
            var (cx, cy, periodo, giro) = new[] { (0.45, 0.55, 8.0, 1), (0.6, 0.4, 11.0, -2), (0.35, 0.35, 6.0, 3) }[dedo];
            var rnd = new Random(dedo * 10 + lectura);
            double d = lectura == 1 ? 0 : 0.5, ganancia = lectura == 1 ? 1 : 0.85, ruido = lectura == 1 ? 0 : 25;
            var px = new byte[W * H];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    double X = x - cx * W - d, Y = y - cy * H + d;
                    double v = 127.5 + 127.5 * ganancia * Math.Sin(2 * Math.PI * Math.Sqrt(X * X + Y * Y) / periodo + giro * Math.Atan2(Y, X))
                        + (rnd.NextDouble() * 2 - 1) * ruido;
                    px[y * W + x] = (byte)Math.Clamp(Math.Round(v), 0, 255);
                }
            string path = Path.Combine(dir, $"dedo{dedo}-{lectura}.pgm");
            File.WriteAllBytes(path, Encoding.ASCII.GetBytes($"P5\n{W} {H}\n255\n").Concat(px).ToArray());
            return path;
        }

        static string Fingers(params string[] paths) => string.Join(Path.PathSeparator, paths);

        static (string Out, string Err, int Code) Run(string fingers, params string[] args)
        {
            using var p = Start(fingers, args);
            var err = p.StandardError.ReadToEndAsync();
            string stdout = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(60000), "ZKBridge no terminó");
            return (stdout, err.Result, p.ExitCode);
        }

        static Process Start(string fingers, string[] args)
        {
            var psi = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(Exe);
            foreach (var a in args) psi.ArgumentList.Add(a);
            if (fingers == null) psi.Environment.Remove("ZKFP_FINGERS");
            else psi.Environment["ZKFP_FINGERS"] = fingers;
            return Process.Start(psi);
        }
    }

    // API de usuarios de la prueba: HttpListener en 127.0.0.1 que sirve un cuerpo JSON
    sealed class UsersApi : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public string Url { get; }
        public string Authorization { get; private set; }

        public UsersApi(string body)
        {
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();
            Url = $"http://127.0.0.1:{port}/usuarios/";
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var ctx = await listener.GetContextAsync();
                    Authorization = ctx.Request.Headers["Authorization"];
                    var bytes = Encoding.UTF8.GetBytes(body);
                    ctx.Response.ContentType = "application/json";
                    await ctx.Response.OutputStream.WriteAsync(bytes);
                    ctx.Response.Close();
                }
            });
        }

        public void Dispose() => listener.Close();
    }
}
