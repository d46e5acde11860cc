using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Xunit;

namespace ZKBridge.Tests
{
    // Ejecuta ZKBridge.exe con mono, como sus llamadores, sobre el lector sustituto (ZKFP_FINGERS)
    public class BridgeTests
    {
        const int W = 80, H = 60;
        static readonly string Exe = typeof(BridgeTests).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ZKBridgeExe").Value;
        readonly string dir = Directory.CreateTempSubdirectory("zkbridge").FullName;

        [Fact]
        public void CaptureGivesTemplateAndWithImageAPngOfTheSensorSize()
        {
            var (stdout, _, code) = Run(Finger(0), "capture");
            Assert.Equal(0, code);
            Assert.Equal(1024, Convert.FromBase64String(stdout.Trim()).Length);

            (stdout, _, code) = Run(Finger(0), "capture", "--with-image");
            Assert.Equal(0, code);
            var json = JsonDocument.Parse(stdout).RootElement;
            Assert.Equal(1024, Convert.FromBase64String(json.GetProperty("template").GetString()).Length);
            string png = json.GetProperty("png").GetString();
            Assert.StartsWith("data:image/png;base64,", png);
            var bytes = Convert.FromBase64String(png.Substring(png.IndexOf(',') + 1));
            Assert.Equal(W, BigEndian(bytes, 16));   // IHDR: ancho y alto
            Assert.Equal(H, BigEndian(bytes, 20));
        }

        // ======== Helpers ========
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
}
