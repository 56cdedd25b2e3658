using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using CodexLauncher;

namespace App.Tests
{
    /// <summary>Headless Debian Chromium showing the desktop stand-in page (stubs/desktop), with DevTools on loopback.</summary>
    internal sealed class ChromiumHost : IDisposable
    {
        private readonly Process _process;
        /// <summary>
        /// A profile per instance, so hosts running side by side never share Chromium state.
        /// </summary>
        private readonly string _profile = Path.Combine(Path.GetTempPath(), "overlay-chromium-" + Guid.NewGuid().ToString("N"));
        public int Port { get; }

        public ChromiumHost(string query = "")
        {
            string page = new Uri(Path.Combine(RelayStub.RepoRoot, "stubs", "desktop", "index.html")).AbsoluteUri + query;
            Directory.CreateDirectory(_profile);
            // Port 0: Chromium takes a free port and writes it to DevToolsActivePort.
            _process = Process.Start(new ProcessStartInfo("/usr/bin/chromium",
                "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking " +
                "--disable-component-update --disable-sync --remote-debugging-address=127.0.0.1 --remote-debugging-port=0 " +
                "--user-data-dir=" + _profile + " " + page)
            { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
            // Both streams are read and discarded so a full pipe buffer cannot stall Chromium.
            _process.ErrorDataReceived += delegate { };
            _process.OutputDataReceived += delegate { };
            _process.BeginErrorReadLine();
            _process.BeginOutputReadLine();
            string portFile = Path.Combine(_profile, "DevToolsActivePort");
            // Polls up to 300 × 50 ms, about 15 seconds, for the port file.
            for (int i = 0; i < 300 && Port == 0; i++)
            {
                int port;
                // The file can exist before its content is written; TryParse and the IOException
                // catch let the loop retry.
                try { if (File.Exists(portFile) && int.TryParse(File.ReadAllLines(portFile).FirstOrDefault(), out port)) Port = port; } catch (IOException) { }
                if (Port == 0) Thread.Sleep(50);
            }
            // Dispose kills the process and removes the profile before the timeout surfaces.
            if (Port == 0) { Dispose(); throw new TimeoutException("chromium did not start"); }
        }

        /// <summary>A test's own DevTools connection to the stand-in page, once the page has loaded.</summary>
        public async Task<CdpClient> ConnectPageAsync()
        {
            var client = await ConnectAsync();
            // The first document is about:blank, already complete; wait for the stand-in page itself.
            await WaitForAsync(client, "location.pathname.endsWith('index.html') && document.readyState", "complete");
            return client;
        }

        private async Task<CdpClient> ConnectAsync()
        {
            using (var http = new HttpClient())
            {
                for (int i = 0; ; i++)
                {
                    var targets = (object[])new JavaScriptSerializer().DeserializeObject(await http.GetStringAsync("http://127.0.0.1:" + Port + "/json/list"));
                    var page = targets.Cast<Dictionary<string, object>>().FirstOrDefault(t => "page".Equals(t["type"]) && Convert.ToString(t["url"]).Contains("index.html"));
                    if (page != null) return await CdpClient.ConnectAsync(Convert.ToString(page["webSocketDebuggerUrl"]), CancellationToken.None);
                    // Gives up after 52 attempts, about 5 seconds.
                    if (i > 50) throw new TimeoutException("no stand-in page");
                    await Task.Delay(100);
                }
            }
        }

        /// <summary>The value of a page expression, as JSON text.</summary>
        public static async Task<string> ValueAsync(CdpClient page, string expression)
        {
            // Promise.resolve accepts a plain value or a promise; undefined becomes null because
            // JSON.stringify(undefined) yields no string.
            var result = await page.EvaluateAsync("Promise.resolve(" + expression + ").then(v => JSON.stringify(v === undefined ? null : v))");
            return Convert.ToString(((Dictionary<string, object>)result["result"])["value"]);
        }

        /// <summary>Waits until the expression's JSON contains the text; fails with the last value.</summary>
        public static async Task<string> WaitForAsync(CdpClient page, string expression, string text, int seconds = 15)
        {
            string value = null;
            for (var watch = Stopwatch.StartNew(); watch.Elapsed.TotalSeconds < seconds; await Task.Delay(100))
            {
                // Errors raised while the page navigates become the value, so the loop retries and
                // the timeout shows the last one.
                try { value = await ValueAsync(page, expression); } catch (Exception error) { value = error.Message; }
                // A substring test on JSON text, so "complete" matches the quoted string.
                if (value != null && value.Contains(text)) return value;
            }
            throw new TimeoutException("waited for " + text + " in " + expression + ", last: " + value);
        }

        public void Dispose()
        {
            // Waiting for exit lets Chromium release its profile files before deletion.
            try { if (!_process.HasExited) { _process.Kill(); _process.WaitForExit(5000); } } catch { }
            // Up to 20 tries 100 ms apart, since files can stay held briefly after exit.
            for (int i = 0; i < 20; i++)
            {
                try { Directory.Delete(_profile, true); break; } catch { Thread.Sleep(100); }
            }
        }
    }
}
