// Stand-in for the Talnomex server and the update host (updates.example), which can't be had
// here: HTTPS on 127.0.0.1 (port 443 by default). It answers the till API (config, guest lookup
// and redeem, accruals) from its data file, with its state kept in memory, and serves the files
// of its updates folder as they are, the way the update host serves ikd-version.json and the
// zips it names.
//   dotnet TalnomexBackend.dll --data data.json --updates DIR --cert CERT.pem --key KEY.pem [--port 443]
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
var settings = builder.Configuration;
string dataPath = settings["data"] ?? Path.Combine(AppContext.BaseDirectory, "data.json");
string updatesPath = Path.GetFullPath(settings["updates"] ?? "updates");
int port = int.Parse(settings["port"] ?? "443");
var certificate = X509Certificate2.CreateFromPemFile(settings["cert"] ?? "/etc/talnomex-dev/localhost.crt", settings["key"] ?? "/etc/talnomex-dev/localhost.key");
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(certificate)));
builder.Logging.SetMinimumLevel(LogLevel.Warning);

var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
var data = JsonSerializer.Deserialize<BackendData>(File.ReadAllText(dataPath), json);
var accruals = new Dictionary<string, Accrual>();
var gate = new object();
Directory.CreateDirectory(updatesPath);

var app = builder.Build();
app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(updatesPath), ServeUnknownFileTypes = true });

IResult Fail(int status, string errorCode, string message) =>
    Results.Json(new { ok = false, errorCode, message }, statusCode: status);

// The cafe named in the request, if the request carries its shared secret.
IResult Authorize(HttpRequest http, string cafeId, out Cafe cafe)
{
    cafe = data.Cafes.FirstOrDefault(c => c.CafeId == cafeId);
    if (cafe == null) return Fail(404, "cafe_not_found", "Кафе «" + cafeId + "» не найдено на сервере Talnomex.");
    if (http.Headers["X-Talnomex-Secret"] != cafe.SharedSecret) return Fail(401, "bad_secret", "Неверный ключ кафе (sharedSecret).");
    return null;
}

Guest FindGuest(Cafe cafe, string code, string phone, string uid) => cafe.Guests.FirstOrDefault(g =>
    (code != null && g.Code == code) || (phone != null && g.Phone == phone) || (uid != null && g.Uid == uid));

app.MapPost("/api/till/config", (HttpRequest http, ConfigRequest request) =>
{
    lock (gate)
    {
        var refused = Authorize(http, request.CafeId, out var cafe);
        if (refused != null) return refused;
        if (request.KnownVersion == cafe.ConfigVersion) return Results.Json(new { ok = true, notModified = true, version = cafe.ConfigVersion });
        return Results.Json(new { ok = true, version = cafe.ConfigVersion, config = cafe.Config });
    }
});

app.MapPost("/api/till/guest", (HttpRequest http, GuestRequest request) =>
{
    lock (gate)
    {
        var refused = Authorize(http, request.CafeId, out var cafe);
        if (refused != null) return refused;
        var guest = FindGuest(cafe, request.Code, request.Phone, request.Uid);
        if (guest == null) return Fail(404, "guest_not_found", "Гость не найден в этом кафе.");
        bool cashback = cafe.LoyaltyType == "cashback";
        string rewardType = null;
        decimal redeemedSum = 0;
        if (request.Mode == "redeem")
        {
            if (cashback)
            {
                redeemedSum = Math.Min(guest.CashbackBalance, request.OrderSum);
                if (redeemedSum <= 0) return Fail(409, "nothing_to_redeem", "Списывать нечего: кэшбэк гостя или сумма заказа равны нулю.");
                guest.CashbackBalance -= redeemedSum;
                rewardType = "cashback";
            }
            else
            {
                if (guest.Stamps < cafe.StampGoal) return Fail(409, "not_enough_stamps", "Штампов недостаточно для награды: " + guest.Stamps + " из " + cafe.StampGoal + ".");
                guest.Stamps -= cafe.StampGoal;
                rewardType = "free_drink";
            }
        }
        else if (request.Mode != "lookup") return Fail(400, "bad_mode", "Неизвестный режим запроса о госте.");
        bool rewardAvailable = cashback ? guest.CashbackBalance > 0 : guest.Stamps >= cafe.StampGoal;
        return Results.Json(new { ok = true, name = guest.Name, stamps = guest.Stamps, cashbackBalance = guest.CashbackBalance, rewardAvailable, rewardType, redeemedSum });
    }
});

app.MapPost("/api/till/accrual", (HttpRequest http, AccrualRequest request) =>
{
    lock (gate)
    {
        var refused = Authorize(http, request.CafeId, out var cafe);
        if (refused != null) return refused;
        if (request.State != "pending" && request.State != "confirmed" && request.State != "cancelled")
            return Fail(400, "bad_state", "Неизвестное состояние начисления.");
        accruals.TryGetValue(request.RequestId ?? "", out var accrual);
        if (accrual != null && accrual.State == request.State)
            return Results.Json(new { ok = true, accrualId = accrual.Id, duplicate = true });
        if (accrual != null && accrual.State != "pending")
            return Fail(409, "accrual_settled", "Начисление уже завершено в состоянии " + accrual.State + ".");
        if (request.State == "pending" && accrual != null)
            return Fail(409, "accrual_settled", "Начисление уже зарегистрировано.");
        var guest = FindGuest(cafe, request.Code, request.Phone, request.Uid);
        if (guest == null) return Fail(404, "guest_not_found", "Гость не найден в этом кафе.");
        accrual ??= accruals[request.RequestId ?? ""] = new Accrual { Id = "acc-" + (accruals.Count + 1) };
        accrual.State = request.State;
        if (request.State == "confirmed")
        {
            if (cafe.LoyaltyType == "cashback") guest.CashbackBalance += Math.Round(request.OrderSum * (decimal)cafe.CashbackPercent / 100m, 2);
            else guest.Stamps += Math.Max(1, request.Quantity);
        }
        Console.WriteLine($"accrual {accrual.Id} {accrual.State}: guest {guest.Code} stamps={guest.Stamps} cashback={guest.CashbackBalance}");
        return Results.Json(new { ok = true, accrualId = accrual.Id, duplicate = false });
    }
});

Console.WriteLine($"Talnomex stand-in server on https://127.0.0.1:{port}/ data={dataPath} updates={updatesPath}");
app.Run();

class BackendData
{
    public List<Cafe> Cafes { get; set; } = new();
}

class Cafe
{
    public string CafeId { get; set; }
    public string SharedSecret { get; set; }
    public string ConfigVersion { get; set; }
    public JsonObject Config { get; set; }
    public List<Guest> Guests { get; set; } = new();
    public string LoyaltyType => (string)Config["loyaltyType"];
    public int StampGoal => (int?)Config["stampGoal"] ?? 0;
    public double CashbackPercent => (double?)Config["cashbackPercent"] ?? 0;
}

class Guest
{
    public string Name { get; set; }
    public string Code { get; set; }
    public string Phone { get; set; }
    public string Uid { get; set; }
    public int Stamps { get; set; }
    public decimal CashbackBalance { get; set; }
}

class Accrual
{
    public string Id { get; set; }
    public string State { get; set; }
}

record ConfigRequest(string CafeId, string KnownVersion);
record GuestRequest(string Mode, string Code, string Phone, string Uid, string CafeId, decimal OrderSum);
record AccrualRequest(string RequestId, string State, string Code, string Phone, string Uid, string CafeId, decimal OrderSum, int Quantity);
