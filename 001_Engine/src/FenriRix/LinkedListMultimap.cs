/*
 * Stores several values per key and keeps insertion order in two places: a dictionary from each
 * key to its values, and one list of every pair in put order. put, remove and clear update both,
 * so they stay in step. entries and get return the live internal lists, not copies.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace FenriRix
{
    public class LinkedListMultimap<K, V>
    {
        private LinkedList<KeyValuePair<K, V>> mSequenceList;
        private Dictionary<K, LinkedList<V>> mHashMap;

        /// <summary>
        /// Protected, so instances come only from create or clone.
        /// </summary>
        protected LinkedListMultimap()
        {
            mSequenceList = new LinkedList<KeyValuePair<K, V>>();
            mHashMap = new Dictionary<K, LinkedList<V>>();
        }

        public static LinkedListMultimap<K, V> create()
        {
            return new LinkedListMultimap<K, V>();
        }

        /// <summary>
        /// Duplicate pairs are kept: put(a,1) twice gives get(a) = [1,1] and two entries.
        /// </summary>
        public void put(K key, V val)
        {
            KeyValuePair<K, V> node = new KeyValuePair<K, V>(key, val);
            LinkedList<V> valueList = null;
            mHashMap.TryGetValue(key, out valueList);
            if (valueList == null)
            {
                valueList = new LinkedList<V>();
                mHashMap.Add(key, valueList);
            }
            valueList.AddLast(val);
            mSequenceList.AddLast(node);
        }

        /// <summary>
        /// Matching pairs are gathered first because changing a LinkedList while enumerating it
        /// throws.
        /// </summary>
        public void remove(K key)
        {
            mHashMap.Remove(key);
            ArrayList removeNodes = new ArrayList();
            foreach (KeyValuePair<K, V> node in mSequenceList)
            {
                if (node.Key.Equals(key))
                    removeNodes.Add(node);
            }

            foreach (KeyValuePair<K, V> node in removeNodes)
                mSequenceList.Remove(node);
        }

        public void clear()
        {
            mHashMap.Clear();
            mSequenceList.Clear();
        }

        public bool containsKey(K key)
        {
            return mHashMap.ContainsKey(key);
        }

        public LinkedList<KeyValuePair<K, V>> entries()
        {
            return mSequenceList;
        }

        /// <summary>
        /// Returns null for an unknown key, not an empty list.
        /// </summary>
        public LinkedList<V> get(K key)
        {
            LinkedList<V> val = null;
            mHashMap.TryGetValue(key, out val);
            return val;
        }

        /// <summary>
        /// Copies both lists so later changes to one map do not show in the other. The keys and
        /// values themselves are shared.
        /// </summary>
        public static LinkedListMultimap<K, V> clone(LinkedListMultimap<K, V> old)
        {
            LinkedListMultimap<K, V> newMap = LinkedListMultimap<K, V>.create();
            newMap.mSequenceList = new LinkedList<KeyValuePair<K, V>>(old.mSequenceList);
            newMap.mHashMap = new Dictionary<K, LinkedList<V>>();
            foreach (KeyValuePair<K, LinkedList<V>> pair in old.mHashMap)
                newMap.mHashMap.Add(pair.Key, new LinkedList<V>(pair.Value));
            return newMap;
        }
    }
}
