/*
 * A dictionary whose indexer returns null for a missing key instead of throwing. It also has
 * helpers that copy every key or every value into a new IwTArray, in the dictionary's enumeration
 * order.
 */
using System.Collections.Generic;

namespace Teltazo.SolidsSharp.Core
{
    public class IwDictionary<TKey, TValue> : Dictionary<TKey, TValue> where TValue : class
    {
        public IwDictionary() : base()
        {
        }

        /// <summary>
        /// This hides the base indexer rather than overriding it, so the null-on-miss lookup
        /// applies only through an IwDictionary reference; through a Dictionary reference a missing
        /// key still throws KeyNotFoundException.
        /// </summary>
        public new TValue this[TKey key]
        {
            get
            {
                // The class constraint on TValue is what lets this return null. A key stored with
                // a null value reads the same as a missing key.
                if (base.ContainsKey(key) == false)
                    return null;

                return base[key];
            }
            set
            {
                base[key] = value;
            }
        }

        public IwTArray<TKey> GetAllKeys()
        {
            IwTArray<TKey> arKeys;
            using (Dictionary<TKey, TValue>.Enumerator enumDictionaryItems = GetEnumerator())
            {
                arKeys = new IwTArray<TKey>();
                while (enumDictionaryItems.MoveNext())
                    arKeys.Add(enumDictionaryItems.Current.Key);
            }

            return arKeys;
        }

        public IwTArray<TValue> GetAllValues()
        {
            IwTArray<TValue> arValues;
            using (Dictionary<TKey, TValue>.Enumerator enumDictionaryItems = GetEnumerator())
            {
                arValues = new IwTArray<TValue>();
                while (enumDictionaryItems.MoveNext())
                    arValues.Add(enumDictionaryItems.Current.Value);
            }

            return arValues;
        }
    }
}
