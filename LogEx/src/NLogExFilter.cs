/*
 * Implements an NLog filter that never drops events but stamps shared named values onto them as
 * event properties. AddEventProperty stores values in a static name-to-value table. GetInst
 * returns one filter per distinct set of names, and each filter's Check copies the current value
 * of its own names into every event it sees, so a value set later reaches the next event checked.
 */
using NLog;
using NLog.Filters;
using System.Collections.Generic;
using System.Linq;

namespace LogEx
{
    internal class NLogExFilter : Filter
    {
        /// <summary>
        /// 因为一个Logger可以对应一个Fillter，我用字符串内容做hashCode，
        /// 追踪Fillter的内容，这样遍历这样遍历了全部的Hash
        /// (该内容不应该太长，因为过长导致Hash碰撞的概率增加，HashMD5逻辑鸡肋)
        /// </summary>
        private static Dictionary<string, NLogExFilter> Inst { get; } = new Dictionary<string, NLogExFilter>();
        /// <summary>
        /// 用于过滤的全部keys
        /// </summary>
        private static Dictionary<string, object> AllKeys { get; } = new Dictionary<string, object>();
        /// <summary>
        /// 本内容需要过滤的keys(普通Property不过滤)
        /// </summary>
        private string[] keys { get; }
        /// <summary>
        /// 数组内容排序，用于取得获取
        /// </summary>
        /// <param name="eventProps">属性名称</param>
        /// <returns></returns>
        public static Filter GetInst(IEnumerable<string> eventProps)
        {
            // Removes duplicates and sorts, so the same names in any order share one filter.
            // Example: b, a, b gives keys a and b and the lookup key "a,b", which is the joined
            // text itself, not a digest.
            string[] keys = eventProps.Distinct().OrderBy(o => o).ToArray();
            string joinedKeys = string.Join(",", keys);
            lock (Inst)
                if (Inst.ContainsKey(joinedKeys))
                    return Inst[joinedKeys];
            // Registers each name with a null value only if it is absent, so values already set by
            // AddEventProperty are kept.
            lock (AllKeys)
            {
                foreach (var k in keys)
                {
                    if (!AllKeys.ContainsKey(k))
                        AllKeys.Add(k, null);
                }
            }
            lock (Inst)
            {
                // Checked again under the lock, since another caller may have added the same set
                // after the first check.
                if (Inst.ContainsKey(joinedKeys))
                    return Inst[joinedKeys];
                var filter = new NLogExFilter(keys);
                Inst.Add(joinedKeys, filter);
                return filter;
            }
        }
        /// <summary>
        /// 添加一个key(value)
        /// </summary>
        /// <param name="key">Key</param>
        /// <param name="value">Value</param>
        public static void AddEventProperty(string key, object value)
        {
            // Replaces or adds the value; it reaches every filter listing this name on that
            // filter's next check.
            lock (AllKeys)
            {
                if (AllKeys.ContainsKey(key))
                {//替换
                    AllKeys[key] = value;
                }
                else
                {//新增
                    AllKeys.Add(key, value);
                }
            }
        }

        private NLogExFilter() { }
        private NLogExFilter(string[] keys)
        {
            this.keys = keys;
        }

        protected override FilterResult Check(LogEventInfo logEvent)
        {
            // Copies only the names this filter lists; a name registered without a value yields a
            // null property. Read under the lock that AddEventProperty and GetInst write under.
            lock (AllKeys)
                foreach (string k in this.keys)
                {
                    if (AllKeys.ContainsKey(k))
                    {
                        logEvent.Properties[k] = AllKeys[k];
                    }
                }
            // Always lets the event through; the filter acts only through its effect on
            // properties.
            return FilterResult.Log;
        }
    }
}
