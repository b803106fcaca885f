// Stand-in for the collection behaviour of Excel's COM object model: 1-based indexes, lookup by
// name, and a COMException for an index or name that is not there.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    public abstract class ComItems<T> : IEnumerable where T : class
    {
        internal readonly List<T> List = new List<T>();

        internal abstract string NameOf(T item);

        public int Count => List.Count;

        internal T Find(string name) =>
            List.FirstOrDefault(x => string.Equals(NameOf(x), name, StringComparison.OrdinalIgnoreCase));

        internal T Get(object index)
        {
            if (index is string name) return Find(name) ?? throw Com.Error($"No item named '{name}'.", Com.BadIndex);
            int i;
            try { i = Convert.ToInt32(index); }
            catch (Exception) { throw Com.Error("Invalid index.", Com.BadIndex); }
            if (i < 1 || i > List.Count) throw Com.Error($"Index {i} is out of range.", Com.BadIndex);
            return List[i - 1];
        }

        [IndexerName("_Default")]
        public T this[object Index] => Get(Index);

        public T Item(object Index) => Get(Index);

        // A snapshot, so a loop may add or delete items as COM enumerators allow.
        public IEnumerator GetEnumerator() => List.ToList().GetEnumerator();
    }

    internal static class Com
    {
        internal const int BadIndex = unchecked((int)0x8002000B);   // DISP_E_BADINDEX
        internal const int Failed = unchecked((int)0x800A03EC);     // Excel's generic application error

        internal static COMException Error(string message, int hresult = Failed) => new COMException(message, hresult);

        internal static bool IsMissing(object o) => o == null || o is System.Reflection.Missing;
    }
}
