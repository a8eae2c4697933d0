// Stand-in for the Corpay/Nvoicepay API (/corpay), the AvidXchange API (/avid) and the RPS
// orchestrator (/rps). It keeps, while it runs, the batches it is sent and answers from them.
// Credentials and vendor payment methods come from providers.json.
// Usage: dotnet run --project stubs/Providers -- <port> [settings file]
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
string settingsFile = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "providers.json");
var settings = JsonNode.Parse(File.ReadAllText(settingsFile));
var corpay = settings["Corpay"];
var avid = settings["Avid"];
var state = new State();

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();

IResult Json(JsonNode node, int status = 200) => Results.Text(node.ToJsonString(), "application/json", null, status);
IResult CorpayError(int status, string code, string message) => Json(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }, status);
bool Bearer(HttpRequest r, HashSet<string> tokens)
{
    var h = r.Headers.Authorization.ToString();
    lock (state) return h.StartsWith("Bearer ") && tokens.Contains(h.Substring(7));
}
string NewToken(HashSet<string> tokens)
{
    var t = Guid.NewGuid().ToString("N");
    lock (state) tokens.Add(t);
    return t;
}
async Task<JsonNode> Body(HttpRequest r) => JsonNode.Parse(await new StreamReader(r.Body).ReadToEndAsync()) ?? new JsonObject();
DateTime ParseDate(string s) => DateTime.Parse(s, CultureInfo.InvariantCulture);

// ---- Corpay/Nvoicepay

app.MapPost("/corpay/connect/token", async (HttpRequest r) =>
{
    var form = await r.ReadFormAsync();
    if (form["grant_type"] != "client_credentials" || form["client_id"] != corpay["ClientId"].GetValue<string>() || form["client_secret"] != corpay["ClientSecret"].GetValue<string>())
        return Json(new JsonObject { ["error"] = "invalid_client" }, 401);
    // The token stays valid for as long as the stub runs. expires_in is reported but never
    // enforced here, while an OAuth 2 server refuses a token once that many seconds pass.
    return Json(new JsonObject { ["access_token"] = NewToken(state.CorpayTokens), ["token_type"] = "Bearer", ["expires_in"] = 3600 });
});

app.MapPost("/corpay/api/Invoice/uploadCompleteInvoiceBatchFromFile", async (HttpRequest r) =>
{
    if (!Bearer(r, state.CorpayTokens)) return CorpayError(401, "Unauthorized", "The access token is missing or invalid.");
    var form = await r.ReadFormAsync();
    if (form["CompanyID"] != corpay["CompanyId"].GetValue<string>()) return CorpayError(403, "InvalidCompany", $"Company {form["CompanyID"]} is not known.");
    var file = form.Files["Payload"];
    if (file == null) return CorpayError(400, "MissingPayload", "The batch file is missing.");
    XDocument xml;
    try { xml = XDocument.Load(file.OpenReadStream()); }
    catch (Exception ex) { return CorpayError(400, "InvalidFile", ex.Message); }
    var invoices = xml.Root.Elements("Invoice").Select(i => i.Elements().ToDictionary(e => e.Name.LocalName, e => e.Value)).ToList();
    var batch = new CorpayBatch { Id = Guid.NewGuid().ToString(), FileName = form["FileName"], Invoices = invoices, Created = DateTime.Now };
    lock (state) state.Corpay[batch.Id] = batch;
    return Json(new JsonObject { ["paymentBatchID"] = batch.Id, ["status"] = "Finalized", ["createdDate"] = batch.Created.ToString("o"), ["invoiceCount"] = invoices.Count });
});

async Task<(CorpayBatch, IResult)> CorpayBatchOf(HttpRequest r)
{
    if (!Bearer(r, state.CorpayTokens)) return (null, CorpayError(401, "Unauthorized", "The access token is missing or invalid."));
    var body = await Body(r);
    lock (state)
        return state.Corpay.TryGetValue(body["paymentBatchID"]?.GetValue<string>() ?? "", out var b) ? (b, null) : (null, CorpayError(404, "NotFound", "Unknown batch."));
}

app.MapPost("/corpay/api/Invoice/getInvoiceBatch", async (HttpRequest r) =>
{
    var (b, error) = await CorpayBatchOf(r);
    if (b == null) return error;
    string status;
    lock (state)
    {
        bool invalid = b.Invoices.Any(i => string.IsNullOrWhiteSpace(i.GetValueOrDefault("AddressStreet1")) || string.IsNullOrWhiteSpace(i.GetValueOrDefault("AddressCity"))
            || string.IsNullOrWhiteSpace(i.GetValueOrDefault("AddressZipOrPostalCode")) || !(decimal.TryParse(i.GetValueOrDefault("InvoiceAmountToPay"), NumberStyles.Number, CultureInfo.InvariantCulture, out var a) && a > 0));
        status = invalid ? "ValidationError" : b.StatusRequests++ == 0 ? "Processing" : "ReturnFileReady";
    }
    return Json(new JsonObject { ["paymentBatchID"] = b.Id, ["status"] = status, ["invoiceCount"] = b.Invoices.Count });
});

app.MapPost("/corpay/api/ReturnFile/getReturnFile", async (HttpRequest r) =>
{
    var (b, error) = await CorpayBatchOf(r);
    if (b == null) return error;
    lock (state)
    {
        var payments = new JsonArray(b.Voided ? Array.Empty<JsonNode>() : state.Payments(b, corpay).Select(p => (JsonNode)new JsonObject
        {
            ["PaymentID"] = p.PaymentId, ["ReferenceNumber"] = p.Reference, ["PaymentDate"] = p.Date.ToString("yyyy-MM-dd"),
            ["PaymentAmount"] = p.Amount, ["PaymentMethod"] = p.Method, ["CustomerVendorID"] = p.Vendor
        }).ToArray());
        JsonNode payment = payments.Count == 1 ? payments[0].DeepClone() : payments;
        var file = new JsonObject { ["PaymentBatchID"] = b.Id, ["Payments"] = payments.Count == 0 ? new JsonObject() : new JsonObject { ["Payment"] = payment } };
        return Json(new JsonObject { ["ReturnFile"] = file });
    }
});

app.MapPost("/corpay/api/Invoice/listInvoices", async (HttpRequest r) =>
{
    var (b, error) = await CorpayBatchOf(r);
    if (b == null) return error;
    var list = new JsonArray(b.Invoices.Select(i => (JsonNode)new JsonObject(i.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode)JsonValue.Create(kv.Value))))).ToArray());
    return Json(new JsonObject { ["Invoice"] = list });
});

app.MapPost("/corpay/admin/voidBatch", (string id) =>
{
    lock (state)
    {
        if (!state.Corpay.TryGetValue(id, out var b)) return Results.NotFound();
        b.Voided = true;
    }
    return Results.Ok("voided");
});

foreach (var (path, kind) in new[] { ("requestOutstandingChecksReport", "OutstandingChecks"), ("RequestUnprocessedNVPMastercardTransactionsReport", "UnprocessedNvpMastercardTransactions"), ("requestVendorPaymentMethod", "VendorPaymentMethod") })
{
    app.MapPost("/corpay/api/Reports/" + path, async (HttpRequest r) =>
    {
        if (!Bearer(r, state.CorpayTokens)) return CorpayError(401, "Unauthorized", "The access token is missing or invalid.");
        var body = await Body(r);
        if (body["companyID"]?.GetValue<string>() != corpay["CompanyId"].GetValue<string>()) return CorpayError(403, "InvalidCompany", "Company is not known.");
        var report = new Report { Id = Guid.NewGuid().ToString(), Kind = kind, From = ParseDate(body["startDate"].GetValue<string>()), To = ParseDate(body["endDate"].GetValue<string>()) };
        lock (state) state.Reports[report.Id] = report;
        return Json(new JsonObject { ["reportId"] = report.Id });
    });
}

app.MapPost("/corpay/api/Reports/getReportStatus", async (HttpRequest r) =>
{
    if (!Bearer(r, state.CorpayTokens)) return CorpayError(401, "Unauthorized", "The access token is missing or invalid.");
    var body = await Body(r);
    lock (state)
    {
        if (!state.Reports.TryGetValue(body["reportID"]?.GetValue<string>() ?? "", out var report)) return CorpayError(404, "NotFound", "Unknown report.");
        return Json(new JsonObject { ["reportID"] = report.Id, ["status"] = report.StatusRequests++ == 0 ? "InProgress" : report.To < report.From ? "Failed" : "Completed" });
    }
});

app.MapPost("/corpay/api/Reports/getReport", async (HttpRequest r) =>
{
    if (!Bearer(r, state.CorpayTokens)) return CorpayError(401, "Unauthorized", "The access token is missing or invalid.");
    var body = await Body(r);
    lock (state)
    {
        if (!state.Reports.TryGetValue(body["reportID"]?.GetValue<string>() ?? "", out var report)) return CorpayError(404, "NotFound", "Unknown report.");
        var all = state.Corpay.Values.Where(b => !b.Voided).SelectMany(b => state.Payments(b, corpay)).ToList();
        IEnumerable<JsonNode> rows = report.Kind switch
        {
            "OutstandingChecks" => all.Where(p => p.Method == "PrintCheck" && p.Date >= report.From.Date && p.Date <= report.To.Date).Select(p => p.ToJson()),
            "UnprocessedNvpMastercardTransactions" => all.Where(p => p.Method == "MasterCard").Select(p => p.ToJson()),
            _ => all.GroupBy(p => p.Vendor).Select(g => (JsonNode)new JsonObject { ["CustomerVendorID"] = g.Key, ["CustomerVendorName"] = g.First().VendorName, ["PaymentMethod"] = g.First().Method })
        };
        return Json(new JsonObject { ["reportID"] = report.Id, ["reportType"] = report.Kind, ["rows"] = new JsonArray(rows.ToArray()) });
    }
});

// ---- AvidXchange

app.MapPost("/avid/oauth/token", async (HttpRequest r) =>
{
    var form = await r.ReadFormAsync();
    if (form["username"] != avid["UserName"].GetValue<string>() || form["password"] != avid["Password"].GetValue<string>() || r.Headers["DeveloperToken"] != avid["DeveloperToken"].GetValue<string>())
        return Json(new JsonObject { ["message"] = "Invalid credentials" }, 401);
    return Json(new JsonObject { ["access_token"] = NewToken(state.AvidTokens), ["expires_in"] = 3600 });
});

app.MapPost("/avid/api/paymentbatches", async (HttpRequest r) =>
{
    if (!Bearer(r, state.AvidTokens)) return Json(new JsonObject { ["message"] = "The access token is missing or invalid." }, 401);
    XDocument xml;
    try { xml = XDocument.Parse(await new StreamReader(r.Body).ReadToEndAsync()); }
    catch (Exception ex) { return Json(new JsonObject { ["message"] = "Invalid batch file: " + ex.Message }, 400); }
    var externalId = xml.Root.Element("Batch")?.Element("Id")?.Value;
    if (string.IsNullOrWhiteSpace(externalId)) return Json(new JsonObject { ["message"] = "The batch has no Id." }, 400);
    lock (state)
    {
        if (state.Avid.Values.Any(b => b.ExternalId == externalId)) return Json(new JsonObject { ["message"] = $"Batch {externalId} was already received." }, 409);
        var batch = new AvidBatch { Id = state.Avid.Count + 1001, ExternalId = externalId, Created = DateTime.Now };
        foreach (var payee in xml.Descendants("Payee"))
        {
            var p = payee.Element("Payment");
            var remit = payee.Element("RemitAddress");
            var vendor = payee.Element("Id")?.Value ?? "";
            var payment = new AvidPayment
            {
                PaymentId = batch.Id * 100 + batch.Payments.Count + 1, ExternalId = p.Element("ExternalId").Value, Number = p.Element("Number").Value,
                Date = DateTime.Parse(p.Element("Date").Value, CultureInfo.InvariantCulture), Amount = decimal.Parse(p.Element("Amount").Value, CultureInfo.InvariantCulture),
                Vendor = vendor, VendorName = payee.Element("Name1")?.Value, Method = State.VendorMethod(avid, vendor, "Check")
            };
            if (new[] { "Line1", "City", "PostalCode" }.Any(e => string.IsNullOrWhiteSpace(remit?.Element(e)?.Value))) payment.Refusal = (101, "The remit-to address is incomplete");
            else if (payment.Amount <= 0) payment.Refusal = (102, "The payment amount must be above zero");
            batch.Payments.Add(payment);
        }
        state.Avid[batch.Id] = batch;
        return Json(batch.ToJson("Pending"), 201);
    }
});

app.MapGet("/avid/api/batches", (HttpRequest r, string externalId) =>
{
    if (!Bearer(r, state.AvidTokens)) return Json(new JsonObject { ["message"] = "The access token is missing or invalid." }, 401);
    lock (state)
    {
        var b = state.Avid.Values.FirstOrDefault(x => x.ExternalId == externalId);
        if (b == null) return Json(new JsonObject { ["message"] = "Batch not found" }, 404);
        string status = b.Voided ? "Voided" : b.Payments.All(p => p.Refusal != null) ? "Rejected" : b.Requests++ == 0 ? "Pending" : "Processed";
        return Json(b.ToJson(status));
    }
});

app.MapGet("/avid/api/batches/{id:int}/payments", (HttpRequest r, int id) =>
{
    if (!Bearer(r, state.AvidTokens)) return Json(new JsonObject { ["message"] = "The access token is missing or invalid." }, 401);
    lock (state)
    {
        if (!state.Avid.TryGetValue(id, out var b)) return Json(new JsonObject { ["message"] = "Batch not found" }, 404);
        var items = new JsonArray(b.Payments.Select(p => (JsonNode)p.ToJson(b)).ToArray());
        return Json(new JsonObject
        {
            ["Paging"] = new JsonObject { ["PageSize"] = items.Count, ["PageNumber"] = 1, ["PageCount"] = 1, ["PageItems"] = items.Count, ["TotalItems"] = items.Count },
            ["Items"] = items
        });
    }
});

app.MapPost("/avid/admin/voidBatch", (string externalId) =>
{
    lock (state)
    {
        var b = state.Avid.Values.FirstOrDefault(x => x.ExternalId == externalId);
        if (b == null) return Results.NotFound();
        b.Voided = true;
    }
    return Results.Ok("voided");
});

// ---- RPS orchestrator

app.MapPost("/rps/actualizePaymentBatch", async (HttpRequest r) =>
{
    var body = await Body(r);
    var batchId = body["batchId"]?.GetValue<string>() ?? "";
    if (!string.Equals(body["enrollmentGuid"]?.ToString(), settings["Rps"]["EnrollmentGuid"].GetValue<string>(), StringComparison.OrdinalIgnoreCase))
        return Json(new JsonObject { ["status"] = "ERROR", ["message"] = "The enrollment is not known." }, 400);
    lock (state)
    {
        if (!state.Corpay.TryGetValue(batchId, out var b))
            return Json(new JsonObject { ["status"] = "ERROR", ["message"] = $"Batch {batchId} is not known." }, 404);
        b.Actualized = true;
        return Json(new JsonObject { ["status"] = "SUCCESS", ["message"] = $"Batch {batchId} actualized ({body["erpCallType"]}): {state.Payments(b, corpay).Count} payments" });
    }
});

app.MapGet("/rps/admin/actualized", () =>
{
    lock (state) return Json(new JsonArray(state.Corpay.Values.Where(b => b.Actualized).Select(b => (JsonNode)JsonValue.Create(b.Id)).ToArray()));
});

Console.WriteLine($"Provider stand-in listening on http://127.0.0.1:{port} (/corpay, /avid, /rps)");
app.Run();

sealed class CorpayBatch
{
    public string Id, FileName;
    public DateTime Created;
    public List<Dictionary<string, string>> Invoices;
    public int StatusRequests;
    public bool Voided, Actualized;
    public List<CorpayPayment> Payments;
}

sealed class CorpayPayment
{
    public string PaymentId, Reference, Method, Vendor, VendorName;
    public DateTime Date;
    public decimal Amount;
    public JsonNode ToJson() => new JsonObject { ["PaymentID"] = PaymentId, ["ReferenceNumber"] = Reference, ["PaymentDate"] = Date.ToString("yyyy-MM-dd"), ["PaymentAmount"] = Amount, ["PaymentMethod"] = Method, ["CustomerVendorID"] = Vendor, ["CustomerVendorName"] = VendorName };
}

sealed class Report
{
    public string Id, Kind;
    public DateTime From, To;
    public int StatusRequests;
}

sealed class AvidBatch
{
    public int Id, Requests;
    public string ExternalId;
    public DateTime Created;
    public bool Voided;
    public List<AvidPayment> Payments = new();
    static readonly Dictionary<string, int> StatusIds = new() { ["Pending"] = 1, ["Processed"] = 2, ["Rejected"] = 3, ["Voided"] = 4 };

    public JsonObject ToJson(string status) => new()
    {
        ["Id"] = Id, ["ExternalIdentifier"] = new JsonObject { ["Value"] = ExternalId, ["Scheme"] = "ERP" },
        ["Status"] = new JsonObject { ["Id"] = StatusIds[status], ["Description"] = status }, ["DateCreated"] = Created.ToString("o"),
        ["PaymentCount"] = Payments.Count, ["TotalAmount"] = Payments.Sum(p => p.Amount), ["CreatedBy"] = "api"
    };
}

sealed class AvidPayment
{
    static readonly Dictionary<string, int> MethodIds = new() { ["Unknown"] = 1, ["Check"] = 2, ["VCC"] = 3, ["ePayment"] = 4, ["AvidPayCheck"] = 5 };
    public int PaymentId;
    public string ExternalId, Number, Vendor, VendorName, Method;
    public DateTime Date;
    public decimal Amount;
    public (int Code, string Description)? Refusal;

    public JsonObject ToJson(AvidBatch b) => new()
    {
        ["PaymentId"] = PaymentId, ["Number"] = Number, ["Date"] = Date.ToString("yyyy-MM-dd"), ["Amount"] = Amount,
        ["Status"] = new JsonObject { ["Id"] = b.Voided ? 15 : Refusal != null ? 3 : 2, ["Description"] = b.Voided ? "VoidAfterIssued" : Refusal != null ? "Error" : "Issued" },
        ["Vendor"] = new JsonObject { ["Id"] = Vendor, ["Name"] = VendorName },
        ["PaymentMethod"] = new JsonObject { ["Id"] = MethodIds.GetValueOrDefault(Method, 1), ["Description"] = Method },
        ["BatchId"] = b.Id.ToString(),
        ["ExternalPaymentIds"] = new JsonArray(new JsonObject { ["Value"] = ExternalId }),
        ["Exceptions"] = Refusal == null ? new JsonArray() : new JsonArray(new JsonObject
        {
            ["ExceptionId"] = PaymentId, ["KeyId"] = PaymentId, ["EntityName"] = "Payment", ["Description"] = Refusal.Value.Description,
            ["ReasonCode"] = new JsonObject { ["ReasonCodeId"] = Refusal.Value.Code, ["Description"] = Refusal.Value.Description }
        })
    };
}

sealed class State
{
    public readonly HashSet<string> CorpayTokens = new(), AvidTokens = new();
    public readonly Dictionary<string, CorpayBatch> Corpay = new();
    public readonly Dictionary<string, Report> Reports = new();
    public readonly Dictionary<int, AvidBatch> Avid = new();

    public static string VendorMethod(JsonNode provider, string vendor, string fallback) => provider["VendorPaymentMethods"]?[vendor]?.GetValue<string>() ?? fallback;

    /// <summary>One payment for each reference number of the batch, made once.</summary>
    public List<CorpayPayment> Payments(CorpayBatch b, JsonNode corpay)
    {
        return b.Payments ??= b.Invoices.GroupBy(i => i.GetValueOrDefault("ReferenceNumber", "")).Select((g, n) =>
        {
            var vendor = g.First().GetValueOrDefault("CustomerVendorID", "");
            return new CorpayPayment
            {
                PaymentId = $"P{b.Id.Substring(0, 8)}-{n + 1}", Reference = g.Key, Vendor = vendor, VendorName = g.First().GetValueOrDefault("CustomerVendorName", ""),
                Date = DateTime.Parse(g.First().GetValueOrDefault("ScheduledDate", DateTime.Today.ToString("yyyy-MM-dd")), CultureInfo.InvariantCulture),
                Amount = g.Sum(i => decimal.Parse(i.GetValueOrDefault("InvoiceAmountToPay", "0"), CultureInfo.InvariantCulture)),
                Method = VendorMethod(corpay, vendor, "PrintCheck")
            };
        }).ToList();
    }
}
