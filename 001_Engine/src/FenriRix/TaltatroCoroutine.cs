/*
 * Lets a Unity coroutine wait for work that finishes elsewhere: the completing side fills a shared
 * Status's result or error and sets isDone, while a WaitForEnd wrapping that same Status is
 * yielded and holds the coroutine until the flag turns true.
 */
#pragma warning disable 1591
using UnityEngine;
using System.Collections;

namespace FenriRix
{
    public class TaltatroCoroutine
    {
        internal class Status<T>
        {
            /// <summary>
            /// Fill res or error before setting this, because the waiting coroutine can resume as
            /// soon as it reads true.
            /// </summary>
            public bool isDone = false;
            public T res = default(T);
            public TaltatroError error= null;
        }

        internal class Status<T, V>
        {
            public bool isDone = false;
            public T res1 = default(T);
            public V res2 = default(V);
            public TaltatroError error = null;
        }

        internal class WaitForEnd<T>: IEnumerator
        {
            private Status<T> mStatus = null;

            public WaitForEnd(Status<T> status)
            {
                mStatus = status;
            }

            public object Current
            {
                get
                {
                    // Yielding a null Current makes Unity wait one frame before calling MoveNext
                    // again.
                    return null;
                }
            }

            public bool MoveNext()
            {
                // True keeps polling each frame; false ends this nested wait so the yielding
                // coroutine continues.
                return !mStatus.isDone;
            }

            public void Reset()
            {
            }
        }

        internal class WaitForEnd<T, V> : IEnumerator
        {
            private Status<T, V> mStatus = null;

            public WaitForEnd(Status<T, V> status)
            {
                mStatus = status;
            }

            public object Current
            {
                get
                {
                    return null;
                }
            }

            public bool MoveNext()
            {
                return !mStatus.isDone;
            }

            public void Reset()
            {
            }
        }
    }
}
