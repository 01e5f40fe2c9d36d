/*
 * Keeps a desktop's hub profile in `hub-agent.json` inside a caller-given directory. `Info` reads
 * the profile back as a summary. `Probe`, `SignIn` and `Connect` each talk to a hub origin over
 * HTTP, with redirects and proxies turned off. `SignIn` runs one call at a time through a shared
 * semaphore. It checks the token's shape and pins the update key, keeps only four response fields
 * plus `url` and `username`, writes the file atomically, and then revokes the previous profile's
 * token. `Connect` pairs with a one-time code, and only when no profile exists yet.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Reminder.Core;

public static class HubPairing
{
    /// <summary>
    /// Returns an empty object when no profile exists. Otherwise it returns `url`, `username` and
    /// `device_id` with `configured` set to true, so the stored token never leaves this method.
    /// </summary>
    public static JsonObject Info(string directory)
    {
        var path = Path.Combine(directory, "hub-agent.json");
        if (!File.Exists(path)) return new JsonObject();
        UpdateTrust.RejectLinks(path);
        var c=JsonNode.Parse(File.ReadAllText(path))!;
        return new JsonObject{["url"]=JsonHelper.GetString(c,"url"),["username"]=JsonHelper.GetString(c,"username"),["device_id"]=JsonHelper.GetString(c,"device_id"),["configured"]=true};
    }
    
    /// <summary>
    /// Posts to `/api/auth/probe` with the same checks as sign-in and returns the hub's JSON
    /// without writing anything.
    /// </summary>
    public static async Task<JsonObject> Probe(string url,string username,string password,
        CancellationToken token=default)=>await Authenticate(url,username,password,"probe",token);
    static async Task<JsonObject> Authenticate(string url,string username,string password,
        string action,CancellationToken token)
    {
        // The origin is resolved before the credential checks, so a bad URL fails first. Usernames
        // must be 1 to 80 characters and passwords 1 to 512.
        var origin=ShellNavigation.TrustedHubOrigin(url);
        if(username.Length is 0 or>80||password.Length is 0 or>512)
            throw new ArgumentException("请输入提醒中心账号和密码");
        using var http=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false,UseProxy=false})
        {Timeout=TimeSpan.FromSeconds(12)};
        using var response=await http.PostAsJsonAsync(new Uri(origin,"/api/auth/"+action),new JsonObject
        {["username"]=username,["password"]=password,["kind"]="desktop",
         ["label"]=Environment.MachineName},token);
        if(!response.IsSuccessStatusCode)
            throw new ArgumentException(response.StatusCode==System.Net.HttpStatusCode.TooManyRequests
                ? "尝试次数较多，请稍后重试" : "连接失败，请检查地址、证书和账号密码");
        // The declared length is checked before reading, and the body length after, because a
        // missing `Content-Length` is null and this comparison is then false.
        if(response.Content.Headers.ContentLength>16000) throw new IOException("登录响应过大");
        var body=await response.Content.ReadAsStringAsync(token);
        if(body.Length>16000) throw new IOException("登录响应过大");
        // A JSON array or scalar body throws an `IOException` with no message.
        return JsonNode.Parse(body)as JsonObject??throw new IOException();
    }
    /// <summary>
    /// Serialises `SignIn` calls in this process, so the read of the old profile, the write and the
    /// revoke do not interleave between two callers.
    /// </summary>
    static readonly SemaphoreSlim Gate=new(1,1);
    public static async Task<JsonObject> SignIn(string directory,string url,
        string username,string password,CancellationToken token=default)
    {
        await Gate.WaitAsync(token);
        try{
        var origin=ShellNavigation.TrustedHubOrigin(url);
        var path=Path.Combine(directory,"hub-agent.json");
        JsonObject? old=null;
        // The old profile is captured before authenticating, so the key comparison and the later
        // revoke use the profile as it was.
        if(File.Exists(path)){UpdateTrust.RejectLinks(path);old=JsonNode.Parse(File.ReadAllText(path))as JsonObject;}
        var c=await Authenticate(url,username,password,"login",token);
        // A valid reply has kind `desktop`, a 64-hex-character token and a 32-hex-character
        // `device_id`.
        if(JsonHelper.GetString(c,"kind")!="desktop"||JsonHelper.GetString(c,"token").Length!=64||
           !JsonHelper.GetString(c,"token").All(Uri.IsHexDigit)||JsonHelper.GetString(c,"device_id").Length!=32||
           !JsonHelper.GetString(c,"device_id").All(Uri.IsHexDigit)) throw new IOException("登录响应无效");
        try{
        // Pins the update key: an old profile for the same origin with a non-empty key requires
        // the new reply to carry the same key. For example, old key A and new key B throws, and
        // the catch below revokes the new token.
        if(old is not null&&JsonHelper.GetString(old,"url")==origin.ToString()&&
            !string.IsNullOrEmpty(JsonHelper.GetString(old,"update_public_key"))&&
            JsonHelper.GetString(c,"update_public_key")!=JsonHelper.GetString(old,"update_public_key"))
            throw new ArgumentException("服务端更新签名密钥发生变化，请先核对管理员配置");
        // Keys are copied to an array first so removing them does not modify the object while it
        // is being enumerated.
        foreach(var k in c.Select(p=>p.Key).Where(key=>key is not("kind"or"token"or"device_id"or
            "update_public_key")).ToArray())c.Remove(k);
        c["url"]=origin.ToString();c["username"]=username;
        // On non-Windows systems the written file is then limited to owner read and write.
        Directory.CreateDirectory(directory);NativeAdapterCatalog.InitializeDesktop(directory);JsonHelper.WriteAtomic(path,c);
        if(!OperatingSystem.IsWindows()) File.SetUnixFileMode(path
            ,UnixFileMode.UserRead|UnixFileMode.UserWrite);
        }catch{await Revoke(c,origin);throw;}
        // The old token is revoked against the old profile's own origin, which may be a different
        // hub.
        if(old is not null)
            await Revoke(old,ShellNavigation.TrustedHubOrigin(JsonHelper.GetString(old,"url")));
        return Info(directory);
        }finally{Gate.Release();}
    }
    /// <summary>
    /// Best effort only: a 3-second timeout, the token sent as a bearer header, the response
    /// ignored and every exception swallowed. An unreachable hub therefore cannot fail a sign-in.
    /// </summary>
    static async Task Revoke(JsonObject c,Uri origin){
        try{
            using var http=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false,UseProxy=false})
            {Timeout=TimeSpan.FromSeconds(3)};
            http.DefaultRequestHeaders.Authorization=new System.Net.Http.Headers.AuthenticationHeaderValue(
                "Bearer",JsonHelper.GetString(c,"token"));
            using var response=await http.PostAsJsonAsync(new Uri(origin,"/api/device/revoke"),new JsonObject());
        }catch{}
    }

    public static async Task<JsonObject> Connect(string directory,string url,string code,
        string[] allowedKinds,CancellationToken token=default)
    {
        var path=Path.Combine(directory,"hub-agent.json");
        // One profile per device: switching hubs means deliberately removing it.
        if(File.Exists(path))throw new ArgumentException("此电脑已经配对，请先停止同步并检查原配对配置");
        var origin=ShellNavigation.TrustedHubOrigin(url);
        // The code's shape is checked before any request is sent.
        if(code.Length!=64||!code.All(Uri.IsHexDigit))throw new ArgumentException("配对码应为服务端生成的 64 位一次性代码");
        using var http=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false,UseProxy=false})
        {Timeout=TimeSpan.FromSeconds(10)};
        using var response=await http.PostAsJsonAsync(new Uri(origin,"/api/pair"),new JsonObject{["code"]=code},token);
        // Every non-success status, including 429, gets the same message here.
        if(!response.IsSuccessStatusCode)throw new ArgumentException("配对码无效、过期或已使用");
        var body=await response.Content.ReadAsStringAsync(token);
        if(body.Length>16000)throw new IOException("配对响应过大");
        var c=JsonNode.Parse(body)as JsonObject??throw new IOException();
        // `allowedKinds` comes from the caller. Unlike `SignIn`, the whole reply is stored, with
        // only `url` added.
        if(!allowedKinds.Contains(JsonHelper.GetString(c,"kind"))||JsonHelper.GetString(c,"token").Length!=64||
           !JsonHelper.GetString(c,"token").All(Uri.IsHexDigit)||JsonHelper.GetString(c,"device_id").Length!=32||
           !JsonHelper.GetString(c,"device_id").All(Uri.IsHexDigit))throw new ArgumentException("请使用对应设备类型的配对码");
        c["url"]=origin.ToString();
        NativeAdapterCatalog.InitializeDesktop(directory);
        JsonHelper.WriteAtomic(path,c);if(!OperatingSystem.IsWindows())File.SetUnixFileMode(path,
            UnixFileMode.UserRead|UnixFileMode.UserWrite);
        // The returned summary omits the token.
        return new JsonObject{["paired"]=true,["url"]=origin.ToString(),["device_id"]=JsonHelper.GetString(c,"device_id")};
    }
}
