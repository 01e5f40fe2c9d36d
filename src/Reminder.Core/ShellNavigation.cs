/*
 * Validates the URLs a desktop shell may use: a loopback http origin for the local backend, the
 * pages it may open there, and a paired hub origin that must use https unless it is on loopback.
 */
using System.Text.RegularExpressions;

namespace Reminder.Core;

public static class ShellNavigation
{
    public static Uri LocalOrigin(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttp || uri.Host is not ("127.0.0.1" or "localhost") || uri.UserInfo != "" || uri.AbsolutePath != "/" || uri.Query != "" || uri.Fragment != "")
            throw new ArgumentException("桌面外壳只连接已登记的本机后台");
        return uri;
    }

    public static bool Allowed(Uri origin, Uri? uri) => uri is not null
        && uri.Scheme == origin.Scheme
        && uri.Authority == origin.Authority
        && uri.UserInfo == ""
        && (uri.AbsolutePath is "/desktop" or "/desktop/design-review"
            || uri.AbsolutePath == "/desktop/login" && Regex.IsMatch(uri.Query, "^\\?ticket=[a-f0-9]{64}$"));

    public static Uri TrustedHubOrigin(string value)
    {
        if (!Uri.TryCreate(value.TrimEnd('/') + "/", UriKind.Absolute, out Uri? uri) || uri.UserInfo != "" || uri.AbsolutePath != "/" || uri.Query != "" || uri.Fragment != "" || uri.Scheme != Uri.UriSchemeHttps && (uri.Scheme != Uri.UriSchemeHttp || uri.Host is not ("127.0.0.1" or "localhost")))
            throw new ArgumentException("已配对服务端必须使用 HTTPS，回环测试除外");
        return uri;
    }
}
