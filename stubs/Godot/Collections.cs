// Stand-in for the Godot 3 engine's C# API (not the engine): Godot.Collections' Array and Dictionaries.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Godot.Collections
{
    public class Array : List<object>
    {
        public Array() { }

        public Array(IEnumerable collection) : base(collection.Cast<object>()) { }

        // Grows with nulls; the callers only grow it.
        public void Resize(int newSize) => AddRange(new object[newSize - Count]);
    }

    public class Dictionary : Dictionary<object, object> { }

    public class Dictionary<TKey, TValue> : System.Collections.Generic.Dictionary<TKey, TValue> { }
}
