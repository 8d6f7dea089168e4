/*
 * Turns a URL-encoded form body into a tree of dictionaries keyed by each bracketed part of a
 * field name, then rewrites every nested level whose keys are all digits as a list.
 * QueryStringToDict builds the tree one pair at a time, and then passes each top-level value
 * through ToList, which converts the children before their parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace TaldaZo.Helper
{
    public static class QueryStringHelper
    {
        /// <summary>
        /// Đọc body dạng application/x-www-form-urlencoded thành dictionary.
        /// Khóa có ngoặc vuông lồng nhau (sign78s[0][invoiceID]); chỉ số là số tạo phần tử của danh sách.
        /// </summary>
        public static Dictionary<string, object> QueryStringToDict(string queryString)
        {
            var dict = new Dictionary<string, object>();
            foreach (var pair in (queryString ?? string.Empty).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var keyValue = pair.Split(new[] { '=' }, 2);
                // For sign78s[0][invoiceID] the split on '[' gives sign78s, 0] and invoiceID], and
                // trimming the closing brackets leaves the path sign78s, 0, invoiceID.
                var names = WebUtility.UrlDecode(keyValue[0]).Split('[').Select(p => p.TrimEnd(']')).ToArray();
                var node = dict;
                for (int i = 0; i < names.Length - 1; i++)
                {
                    // A plain string already stored under the same name is replaced by a new
                    // dictionary, and a repeated full key keeps only its last value.
                    if (!(node.TryGetValue(names[i], out object child) && child is Dictionary<string, object>))
                    {
                        node[names[i]] = child = new Dictionary<string, object>();
                    }
                    node = (Dictionary<string, object>)child;
                }
                node[names[names.Length - 1]] = keyValue.Length > 1 ? WebUtility.UrlDecode(keyValue[1]) : string.Empty;
            }
            return dict.ToDictionary(p => p.Key, p => ToList(p.Value));
        }

        private static object ToList(object value)
        {
            if (!(value is Dictionary<string, object> dict))
            {
                return value;
            }
            var children = dict.ToDictionary(p => p.Key, p => ToList(p.Value));
            // Keys are ordered by numeric value, so keys 10 and 2 come out as 2 then 10. Keys 0
            // and 2 give a two-item list with no gap.
            if (children.Count > 0 && children.Keys.All(p => p.Length > 0 && p.All(char.IsDigit)))
            {
                return children.OrderBy(p => int.Parse(p.Key)).Select(p => p.Value).ToList();
            }
            return children;
        }
    }
}
