// Stand-in for the NHSO drug-to-home web service, which can't be had here. It keeps the tokens it issues
// and the orders it is sent in memory, and computes every answer from them.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

WebApplication app = WebApplication.CreateBuilder(args).Build();
ConcurrentDictionary<String, bool> tokens = new();
ConcurrentDictionary<String, JsonObject> orders = new();

JsonObject Result(String code, String message, params JsonNode[] data) =>
    new() { ["result"] = new JsonObject { ["code"] = code, ["message"] = message }, ["data"] = new JsonArray(data) };
bool Signed(HttpRequest request) => tokens.ContainsKey(request.Headers.Authorization.ToString().Replace("Bearer ", ""));

app.MapGet("/", () => "NHSO drug-to-home stand-in");

app.MapPost("/authen", (JsonObject login) =>
{
    if (login["user"]?.ToString() != app.Configuration["User"] || login["password"]?.ToString() != app.Configuration["PasswordMd5"])
    {
        return Results.Json(Result("401", "wrong user or password"), statusCode: 401);
    }
    String token = Guid.NewGuid().ToString("N");
    tokens[token] = true;
    return Results.Json(new JsonObject { ["token"] = token });
});

// An order needs a valid token, prescription_no, pid, drugstore and a drug with a drug_code.
app.MapPost("/order", (HttpRequest request, JsonObject order) =>
{
    JsonArray drugs = order["drug"] as JsonArray ?? new JsonArray();
    String missing = !Signed(request) ? "token"
        : new[] { "prescription_no", "pid", "drugstore" }.FirstOrDefault(k => String.IsNullOrEmpty(order[k]?.ToString()))
        ?? (drugs.Any(d => !String.IsNullOrEmpty(d?["drug_code"]?.ToString())) ? null : "drug_code");
    if (missing != null)
    {
        return Result("400", "refused", new JsonObject { ["process_result"] = missing + " is missing" });
    }
    order["dispensing"] = null;
    orders[order["prescription_no"].ToString()] = order;
    return Result("200", "OK", new JsonObject { ["prescription_no"] = order["prescription_no"].DeepClone(), ["process_result"] = "accepted" });
});

// What a drug store calls once it has dispensed the order.
app.MapPost("/dispense/{no}", (String no) =>
{
    if (!orders.TryGetValue(no, out JsonObject order))
    {
        return Result("404", "no such order");
    }
    order["dispensing"] = DateTime.Now.ToString("s");
    return Result("200", "OK");
});

// The order's dispensing, in data once the store has dispensed it.
app.MapGet("/order/{no}", (HttpRequest request, String no) =>
    !Signed(request) ? Result("401", "token is missing")
    : orders.TryGetValue(no, out JsonObject order) && order["dispensing"] != null
        ? Result("200", "OK", new JsonObject { ["prescription_no"] = no, ["drugstore"] = order["drugstore"]?.DeepClone(), ["dispensing"] = order["dispensing"].DeepClone() })
        : Result("200", "OK"));

app.MapGet("/orders", (HttpRequest request) =>
    !Signed(request) ? Result("401", "token is missing") : Result("200", "OK", orders.Values.Select(o => o.DeepClone()).ToArray()));

app.Run();
