/*
 * Reads typed input parameters for a batch worker from two keyed stores on the window:
 * extrasInput_ holds entries not yet read and extrasInputUsed_ holds entries already read. The
 * first successful read converts the value, copies it into extrasInputUsed_ and removes it from
 * extrasInput_. Later reads of the same key are served from extrasInputUsed_, so a parameter can
 * be read any number of times. The short per-type extension methods all funnel into get, getList
 * or getListOfList, which report a bad conversion or a missing key as a TestFailedException.
 * mockUsage and mockUsageAll mark entries as read without converting them.
 */
using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using JalveTia;
using static JalveTia.Extras;

namespace TelbeNix
{
    static class Config
    {
        /// <summary>
        /// Non-extension forms of the lookups that take the window first; they call the Key
        /// overloads below, so they consume entries in the same way.
        /// </summary>
        static internal T getInput<T>(BatchWorkerWindow bww, Key key)
        {
            return get<T>(key, bww);
        }
        static internal List<T> getInputList<T>(BatchWorkerWindow bww, Key key)
        {
            return getList<T>(key, bww);
        }
        static internal List<List<T>> getInputListOfList<T>(BatchWorkerWindow bww, Key key)
        {
            return getListOfList<T>(key, bww);
        }

        /// <summary>
        /// True when the key is in either store, so a parameter that has already been read still
        /// counts as present. Unlike the getters, it moves nothing between the stores.
        /// </summary>
        static internal bool exists(this Key key, BatchWorkerWindow bww)
        {
            if (bww.extrasInput_.containsKey(key) || bww.extrasInputUsed_.containsKey(key))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// d through b follow one pattern: the letters name the type, "l" means a list and "ll" a
        /// list of lists. Each is a one-line call into get, getList or getListOfList, so they share
        /// the consume-on-first-read behaviour and the exceptions.
        /// </summary>
        static internal double d(this Key key, BatchWorkerWindow bww)
        {
            return get<double>(key, bww);
        }
        static internal List<double> dl(this Key key, BatchWorkerWindow bww)
        {
            return getList<double>(key, bww);
        }
        static internal List<List<double>> dll(this Key key, BatchWorkerWindow bww)
        {
            return getListOfList<double>(key, bww);
        }
        static internal float f(this Key key, BatchWorkerWindow bww)
        {
            return get<float>(key, bww);
        }
        static internal List<float> fl(this Key key, BatchWorkerWindow bww)
        {
            return getList<float>(key, bww);
        }
        static internal List<List<float>> fll(this Key key, BatchWorkerWindow bww)
        {
            return getListOfList<float>(key, bww);
        }
        static internal string s(this Key key, BatchWorkerWindow bww)
        {
            return get<string>(key, bww);
        }
        static internal List<string> sl(this Key key, BatchWorkerWindow bww)
        {
            return getList<string>(key, bww);
        }
        static internal List<List<string>> sll(this Key key, BatchWorkerWindow bww)
        {
            return getListOfList<string>(key, bww);
        }
        static internal int i(this Key key, BatchWorkerWindow bww)
        {
            return get<int>(key, bww);
        }
        static internal List<int> il(this Key key, BatchWorkerWindow bww)
        {
            return getList<int>(key, bww);
        }
        static internal List<List<int>> ill(this Key key, BatchWorkerWindow bww)
        {
            return getListOfList<int>(key, bww);
        }
        static internal UInt32 ui(this Key key, BatchWorkerWindow bww)
        {
            return get<UInt32>(key, bww);
        }
        static internal List<UInt32> uil(this Key key, BatchWorkerWindow bww)
        {
            return getList<UInt32>(key, bww);
        }
        static internal List<List<UInt32>> uill(this Key key, BatchWorkerWindow bww)
        {
            return getListOfList<UInt32>(key, bww);
        }
        static internal UInt64 ui64(this Key key, BatchWorkerWindow bww)
        {
            return get<UInt64> (key, bww);
        }
        static internal List<UInt64> ui64l(this Key key, BatchWorkerWindow bww)
        {
            return getList<UInt64>(key, bww);
        }
        static internal List<List<UInt64>> ui64ll(this Key key, BatchWorkerWindow bww)
        {
            return getListOfList<UInt64>(key, bww);
        }
        static internal Int64 i64(this Key key, BatchWorkerWindow bww)
        {
            return get<Int64>(key, bww);
        }

        static internal DeviceType dt(this Key key, BatchWorkerWindow bww)
        {
            return get<DeviceType>(key, bww);
        }

        static internal bool b(this Key key, BatchWorkerWindow bww)
        {
            return get<bool>(key, bww);
        }


        /// <summary>
        /// Passes key.ToString(), so the stores are looked up by the key's text; the same text
        /// appears in error messages.
        /// </summary>
        static internal T get<T>(this Key key, BatchWorkerWindow bww)
        {
            return get<T>(key.ToString(), bww);
        }

        /// <summary>
        /// Any exception, whether from a missing key or a failed conversion, returns defaultValue.
        /// A failed conversion leaves the entry in extrasInput_, because removal only follows a
        /// successful conversion, so a later call without a default throws "Invalid input" rather
        /// than "missing".
        /// </summary>
        static internal T get<T>(this Key key, BatchWorkerWindow bww, T defaultValue)
        {
            try
            {
                return get<T>(key, bww);
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Checks unread entries first and then already read ones, so the same key resolves the
        /// same way on the first read and on later ones.
        /// </summary>
        private static T get<T>(string key, BatchWorkerWindow bww)
        {
            if (bww.extrasInput_.containsKey(key))
            {
                try
                {
                    // Conversion comes before any store change. If it throws, nothing has moved,
                    // and the catch can still read the raw text from extrasInput_ for its message.
                    T retVal = bww.extrasInput_.get<T>(key);
                    // Stores the converted value, typed as T, rather than the input text, so later
                    // reads take the else-if branch and convert from this stored value.
                    bww.extrasInputUsed_.set<T>(key, retVal);
                    bww.extrasInput_.remove(key);
                    return retVal;
                }
                catch
                {
#pragma warning disable CA2200 // Rethrow to preserve stack details
                    // Discards the original exception and reports the key, the raw text and the
                    // description of T instead.
                    throw new TestFailedException("Invalid input (" + key + "): " 
                        + bww.extrasInput_.get<string>(key) + " is not a valid " + typeof(T).getDescription());
#pragma warning restore CA2200 // Rethrow to preserve stack details
                }
            }
            else if (bww.extrasInputUsed_.containsKey(key))
            {
                // Repeat reads change neither store.
                try
                {
                    T retVal = bww.extrasInputUsed_.get<T>(key);
                    return retVal;
                }
                catch
                {
#pragma warning disable CA2200 // Rethrow to preserve stack details
                    throw new TestFailedException("Invalid input (" + key + "): " 
                        + bww.extrasInputUsed_.get<string>(key) + " is not a valid " + typeof(T).getDescription());
#pragma warning restore CA2200 // Rethrow to preserve stack details
                }
            }
            // Reached only when neither store holds the key.
            throw new TestFailedException("Input parameter '" + key.ToString() + "' is missing.");
        }

        static internal List<T> getList<T>(this Key key, BatchWorkerWindow bww)
        {
            return getList<T>(key.ToString(), bww);
        }

        /// <summary>
        /// Works like get&lt;T&gt; but converts through getList; the string overload also serves
        /// callers that hold a key as text.
        /// </summary>
        static internal List<T> getList<T>(this string key, BatchWorkerWindow bww)
        {
            if (bww.extrasInput_.containsKey(key))
            {
                try
                {
                    List<T> retVal = bww.extrasInput_.getList<T>(key);
                    // Unlike get<T>, stores the raw input string and not the parsed list, so each
                    // later read parses the text again through extrasInputUsed_.getList<T>.
                    bww.extrasInputUsed_.set(key, bww.extrasInput_.get<string>(key));
                    bww.extrasInput_.remove(key);
                    return retVal;
                }
                catch
                {
#pragma warning disable CA2200 // Rethrow to preserve stack details
                    throw new TestFailedException("Invalid input (" + key + "): "
                        + bww.extrasInput_.get<string>(key) + " is not a valid list of " + typeof(T).getDescription());
#pragma warning restore CA2200 // Rethrow to preserve stack details
                }
            }
            else if (bww.extrasInputUsed_.containsKey(key))
            {
                try
                {
                    List<T> retVal = bww.extrasInputUsed_.getList<T>(key);
                    return retVal;
                }
                catch
                {
#pragma warning disable CA2200 // Rethrow to preserve stack details
                    throw new TestFailedException("Invalid input (" + key + "): "
                        + bww.extrasInputUsed_.get<string>(key) + " is not a valid list of " + typeof(T).getDescription());
#pragma warning restore CA2200 // Rethrow to preserve stack details
                }
            }
            throw new TestFailedException("Input parameter '" + key.ToString() + "' is missing.");
        }


        static internal List<List<T>> getListOfList<T>(this Key key, BatchWorkerWindow bww)
        {
            return getListOfList<T>(key.ToString(), bww);
        }

        /// <summary>
        /// Mirrors getList for nested lists; the used store again receives the raw text, not the
        /// parsed value.
        /// </summary>
        static internal List<List<T>> getListOfList<T>(this string key, BatchWorkerWindow bww)
        {
            if (bww.extrasInput_.containsKey(key))
            {
                try
                {
                    List<List<T>> retVal = bww.extrasInput_.getListOfList<T>(key);
                    bww.extrasInputUsed_.set(key, bww.extrasInput_.get<string>(key));
                    bww.extrasInput_.remove(key);
                    return retVal;
                }
                catch
                {
#pragma warning disable CA2200 // Rethrow to preserve stack details
                    throw new TestFailedException("Invalid input (" + key + "): "
                        + bww.extrasInput_.get<string>(key) + " is not a valid ist of list of " + typeof(T).getDescription());
#pragma warning restore CA2200 // Rethrow to preserve stack details
                }
            }
            else if (bww.extrasInputUsed_.containsKey(key))
            {
                try
                {
                    List<List<T>> retVal = bww.extrasInputUsed_.getListOfList<T>(key);
                    return retVal;
                }
                catch
                {
#pragma warning disable CA2200 // Rethrow to preserve stack details
                    throw new TestFailedException("Invalid input (" + key + "): "
                        + bww.extrasInputUsed_.get<string>(key) + " is not a valid list of list of " + typeof(T).getDescription());
#pragma warning restore CA2200 // Rethrow to preserve stack details
                }
            }
            throw new TestFailedException("Input parameter '" + key.ToString() + "' is missing.");
        }

        /// <summary>
        /// Marks one key as read without converting it: the raw string moves to extrasInputUsed_,
        /// so getters still find it there. A key absent from extrasInput_, including one already
        /// read, is left as it is.
        /// </summary>
        static internal void mockUsage(BatchWorkerWindow bww, Key key)
        {
            if (bww.extrasInput_.containsKey(key))
            {
                bww.extrasInputUsed_.set(key, bww.extrasInput_.get<string>(key));
                bww.extrasInput_.remove(key);
            }
        }

        /// <summary>
        /// Moves every unread entry into the used store as raw text.
        /// </summary>
        static internal void mockUsageAll(BatchWorkerWindow bww)
        {
            foreach (string key in bww.extrasInput_.Keys)
            {
                bww.extrasInputUsed_.set(key, bww.extrasInput_.get<string>(key));
            }
            // Cleared once, after the loop, so the Keys collection being enumerated is not changed
            // while the loop runs.
            bww.extrasInput_.clear();
        }
    }
}
