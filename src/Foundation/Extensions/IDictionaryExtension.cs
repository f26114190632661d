/*
 * Builds "key=value&key=value" query text from a dictionary: one variant leaves values as they are
 * and the other URL-encodes them, while keys are never encoded. Any exception is swallowed, and
 * whatever text was built up to that point is returned.
 */
using System.Web;

namespace ZalveLix.Foundation.Extensions;

public static class IDictionaryExtension
{
    /// <summary>
    /// 转换成Uri查询
    /// </summary>
    public static string ToUriQuery(this IDictionary<string, object> dictionary)
    {
        string content = "";
        try
        {
            foreach (KeyValuePair<string, object> item in dictionary)
            {
                content = content + item.Key + "=" + item.Value?.ToString() + "&";
            }
            // Trim removes the trailing separator, but it also strips any '&' at the very start of
            // the first key or the end of the last value, so a value "a&" loses its ampersand.
            content = content.Trim('&');
        }
        catch (Exception) { }
        return content;
    }

    public static string ToUriQueryEncode(this IDictionary<string, object> dictionary)
    {
        string content = "";
        try
        {
            foreach (KeyValuePair<string, object> item in dictionary)
            {
                // A null value yields "key=" with nothing after it, because a null string
                // concatenates as empty.
                content = content + item.Key + "=" + HttpUtility.UrlEncode(item.Value?.ToString()) + "&";
            }
            content = content.Trim('&');
        }
        catch (Exception) { }
        return content;
    }
}
