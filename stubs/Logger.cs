// Stand-in for the host's logger library: the traces of a treatment, written to the console
// (standard error, so that a program's own output stays apart).
using System;
using LoadResources;

namespace logger
{
    public class Logs
    {
        public IDisposable Do(string format, params object[] args)
        {
            return new Scope(LoadPack.StringFormat(format, args));
        }

        /// <summary>
        /// Comme Do, l'étape étant aussi notée au journal.
        /// </summary>
        public IDisposable DoAndLog(string format, params object[] args)
        {
            return new Scope("[journal] " + LoadPack.StringFormat(format, args));
        }

        public void DoStep(string format, params object[] args)
        {
            Write("  " + LoadPack.StringFormat(format, args));
        }

        public void Warning(string message)
        {
            Write(LoadPack.Translate("ATTENTION : ") + message);
        }

        public void Warning(Exception error, string format, params object[] args)
        {
            Warning(LoadPack.StringFormat(format, args) + " (" + error.Message + ")");
        }

        private static void Write(string text)
        {
            Console.Error.WriteLine(text);
        }

        private class Scope : IDisposable
        {
            private readonly string _Text;

            public Scope(string text)
            {
                _Text = text;
                Write(text);
            }

            public void Dispose()
            {
                Write(LoadPack.Translate("fin : ") + _Text);
            }
        }
    }
}
