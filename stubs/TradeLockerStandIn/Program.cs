// Stand-in server for the hosts the program talks to, none of which can be had here: the
// TradeLocker REST API (under /backend-api, for demo.tradelocker.com and live.tradelocker.com)
// and the licence server, which always refuses. Written from the program's own calls; its state
// lives in memory, loaded at start from standin-data.json beside it. stubs/standin.sh points the
// host names at this machine and starts it on 127.0.0.1:443.
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using static Broker;

var dataFile = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "standin-data.json");
var certFile = Environment.GetEnvironmentVariable("STANDIN_CERT") ?? "standin.crt";
var keyFile = Environment.GetEnvironmentVariable("STANDIN_KEY") ?? "standin.key";
var broker = new Broker(JsonNode.Parse(File.ReadAllText(dataFile))!);

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, 443,
    listen => listen.UseHttps(X509Certificate2.CreateFromPemFile(certFile, keyFile))));
var app = builder.Build();

// Licence server: no login and no subscription is ever found.
app.MapGet("/check-login.php", () => Results.Text("User not found"));
app.MapGet("/check-subscription.php", () => Results.Text("Not Active"));

var api = app.MapGroup("/backend-api");

api.MapPost("/auth/jwt/token", async (HttpRequest request) =>
{
    var body = await ReadBody(request);
    var login = broker.Logins.FirstOrDefault(l => l.Email == (string?)body["email"]
        && l.Password == (string?)body["password"] && l.Server == (string?)body["server"]);
    return login == null ? Error(401, "Invalid email, password or server") : Results.Json(broker.IssueTokens(login), statusCode: 201);
});

api.MapPost("/auth/jwt/refresh", async (HttpRequest request) =>
{
    var body = await ReadBody(request);
    return broker.RefreshTokens.TryGetValue((string?)body["refreshToken"] ?? "", out var login)
        ? Results.Json(broker.IssueTokens(login), statusCode: 201)
        : Error(401, "Invalid refresh token");
});

api.MapGet("/auth/jwt/all-accounts", (HttpRequest request) => broker.LoggedIn(request, login =>
    Results.Json(new
    {
        accounts = login.Accounts.Select(a => new { id = a.Id, name = a.Name, currency = a.Currency, accNum = a.AccNum, accountBalance = a.Balance.ToString("0.00") })
    })));

api.MapGet("/trade/accounts/{id}/instruments", (HttpRequest request, string id) => broker.Authorized(request, id, (login, _) =>
    Ok(new
    {
        instruments = broker.Instruments(login).Select(i => new
        {
            tradableInstrumentId = i.Id.ToString(),
            name = i.Name,
            routes = i.Routes.Select(r => new { id = r.Id, type = r.Type })
        })
    })));

api.MapGet("/trade/instruments/{instrumentId}", (HttpRequest request, long instrumentId) => broker.Authorized(request, null, (login, _) =>
{
    var i = broker.Instruments(login).FirstOrDefault(x => x.Id == instrumentId);
    return i == null ? Error(404, "Instrument not found") : Ok(new
    {
        lotStep = i.LotStep, minLot = i.MinLot, maxLot = i.MaxLot, lotSize = i.LotSize,
        tickSize = new[] { new { leftRangeLimit = 0m, tickSize = i.TickSize } }
    });
}));

api.MapGet("/trade/accounts/{id}/positions", (HttpRequest request, string id) => broker.Authorized(request, id, (login, account) =>
    Ok(new { positions = account.Positions.Select(p => p.Row(broker.Price(login, p.InstrumentId))) })));

api.MapGet("/trade/accounts/{id}/orders", (HttpRequest request, string id) => broker.Authorized(request, id, (_, account) =>
    Ok(new { orders = account.Orders.Where(o => o.IsOpen).Select(o => o.Row()) })));

api.MapGet("/trade/accounts/{id}/ordersHistory", (HttpRequest request, string id) => broker.Authorized(request, id, (_, account) =>
    Ok(new { ordersHistory = account.Orders.Select(o => o.Row()) })));

api.MapPost("/trade/accounts/{id}/orders", async (HttpRequest request, string id) =>
{
    var body = await ReadBody(request);
    return broker.Authorized(request, id, (login, account) => broker.PlaceOrder(login, account, body));
});

api.MapPatch("/trade/positions/{positionId}", async (HttpRequest request, long positionId) =>
{
    var body = await ReadBody(request);
    return broker.Authorized(request, null, (_, account) =>
    {
        var position = account.Positions.FirstOrDefault(p => p.Id == positionId);
        if (position == null)
            return Error(404, "Position not found");
        if (body.ContainsKey("stopLoss"))
            broker.SetProtection(account, position, "stop", Num(body["stopLoss"]));
        if (body.ContainsKey("takeProfit"))
            broker.SetProtection(account, position, "limit", Num(body["takeProfit"]));
        return Ok(new { });
    });
});

api.MapDelete("/trade/positions/{positionId}", async (HttpRequest request, long positionId) =>
{
    var body = await ReadBody(request);
    return broker.Authorized(request, null, (_, account) =>
    {
        var position = account.Positions.FirstOrDefault(p => p.Id == positionId);
        if (position == null)
            return Error(404, "Position not found");
        broker.ClosePosition(account, position, Num(body["qty"]) ?? 0);
        return Ok(new { });
    });
});

api.MapPatch("/trade/orders/{orderId}", async (HttpRequest request, long orderId) =>
{
    var body = await ReadBody(request);
    return broker.Authorized(request, null, (_, account) =>
    {
        var order = account.Orders.FirstOrDefault(o => o.Id == orderId && o.IsOpen);
        if (order == null)
            return Error(404, "Open order not found");
        if (Num(body["qty"]) is > 0 and var qty)
            order.Qty = qty;
        if (order.Type == "limit" && Num(body["price"]) is > 0 and var price)
            order.Price = price;
        if (order.Type == "stop" && Num(body["stopPrice"]) is > 0 and var stopPrice)
            order.StopPrice = stopPrice;
        if ((string?)body["validity"] is { } validity)
            order.Validity = validity;
        if (body.ContainsKey("stopLoss"))
            order.StopLoss = Num(body["stopLoss"]) is > 0 and var sl ? sl : null;
        if (body.ContainsKey("takeProfit"))
            order.TakeProfit = Num(body["takeProfit"]) is > 0 and var tp ? tp : null;
        order.LastModified = Broker.Now();
        return Ok(new { });
    });
});

api.MapDelete("/trade/orders/{orderId}", (HttpRequest request, long orderId) => broker.Authorized(request, null, (_, account) =>
{
    var order = account.Orders.FirstOrDefault(o => o.Id == orderId && o.IsOpen);
    if (order == null)
        return Error(404, "Open order not found");
    broker.Cancel(account, order);
    return Ok(new { });
}));

app.Run();

static async Task<JsonObject> ReadBody(HttpRequest request)
{
    using var reader = new StreamReader(request.Body);
    string text = await reader.ReadToEndAsync();
    return string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text) as JsonObject ?? new JsonObject();
}

record Route(long Id, string Type);

record Instrument(long Id, string Name, List<Route> Routes, decimal LotStep, decimal MinLot, decimal MaxLot, decimal LotSize, decimal TickSize, decimal Price);

class Login
{
    public required string Email { get; init; }
    public required string Password { get; init; }
    public required string Server { get; init; }
    public required List<Account> Accounts { get; init; }
}

class Account
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Currency { get; init; }
    public required string AccNum { get; init; }
    public decimal Balance { get; init; }
    public List<Position> Positions { get; } = new();
    public List<Order> Orders { get; } = new(); // every order the account had; the open ones have IsOpen
}

class Position
{
    public long Id, InstrumentId, RouteId, OpenDate;
    public required string Side;
    public decimal Qty, AvgPrice;
    public long? StopLossOrderId, TakeProfitOrderId;

    public object?[] Row(decimal price) =>
    [
        Id.ToString(), InstrumentId.ToString(), RouteId.ToString(), Side, Qty, AvgPrice,
        StopLossOrderId?.ToString(), TakeProfitOrderId?.ToString(), OpenDate.ToString(),
        (price - AvgPrice) * Qty * (Side == "buy" ? 1 : -1)
    ];
}

class Order
{
    public long Id, InstrumentId, RouteId, CreatedDate, LastModified;
    public long? PositionId;
    public required string Side, Type, Status, Validity;
    public decimal Qty, FilledQty;
    public decimal? AvgPrice, Price, StopPrice, StopLoss, TakeProfit;
    public bool IsOpen;

    public object?[] Row() =>
    [
        Id.ToString(), InstrumentId.ToString(), RouteId.ToString(), Qty, Side, Type, Status, FilledQty,
        AvgPrice, Price, StopPrice, Validity, null, CreatedDate.ToString(), LastModified.ToString(), IsOpen,
        PositionId?.ToString(), StopLoss, StopLoss == null ? null : "absolute", TakeProfit, TakeProfit == null ? null : "absolute"
    ];
}

class Broker
{
    public readonly List<Login> Logins;
    private readonly Dictionary<string, List<Instrument>> servers;
    private readonly Dictionary<string, Login> accessTokens = new();
    public readonly Dictionary<string, Login> RefreshTokens = new();
    private readonly object gate = new();
    private long nextId = 7_000_000_000_000_000_001;

    public Broker(JsonNode data)
    {
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        Logins = data["logins"].Deserialize<List<Login>>(options)!;
        servers = data["servers"].Deserialize<Dictionary<string, List<Instrument>>>(options)!;
    }

    public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public object IssueTokens(Login login)
    {
        lock (gate)
        {
            var tokens = new { accessToken = Guid.NewGuid().ToString("N"), refreshToken = Guid.NewGuid().ToString("N") };
            accessTokens[tokens.accessToken] = login;
            RefreshTokens[tokens.refreshToken] = login;
            return tokens;
        }
    }

    public List<Instrument> Instruments(Login login) => servers.GetValueOrDefault(login.Server) ?? new();

    public decimal Price(Login login, long instrumentId) => Instruments(login).FirstOrDefault(i => i.Id == instrumentId)?.Price ?? 0;

    /// <summary>
    /// Runs the call for the user whose access token the request carries, one call at a time.
    /// </summary>
    public IResult LoggedIn(HttpRequest request, Func<Login, IResult> call)
    {
        string token = request.Headers.Authorization.ToString().Replace("Bearer ", "");
        lock (gate)
        {
            return accessTokens.TryGetValue(token, out var login) ? call(login) : Error(401, "Unauthorized");
        }
    }

    /// <summary>
    /// Runs the call for the logged-in user's account whose number the accNum header gives (and
    /// whose id the path names, where it names one).
    /// </summary>
    public IResult Authorized(HttpRequest request, string? accountId, Func<Login, Account, IResult> call) => LoggedIn(request, login =>
    {
        string? accNum = request.Headers["accNum"].FirstOrDefault();
        var account = login.Accounts.FirstOrDefault(a => a.AccNum == accNum && (accountId == null || a.Id == accountId));
        return account == null ? Error(403, "accNum does not name this user's account") : call(login, account);
    });

    public IResult PlaceOrder(Login login, Account account, JsonObject body)
    {
        var instrument = Instruments(login).FirstOrDefault(i => i.Id == Num(body["tradableInstrumentId"]));
        string type = (string?)body["type"] ?? "";
        string side = (string?)body["side"] ?? "";
        decimal qty = Num(body["qty"]) ?? 0;
        if (instrument == null)
            return Fail("Unknown instrument");
        if (side is not ("buy" or "sell") || type is not ("market" or "limit" or "stop"))
            return Fail("Unknown side or type");
        if (qty < instrument.MinLot || qty > instrument.MaxLot || qty % instrument.LotStep != 0)
            return Fail($"Quantity {qty} is outside {instrument.MinLot}..{instrument.MaxLot} or not a step of {instrument.LotStep}");
        decimal? price = Num(body["price"]) is > 0 and var p ? p : null;
        decimal? stopPrice = Num(body["stopPrice"]) is > 0 and var s ? s : null;
        if ((type == "limit" && price == null) || (type == "stop" && stopPrice == null))
            return Fail("A limit order needs a price and a stop order a stopPrice");

        var order = NewOrder(account, instrument.Id, (long)(Num(body["routeId"]) ?? 0), side, type, qty);
        order.Price = type == "limit" ? price : null;
        order.StopPrice = type == "stop" ? stopPrice : null;
        order.Validity = (string?)body["validity"] ?? (type == "market" ? "IOC" : "GTC");
        order.StopLoss = Num(body["stopLoss"]) is > 0 and var sl ? sl : null;
        order.TakeProfit = Num(body["takeProfit"]) is > 0 and var tp ? tp : null;
        if (type == "market")
        {
            // Fills at once at the instrument's price as a new position.
            var position = new Position
            {
                Id = nextId++, InstrumentId = instrument.Id, RouteId = order.RouteId, Side = side,
                Qty = qty, AvgPrice = instrument.Price, OpenDate = Now()
            };
            account.Positions.Add(position);
            Fill(order, instrument.Price, position.Id);
            SetProtection(account, position, "stop", order.StopLoss);
            SetProtection(account, position, "limit", order.TakeProfit);
        }
        return Ok(new { orderId = order.Id.ToString() });
    }

    /// <summary>
    /// Sets, moves or (with no level) removes a position's stop loss ("stop") or take profit
    /// ("limit"): an open order on the opposite side tied to the position.
    /// </summary>
    public void SetProtection(Account account, Position position, string type, decimal? level)
    {
        long? id = type == "stop" ? position.StopLossOrderId : position.TakeProfitOrderId;
        var order = account.Orders.FirstOrDefault(o => o.Id == id && o.IsOpen);
        if (level is not > 0)
        {
            if (order != null)
                Cancel(account, order);
            return;
        }
        if (order == null)
        {
            order = NewOrder(account, position.InstrumentId, position.RouteId, position.Side == "buy" ? "sell" : "buy", type, position.Qty);
            order.PositionId = position.Id;
            if (type == "stop")
                position.StopLossOrderId = order.Id;
            else
                position.TakeProfitOrderId = order.Id;
        }
        if (type == "stop")
            order.StopPrice = level;
        else
            order.Price = level;
        order.LastModified = Now();
    }

    /// <summary>
    /// Closes qty of the position, all of it when qty is 0 or at least the position's.
    /// </summary>
    public void ClosePosition(Account account, Position position, decimal qty)
    {
        bool full = qty <= 0 || qty >= position.Qty;
        decimal closed = full ? position.Qty : qty;
        var order = NewOrder(account, position.InstrumentId, position.RouteId, position.Side == "buy" ? "sell" : "buy", "market", closed);
        Fill(order, Price(Logins.First(l => l.Accounts.Contains(account)), position.InstrumentId), position.Id);
        position.Qty -= closed;
        foreach (var protection in account.Orders.Where(o => o.IsOpen && o.PositionId == position.Id).ToList())
        {
            if (full)
                Cancel(account, protection);
            else
                protection.Qty = position.Qty;
        }
        if (full)
            account.Positions.Remove(position);
    }

    public void Cancel(Account account, Order order)
    {
        order.IsOpen = false;
        order.Status = "Cancelled";
        order.LastModified = Now();
        foreach (var position in account.Positions.Where(p => p.Id == order.PositionId))
        {
            if (position.StopLossOrderId == order.Id)
                position.StopLossOrderId = null;
            if (position.TakeProfitOrderId == order.Id)
                position.TakeProfitOrderId = null;
        }
    }

    private Order NewOrder(Account account, long instrumentId, long routeId, string side, string type, decimal qty)
    {
        var order = new Order
        {
            Id = nextId++, InstrumentId = instrumentId, RouteId = routeId, Side = side, Type = type, Qty = qty,
            Status = "New", Validity = "GTC", IsOpen = true, CreatedDate = Now(), LastModified = Now()
        };
        account.Orders.Add(order);
        return order;
    }

    private static void Fill(Order order, decimal price, long positionId)
    {
        order.Status = "Filled";
        order.FilledQty = order.Qty;
        order.AvgPrice = price;
        order.PositionId = positionId;
        order.IsOpen = false;
    }

    public static IResult Ok(object d) => Results.Json(new { s = "ok", d });

    public static IResult Error(int status, string message) => Results.Json(new { s = "error", errmsg = message }, statusCode: status);

    private static IResult Fail(string message) => Error(400, message);

    // A number sent as a JSON number or as a string; null when absent or empty.
    public static decimal? Num(JsonNode? node)
    {
        if (node is not JsonValue value)
            return null;
        if (value.TryGetValue(out decimal number))
            return number;
        return value.TryGetValue(out string? text) && decimal.TryParse(text, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out number) ? number : null;
    }
}
