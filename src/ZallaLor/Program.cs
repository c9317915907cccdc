/*
 * Starts the ZallaLor wallet window, or runs one of two headless modes chosen by the first
 * argument. "--smoke-ui" builds the main form's controls without showing it and prints a marker
 * line. "--check <outDir> [exe]" runs self-checks on config loading, bond validation and the relay
 * client, whose HTTP traffic goes to an in-process handler that answers fixed JSON for each path.
 * Each check goes through a local wrapper that records a pass or a failure, and the results are
 * written to zallalor-check.json in the output directory. The exit code is 0 on success and 1 on
 * any failed check or startup exception.
 */
using System.Net;
using System.Text.Json;

namespace ZallaLor;

internal static class Program
{
    /// <summary>
    /// Windows Forms needs its UI thread in a single-threaded apartment, so Main carries this
    /// attribute in every mode.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        // This runs before any form is constructed, so the application-wide settings it applies
        // are in place for every form, including the smoke-test one.
        ApplicationConfiguration.Initialize();
        if (args.Length >= 1 && args[0] == "--smoke-ui")
        {
            using var form = new WalletForm();
            // Creating the control forces the window handle and child controls to be built without
            // showing the form or starting a message loop, so construction errors surface here as
            // exceptions. The using disposes the form before the process exits.
            form.CreateControl();
            Console.WriteLine("ZALLALOR_UI_SMOKE_OK");
            return 0;
        }
        if (args.Length >= 2 && args[0] == "--check")
        {
            // The third argument is optional; when it is absent an empty string is passed on.
            string elvaroLayer1Exe = args.Length >= 3 ? args[2] : "";
            return RunSelfCheck(args[1], elvaroLayer1Exe);
        }
        // Only exceptions thrown by the form constructor or escaping Application.Run reach the
        // catch, which reports them in a dialog and returns exit code 1.
        try { Application.Run(new WalletForm()); return 0; }
        catch (Exception ex)
        {
            MessageBox.Show(
                "ZallaLor could not start:\n" + ex.Message,
                "ZallaLor",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return 1;
        }
    }

    private static int RunSelfCheck(string outDir, string elvaroLayer1Exe)
    {
        Directory.CreateDirectory(outDir);
        var checks = new List<object>();
        int failures = 0;
        // Each check appends one anonymous entry to checks. An exception counts as a failure and
        // keeps its message, so the remaining checks still run and appear in the report.
        void Check(string name, Action fn)
        {
            try { fn(); checks.Add(new { name, ok = true }); }
            catch (Exception ex) { failures++; checks.Add(new { name, ok = false, error = ex.Message }); }
        }
        Check("WalletConfig default v2 RelayUrl, prefilled load, and user save", () =>
        {
            string appDir = Path.Combine(outDir, "cfg-app");
            string dataDir = Path.Combine(outDir, "cfg-data");
            Directory.CreateDirectory(appDir);
            var c0 = WalletConfig.Load(appDir, dataDir);
            // The app directory has no testnet-config.json yet, so Load must fall back to the
            // default relay URL.
            Assert(c0.RelayUrl == "https://relay.example");
            File.WriteAllText(Path.Combine(appDir, "testnet-config.json"), "{\"relayUrl\":\"https://relay.example.invalid/\"}");
            var c = WalletConfig.Load(appDir, dataDir);
            // The file's URL ends with a slash, and Load must return it with the trailing slash
            // removed.
            Assert(c.RelayUrl == "https://relay.example.invalid");
            c.LastUsername = "demo-user";
            // User data goes to the data directory, separate from the app directory that holds
            // testnet-config.json.
            c.SaveUser(dataDir);
            var c2 = WalletConfig.Load(appDir, dataDir);
            // After reloading, the saved username must come back and the relay URL from the app
            // directory must still win.
            Assert(c2.LastUsername == "demo-user" && c2.RelayUrl == "https://relay.example.invalid");
        });
        Check("ValidatorBondRequest fail-closed validation bounds", () =>
        {
            // The validator id and public key are 64 and 128 copies of one letter, and
            // ValidateBondRequest must accept values of these lengths.
            string vid = new string('a', 64);
            string pub = new string('b', 128);
            WalletVault.ValidateBondRequest(new ValidatorBondRequest(vid, "100.95.246.80:4210", "10", pub, 0, "elvaro-testnet-2"), out var nanos, out var host);
            // 10 ELVARO is 10 × 1_000_000_000 = 10_000_000_000 nanos, and the endpoint must come
            // back unchanged.
            Assert(nanos == 10 * 1_000_000_000UL && host == "100.95.246.80:4210");
            bool bondLow = false;
            // 9.999 is just below the 10 ELVARO minimum and must raise ArgumentException.
            try { WalletVault.ValidateBondRequest(new ValidatorBondRequest(vid, "100.95.246.80:4210", "9.999", pub, 0, "elvaro-testnet-2"), out _, out _); }
            catch (ArgumentException) { bondLow = true; }
            Assert(bondLow, "Must reject bond < 10 ELVARO");
            bool hostBad = false;
            // An endpoint with a host name instead of a numeric address must raise
            // ArgumentException.
            try { WalletVault.ValidateBondRequest(new ValidatorBondRequest(vid, "pi.local:4210", "10", pub, 0, "elvaro-testnet-2"), out _, out _); }
            catch (ArgumentException) { hostBad = true; }
            Assert(hostBad, "Must reject non-numeric hostname endpoint");
        });
        Check("Relay v2 API status, address, validators, snapshot, One-Chat, and tx submit", () =>
        {
            string addr = new string('c', 64);
            string valId = new string('a', 64);
            string txid = new string('e', 64);
            // WalletApi receives a factory for its handler, so every request it sends is answered
            // synchronously by this lambda, keyed only on the URI's absolute path; any other path
            // gets 404.
            var api = new WalletApi("https://relay.example.invalid", () => new MockHandler(req =>
            {
                string path = req.RequestUri!.AbsolutePath;
                if (path == "/v2/public/status")
                {
                    // The supply figures are consistent: circulating equals emitted minus burned,
                    // 2_130_000_000_000 − 12_000_000 = 2_129_988_000_000 nanos.
                    string body = JsonSerializer.Serialize(new
                    {
                        schema = "ELVARO-API-V2",
                        chain_id = "elvaro-testnet-2",
                        height = 142UL,
                        epoch = 2UL,
                        total_supply_nanos = 8UL,
                        state_root = new string('1', 64),
                        snapshot_sha256 = new string('2', 64),
                        quorum = new { status = "ONLINE", online = 4, active = 4, threshold = 3 },
                        supply = new { emitted_nanos = 2_130_000_000_000UL, burned_nanos = 12_000_000UL, circulating_nanos = 2_129_988_000_000UL, work_pool_nanos = 1_278_000_000_000UL },
                        active_validators = 28,
                        witness_count_24h = 17
                    });
                    return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json") };
                }
                // The path includes the 64-character test address, so a request for any other
                // address falls through to 404.
                if (path == "/v2/public/address/" + addr)
                {
                    string body = JsonSerializer.Serialize(new
                    {
                        schema = "ELVARO-API-V2",
                        chain_id = "elvaro-testnet-2",
                        address = addr,
                        balance_nanos = 15_500_000_000UL,
                        nonce = 3UL,
                        bonded_nanos = 10_000_000_000UL,
                        bond_status = "active",
                        recent_txs = new[] {
                            new { height = 140UL, txid = txid, kind = "transfer", direction = "in", party = valId, amount_nanos = 2_000_000_000UL, fee_nanos = 1_000_000UL }
                        }
                    });
                    return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json") };
                }
                if (path == "/v2/public/validators")
                {
                    string body = JsonSerializer.Serialize(new
                    {
                        schema = "ELVARO-API-V2",
                        chain_id = "elvaro-testnet-2",
                        validators = new[] {
                            new { validator_id = valId, owner_address = addr, endpoint = "100.95.246.80:4210", bonded_nanos = 10_000_000_000UL, activation_height = 1UL, status = "active", reputation = 99.3 }
                        }
                    });
                    return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json") };
                }
                if (path == "/v2/public/snapshot/latest")
                {
                    string body = JsonSerializer.Serialize(new
                    {
                        schema = "ELVARO-API-V2",
                        chain_id = "elvaro-testnet-2",
                        height = 142UL,
                        state_root = new string('1', 64),
                        snapshot_sha256 = new string('3', 64),
                        snapshot_path = "/v2/public/snapshot/142.json",
                        verify_command = new string('4', 64)
                    });
                    return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json") };
                }
                if (path == "/v2/chat/submit")
                {
                    // The request body must be JSON with a string simulate_fault property. "none"
                    // selects the success answer, and any other value selects the refund and slash
                    // answer.
                    string payload = req.Content!.ReadAsStringAsync().GetAwaiter().GetResult();
                    using var doc = JsonDocument.Parse(payload);
                    var root = doc.RootElement;
                    string fault = root.GetProperty("simulate_fault").GetString()!;
                    bool isFault = fault != "none";
                    // In the fault answer the 1.0 ELVARO worker collateral is split as 800_000_000
                    // nanos burned plus 200_000_000 nanos compensation, which is the 80% and 20%
                    // named in the settlement message. The 2_000_000_000-nanos payment is refunded
                    // in full, and the checker is paid 200_000_000 nanos on both paths.
                    string body = JsonSerializer.Serialize(new
                    {
                        job_id = "job-v2-001",
                        skill = "sort-int64",
                        bond_state = "bonded",
                        settle_state = isFault ? "refunded" : "settled",
                        steps = new[] {
                            new { phase = "parse", status = "ok", message = "DeterministicIntentParser -> sort-int64", ms = 2 },
                            new { phase = "escrow", status = "ok", message = "Locked 2.0 ELVARO payment + 1.0 ELVARO worker collateral", ms = 5 },
                            new { phase = "worker", status = isFault ? "invalid" : "ok", message = isFault ? $"Simulated {fault}" : "Computed sorted list", ms = 11 },
                            new { phase = "checker", status = isFault ? "invalid" : "valid", message = "Independent checker verified", ms = 4 },
                            new { phase = "settlement", status = "settled", message = isFault ? "100% refund + 80% burn + 20% comp" : "Paid worker + checker", ms = 8 }
                        },
                        output = isFault ? "" : "[-7, 0, 19, 42]",
                        receipt = new
                        {
                            state = isFault ? "slashed_refunded" : "settled",
                            worker_payout_nanos = isFault ? 0UL : 2_000_000_000UL,
                            checker_payout_nanos = 200_000_000UL,
                            refund_nanos = isFault ? 2_000_000_000UL : 0UL,
                            penalty_comp_nanos = isFault ? 200_000_000UL : 0UL,
                            burned_nanos = isFault ? 800_000_000UL : 0UL,
                            refundable = true,
                            txids = new[] { txid }
                        },
                        explorer_tx_urls = new[] { "https://explorer.example/tx/" + txid }
                    });
                    return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json") };
                }
                if (path == "/v2/tx/submit")
                {
                    // The returned txid is the same constant used throughout the check, so the
                    // caller can match it.
                    string body = JsonSerializer.Serialize(new { txid, accepted = true, pool_size = 1 });
                    return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json") };
                }
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }));

            // Test FetchStatusV2Async
            var v2stat = api.FetchStatusV2Async().GetAwaiter().GetResult();
            Assert(v2stat.ChainId == "elvaro-testnet-2" && v2stat.Height == 142 && v2stat.Epoch == 2 &&
                   v2stat.Quorum.Online == 4 && v2stat.Quorum.Threshold == 3 && v2stat.WitnessCount24h == 17);

            // Test FetchAddressV2Async
            var v2addr = api.FetchAddressV2Async(addr).GetAwaiter().GetResult();
            Assert(v2addr.BalanceNanos == 15_500_000_000UL && v2addr.BondedNanos == 10_000_000_000UL && v2addr.RecentTxs.Count == 1);

            // Test FetchValidatorsV2Async
            var v2vals = api.FetchValidatorsV2Async().GetAwaiter().GetResult();
            Assert(v2vals.Count == 1 && v2vals[0].Endpoint == "100.95.246.80:4210");

            // Test FetchLatestSnapshotV2Async
            var v2snap = api.FetchLatestSnapshotV2Async().GetAwaiter().GetResult();
            Assert(v2snap.Height == 142 && v2snap.SnapshotSha256 == new string('3', 64));

            // Test SubmitOneChatAsync success path
            var chatResult = api.SubmitOneChatAsync("sort 42, -7, 19, 0", addr, "none").GetAwaiter().GetResult();
            // On the success path the five steps, the 2 ELVARO worker payout and the single
            // explorer URL must all survive deserialization.
            Assert(chatResult.Skill == "sort-int64" && chatResult.Steps.Count == 5 && chatResult.Receipt.WorkerPayoutNanos == 2_000_000_000UL && chatResult.ExplorerTxUrls.Length == 1);

            // Test SubmitOneChatAsync fault/slash path
            var chatFault = api.SubmitOneChatAsync("sort 42, -7, 19, 0", addr, "invalid-output").GetAwaiter().GetResult();
            // On the fault path the receipt must carry the full 2 ELVARO refund along with the
            // burn and compensation split of the collateral.
            Assert(chatFault.Receipt.RefundNanos == 2_000_000_000UL && chatFault.Receipt.BurnedNanos == 800_000_000UL && chatFault.Receipt.PenaltyCompNanos == 200_000_000UL);

            // Test SubmitSignedTxV2Async
            var txRes = api.SubmitSignedTxV2Async("{\"kind\":\"validator_bond\"}").GetAwaiter().GetResult();
            Assert(txRes.Accepted && txRes.TxId == txid);
        });
        // The passed count is derived as checks.Count minus failures, because every call to Check
        // adds exactly one entry.
        File.WriteAllText(
            Path.Combine(outDir, "zallalor-check.json"),
            JsonSerializer.Serialize(new { passed = checks.Count - failures, failed = failures, checks },
                new JsonSerializerOptions { WriteIndented = true }));
        return failures == 0 ? 0 : 1;
    }

    /// <summary>
    /// A false condition throws InvalidOperationException, which Check catches and records,
    /// together with msg, as a failed check.
    /// </summary>
    internal static void Assert(bool cond, string msg = "Assertion failed")
    {
        if (!cond) throw new InvalidOperationException(msg);
    }

    // Test HTTP handler for injecting mock responses during offline self-checks.
    private sealed class MockHandler : HttpMessageHandler
    {
        /// <summary>
        /// Builds each response from the request alone, with no network access.
        /// </summary>
        private readonly Func<HttpRequestMessage, HttpResponseMessage> _fn;
        public MockHandler(Func<HttpRequestMessage, HttpResponseMessage> fn) => _fn = fn;
        /// <summary>
        /// Returns an already completed task holding whatever the function produced.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(_fn(request));
    }
}
