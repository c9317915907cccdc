// Part of the relay stand-in: POST /v2/chat/submit. It names the skill from the prompt's first
// word, has a worker compute it and an independent checker verify it, and settles on chain by the
// rules the wallet states: 2.0 ELVARO payment, 1.0 worker collateral, 0.2 checker reward; on a
// fault the payment is refunded in full, 80 % of the collateral burned and 20 % paid to the
// requester as delay compensation.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ElvaroStubs;

namespace ElvaroRelay;

internal static class OneChat
{
    private static readonly ulong PaymentNanos = 2 * Chain.Nanos;
    private static readonly ulong CollateralNanos = Chain.Nanos;
    private static readonly ulong CheckerRewardNanos = Chain.Nanos / 5;
    private static int jobCounter;

    public static byte[] Submit(Relay relay, string body, string requester)
    {
        using var doc = JsonDocument.Parse(body);
        var prompt = doc.RootElement.GetProperty("prompt").GetString() ?? "";
        var fault = doc.RootElement.TryGetProperty("simulate_fault", out var f) ? f.GetString() ?? "none" : "none";
        if (!Chain.IsHex(requester, 64)) throw new RelayError(400, "Requester must be a 64-hex address.");
        var word = prompt.TrimStart().Split(' ', '\n')[0].ToLowerInvariant();
        var skill = word switch
        {
            "sort" => "sort-int64",
            "stats" => "math-stats",
            "transform" => "csv-json-transform",
            "audit" => "schema-regex-audit",
            "merkle" => "hash-merkle-proof",
            "eval" => "expr-assert-eval",
            _ => throw new RelayError(400, "No verifiable skill matches this prompt; start it with sort, stats, transform, audit, merkle or eval."),
        };
        var args = prompt.TrimStart().Substring(word.Length).Trim();
        var jobId = $"chat-{Interlocked.Increment(ref jobCounter):D4}";
        var steps = new List<object>();
        void Step(string step, string status, string detail) => steps.Add(new { step, status, detail, duration_ms = 1 });

        string expected;
        try { expected = Compute(skill, args); }
        catch (Exception ex) { throw new RelayError(400, $"{skill} could not read the prompt: {ex.Message}"); }
        Step("parse", "ok", $"DeterministicIntentParser -> {skill}");
        Step("escrow", "ok", "Locked 2.0 ELVARO payment + 1.0 ELVARO worker collateral");

        // The worker's answer: the real one, or for invalid-output a changed one, or none when
        // it times out. The checker computes the skill itself and compares.
        string? workerOutput = fault switch
        {
            "timeout" => null,
            "invalid-output" => expected + " ",
            _ => expected,
        };
        Step("worker", workerOutput is null ? "timeout" : "ok", workerOutput is null ? "Worker missed its deadline" : $"Worker computed {skill}");
        bool valid = workerOutput is not null && workerOutput == Compute(skill, args);
        Step("checker", valid ? "valid" : "invalid", valid ? "Independent checker re-computed and matched" : workerOutput is null ? "No output to check" : "Independent checker found a mismatch");

        var txids = new List<string>();
        void Pay(string to, ulong nanos) { var tx = relay.TreasuryTx("chat_settlement", to, nanos); relay.Commit(tx); txids.Add(tx.Txid); }
        Pay(Relay.CheckerAddress, CheckerRewardNanos);
        ulong worker = 0, refund = 0, comp = 0, burned = 0;
        if (valid)
        {
            worker = PaymentNanos;
            Pay(Relay.WorkerAddress, worker);
        }
        else
        {
            refund = PaymentNanos;
            comp = CollateralNanos / 5;
            burned = CollateralNanos - comp;
            Pay(requester, comp);
            Pay(Relay.BurnAddress, burned);
        }
        relay.CountSettledJob();
        Step("settlement", valid ? "settled" : "refunded", valid ? "Paid worker + checker" : "100% refund + 80% burn + 20% comp");
        // The payment goes to the worker or back to the requester; the collateral back to the
        // worker or into burn and compensation.
        bool conserved = worker + refund == PaymentNanos && (valid || burned + comp == CollateralNanos);
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            job_id = jobId,
            skill,
            tier = "bonded",
            summary = valid ? $"{skill} verified" : $"{skill} failed ({fault}); requester refunded",
            status = valid ? "settled" : "refunded",
            steps,
            verified_output = valid ? expected : "",
            receipt = new
            {
                outcome = valid ? "settled" : "slashed_refunded",
                worker_payout_nanos = worker,
                checker_reward_nanos = CheckerRewardNanos,
                refund_nanos = refund,
                penalty_comp_nanos = comp,
                burned_nanos = burned,
                total_locked_nanos = PaymentNanos + CollateralNanos,
                conservation_ok = conserved,
                txids,
            },
        }, Chain.Json);
    }

    private static long[] Integers(string text) =>
        Regex.Matches(text, @"-?\d+").Cast<Match>().Select(m => long.Parse(m.Value, CultureInfo.InvariantCulture)).ToArray();

    /// <summary>The skill's answer for the prompt text after its first word.</summary>
    public static string Compute(string skill, string args) => skill switch
    {
        // "42, -7, 19, 0" gives "[-7, 0, 19, 42]".
        "sort-int64" => "[" + string.Join(", ", Integers(args).OrderBy(x => x)) + "]",
        "math-stats" => Stats(Integers(args)),
        "csv-json-transform" => CsvGroupSum(args),
        "schema-regex-audit" => Audit(args),
        "hash-merkle-proof" => MerkleProof(args),
        "expr-assert-eval" => new Expr(args).Evaluate().ToString().ToLowerInvariant(),
        _ => throw new ArgumentException(skill),
    };

    /// <summary>"12, 18, 25" gives count 3, sum 55, mean 18.333…, median 18, min 12, max 25.</summary>
    private static string Stats(long[] xs)
    {
        if (xs.Length == 0) throw new ArgumentException("no numbers");
        var sorted = xs.OrderBy(x => x).ToArray();
        double median = sorted.Length % 2 == 1 ? sorted[sorted.Length / 2] : (sorted[sorted.Length / 2 - 1] + sorted[sorted.Length / 2]) / 2.0;
        return JsonSerializer.Serialize(new { count = xs.Length, sum = xs.Sum(), mean = Math.Round(xs.Average(), 6), median, min = sorted[0], max = sorted[^1] });
    }

    /// <summary>"csv region,sales\nAPAC,120\nEU,95\nAPAC,80 group by region sum sales" gives
    /// [{"region":"APAC","sales":200},{"region":"EU","sales":95}].</summary>
    private static string CsvGroupSum(string args)
    {
        var m = Regex.Match(args, @"^csv\s+(?<csv>.+?)\s+group by\s+(?<key>\w+)\s+sum\s+(?<val>\w+)\s*$", RegexOptions.Singleline);
        if (!m.Success) throw new ArgumentException("expected 'csv <rows> group by <column> sum <column>'");
        var lines = m.Groups["csv"].Value.Split('\n').Select(l => l.Trim().Split(',')).ToArray();
        int key = Array.IndexOf(lines[0], m.Groups["key"].Value), val = Array.IndexOf(lines[0], m.Groups["val"].Value);
        if (key < 0 || val < 0) throw new ArgumentException("unknown column");
        var groups = lines.Skip(1).GroupBy(r => r[key]).Select(g => new Dictionary<string, object>
        {
            [lines[0][key]] = g.Key,
            [lines[0][val]] = g.Sum(r => decimal.Parse(r[val], CultureInfo.InvariantCulture)),
        });
        return JsonSerializer.Serialize(groups);
    }

    /// <summary>"records [...] require id prefix ELVARO- score 0..100": which records break the
    /// id prefix or the score range.</summary>
    private static string Audit(string args)
    {
        var m = Regex.Match(args, @"^records\s+(?<json>\[.*\])\s+require id prefix\s+(?<prefix>\S+)\s+score\s+(?<lo>-?\d+)\.\.(?<hi>-?\d+)\s*$", RegexOptions.Singleline);
        if (!m.Success) throw new ArgumentException("expected 'records [...] require id prefix P score LO..HI'");
        using var doc = JsonDocument.Parse(m.Groups["json"].Value);
        double lo = double.Parse(m.Groups["lo"].Value, CultureInfo.InvariantCulture), hi = double.Parse(m.Groups["hi"].Value, CultureInfo.InvariantCulture);
        var failed = doc.RootElement.EnumerateArray().Where(r =>
            !(r.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String && id.GetString()!.StartsWith(m.Groups["prefix"].Value, StringComparison.Ordinal)) ||
            !(r.TryGetProperty("score", out var sc) && sc.ValueKind == JsonValueKind.Number && sc.GetDouble() >= lo && sc.GetDouble() <= hi))
            .Select(r => r.GetRawText()).ToList();
        return JsonSerializer.Serialize(new { records = doc.RootElement.GetArrayLength(), passed = doc.RootElement.GetArrayLength() - failed.Count, failed });
    }

    /// <summary>"proof index 1 for leaves [...]": the SHA-256 Merkle root and the sibling path of
    /// that leaf (an odd last node is paired with itself).</summary>
    private static string MerkleProof(string args)
    {
        var m = Regex.Match(args, @"^proof index\s+(?<i>\d+)\s+for leaves\s+(?<json>\[.*\])\s*$", RegexOptions.Singleline);
        if (!m.Success) throw new ArgumentException("expected 'proof index N for leaves [...]'");
        var leaves = JsonSerializer.Deserialize<string[]>(m.Groups["json"].Value)!;
        int index = int.Parse(m.Groups["i"].Value, CultureInfo.InvariantCulture);
        if (index >= leaves.Length) throw new ArgumentException("index past the last leaf");
        using var sha = SHA256.Create();
        var level = leaves.Select(l => sha.ComputeHash(Encoding.UTF8.GetBytes(l))).ToList();
        var proof = new List<object>();
        for (int i = index; level.Count > 1; i /= 2)
        {
            if (level.Count % 2 == 1) level.Add(level[^1]);
            int sibling = i ^ 1;
            proof.Add(new { side = sibling < i ? "left" : "right", hash = Chain.ToHex(level[sibling]) });
            level = Enumerable.Range(0, level.Count / 2).Select(k => sha.ComputeHash(level[2 * k].Concat(level[2 * k + 1]).ToArray())).ToList();
        }
        return JsonSerializer.Serialize(new { root = Chain.ToHex(level[0]), index, leaf = leaves[index], proof });
    }

    /// <summary>Integer expressions with + - * / %, comparisons, ! && || and parentheses:
    /// "(15 * 4) + 6 == 66 && (100 % 7) == 2" is true.</summary>
    private sealed class Expr(string text)
    {
        private readonly List<string> tokens = Regex.Matches(text, @"\d+|&&|\|\||==|!=|<=|>=|[-+*/%()<>!]").Cast<Match>().Select(t => t.Value).ToList();
        private int pos;

        public bool Evaluate()
        {
            var v = Or();
            if (pos != tokens.Count) throw new ArgumentException($"unexpected '{tokens[pos]}'");
            return v != 0;
        }

        private string? Peek => pos < tokens.Count ? tokens[pos] : null;
        private bool Take(string t) { if (Peek != t) return false; pos++; return true; }

        private long Or() { var v = And(); while (Take("||")) { var r = And(); v = v != 0 || r != 0 ? 1 : 0; } return v; }
        private long And() { var v = Compare(); while (Take("&&")) { var r = Compare(); v = v != 0 && r != 0 ? 1 : 0; } return v; }

        private long Compare()
        {
            var v = Sum();
            while (Peek is "==" or "!=" or "<" or ">" or "<=" or ">=")
            {
                var op = tokens[pos++];
                var r = Sum();
                v = (op switch { "==" => v == r, "!=" => v != r, "<" => v < r, ">" => v > r, "<=" => v <= r, _ => v >= r }) ? 1 : 0;
            }
            return v;
        }

        private long Sum() { var v = Product(); while (Peek is "+" or "-") v = tokens[pos++] == "+" ? v + Product() : v - Product(); return v; }

        private long Product()
        {
            var v = Unary();
            while (Peek is "*" or "/" or "%")
            {
                var op = tokens[pos++];
                var r = Unary();
                v = op == "*" ? v * r : op == "/" ? v / r : v % r;
            }
            return v;
        }

        private long Unary()
        {
            if (Take("-")) return -Unary();
            if (Take("!")) return Unary() == 0 ? 1 : 0;
            if (Take("("))
            {
                var v = Or();
                if (!Take(")")) throw new ArgumentException("missing ')'");
                return v;
            }
            var t = Peek ?? throw new ArgumentException("expression ends early");
            pos++;
            return long.TryParse(t, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : throw new ArgumentException($"unexpected '{t}'");
        }
    }
}
