/*
 * Sends System.Diagnostics trace output to an NLog logger named after the class whose code issued
 * the trace. Write buffers text until WriteLine, which logs the buffer plus the message at Trace
 * level, while exceptions passed as objects are logged at Warn. The calling class is found on each
 * log call by walking the stack past the tracing classes.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text;

namespace LogEx
{
    internal class TraceListener : System.Diagnostics.TraceListener
    {
        private NLog.ILogger _logger;
        private MethodBase logMethod()
        {
            // Skips the innermost four frames, then walks outward past this listener, the base
            // listener, Trace and TraceInternal; Debug frames print their type name to the console
            // and are passed too. The first other frame is returned, or the last method seen if
            // none remains.
            StackTrace caller = new StackTrace(4);
            MethodBase methodBase = null;
            for (var i = 0; i < caller.FrameCount; i++)
            {
                var method = caller.GetFrame(i)?.GetMethod();
                if (method == null)
                    continue;
                methodBase = method;
                var type = method.ReflectedType;
                if (type.Equals(typeof(TraceListener)) ||
                    type.Equals(typeof(System.Diagnostics.TraceListener)) ||
                    type.Equals(typeof(System.Diagnostics.Trace)) ||
                    type.FullName == "System.Diagnostics.TraceInternal")
                    continue;
                if (type.Equals(typeof(System.Diagnostics.Debug)))
                {
                    System.Console.WriteLine(type.FullName);
                }
                else
                    break;
            }
            return methodBase;
        }
        private NLog.ILogger logger {
            get {
                var method = logMethod();
                // Reuses the cached logger while the calling class stays the same and fetches a
                // new one when it changes.
                if (_logger == null || _logger.Name != method.ReflectedType.FullName)
                    _logger = NLog.LogManager.GetLogger(method.ReflectedType.FullName);
                return _logger;
            }
        }

        /// <summary>
        /// Holds text from Write until the next WriteLine.
        /// </summary>
        StringBuilder msg = new StringBuilder();

        public override void Write(string message)
        {
            msg.Append(message);
        }

        public override void WriteLine(string message)
        {
            // Any exception from the stack walk or from logging is dropped here, so tracing does
            // not throw into the caller.
            try
            {
                logger.Trace(msg?.ToString() + message);
                // Emptied only after a successful log call; after a failure the text stays for the
                // next line.
                if (msg.Length > 0)
                    msg.Remove(0, msg.Length);
            }
            catch
            {
            }
        }

        public override void Write(object o)
        {
            // The base class turns the object into text and routes it to the string Write above.
            base.Write(o);
        }

        public override void Write(object o, string category)
        {
            base.Write(o, category);
        }

        public override void WriteLine(object o)
        {
            // Exceptions go to Warn with their own details; other objects follow the base path
            // into the string WriteLine.
            if (o is System.Exception)
            {
                logger.Warn(o as System.Exception);
            }
            else
            {
                base.WriteLine(o);
            }
        }

        public override void WriteLine(object o, string category)
        {
            if (o is System.Exception)
            {
                // The category is passed as the warn message.
                logger.Warn(o as System.Exception, category);
            }
            else
            {
                base.WriteLine(o, category);
            }
        }
    }
}
