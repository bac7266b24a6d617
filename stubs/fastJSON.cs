// Stand-in for the fastJSON library: writes a dictionary of strings (an item's custom data) as JSON.
using System.Collections;
using System.Linq;
using System.Text;

namespace fastJSON
{
    public static class JSON
    {
        public static string ToJSON(object obj) => obj switch
        {
            null => "null",
            IDictionary d => "{" + string.Join(",", d.Keys.Cast<object>().Select(k => Quote(k.ToString()) + ":" + ToJSON(d[k]))) + "}",
            _ => Quote(obj.ToString())
        };

        private static string Quote(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (var c in s)
                sb.Append(c switch { '"' => "\\\"", '\\' => "\\\\", < ' ' => $"\\u{(int)c:x4}", _ => c.ToString() });
            return sb.Append('"').ToString();
        }
    }
}
