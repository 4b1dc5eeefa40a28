// Stand-in for the licence web service that QuaviBex.stLicensesServiceClient calls, which can't be
// had here: an HTTP server on 127.0.0.1 (port from the command line) that signs in the accounts of
// accounts.json beside it and, as a licence server stand-in, refuses every licence.
// Usage: LicenseService <port>
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "accounts.json")));
var products = data["Products"].AsArray().Select(p => (string)p).ToList();
var refusals = new Dictionary<string, string>
{
    ["GetApplicationLicense"] = "No license is activated on this machine.",
    ["AddTrialLicense"] = "This license service issues no trial licenses.",
    ["AddVoucherCode"] = "This voucher code is not valid.",
    ["AddUpdateVoucherCode"] = "This voucher code is not valid.",
    ["ActivateLicense"] = "This license cannot be activated on this machine.",
    ["DetachLicense"] = "No license is attached to this machine.",
};

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{int.Parse(args[0])}/api/lcsmgr/");
listener.Start();
Console.WriteLine("License service stand-in listening on " + listener.Prefixes.First());
while (true)
{
    var context = listener.GetContext();
    var (status, body) = Answer(context.Request);
    var bytes = Encoding.UTF8.GetBytes(body);
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json; charset=utf-8";
    context.Response.OutputStream.Write(bytes);
    context.Response.Close();
}

(int, string) Answer(HttpListenerRequest request)
{
    var call = request.Url.Segments.Last();
    var account = SignedIn(request.Headers["Authorization"]);
    switch (call)
    {
        case "AuthenticateUsingHeaders": return (200, account != null ? "0" : "3"); // SignInStatus Success : Failure
        case "IsLoggedIn": return (200, account != null ? "true" : "false");
        case "LogOut": return (200, "true");
    }
    var product = request.QueryString["productName"];
    if (account == null)
        return Error("Authorization has been denied for this request.");
    if (product != null && !products.Contains(product))
        return Error("Invalid Product Name!");
    switch (call)
    {
        case "GetUserInfo": return (200, account["UserInfo"].ToJsonString());
        case "GetLicenseState": return (200, "0"); // LicenseState.NoLicense
        case "GetUpdatableUserLicenseByVoucher": return (200, "[]");
        case "GetFreeUserLicenses":
            return (200, new JsonArray(account["Licenses"].AsArray()
                .Where(l => (string)l["Product"] == product)
                .Select(l => l.DeepClone()).ToArray()).ToJsonString());
    }
    return refusals.TryGetValue(call, out var reason) ? Error(reason) : (404, "");
}

JsonNode SignedIn(string authorization)
{
    if (authorization == null || !authorization.StartsWith("Basic "))
        return null;
    var credentials = Encoding.ASCII.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(':', 2);
    return data["Accounts"].AsArray().FirstOrDefault(a =>
        (string)a["Email"] == credentials[0] && credentials.Length == 2 && (string)a["Password"] == credentials[1]);
}

// The client cuts the text out of exactly this form: {"Message":"text"}.
static (int, string) Error(string message) => (400, JsonSerializer.Serialize(new { Message = message }));
