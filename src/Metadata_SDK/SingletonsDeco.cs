/*
 * Keeps one process-wide wrapper around a single lazily built PfdFromFileExtractor, shared by
 * every caller through GetInstance. HysysExtractor creates the extractor on first use, under the
 * hysysObj lock. Both reset methods take the same lock to dispose the extractor and clear it, so
 * the next access builds a new one. ResetHysys also records the reset time, which makes the next
 * creation wait for the configured delay.
 */
using System;
using System.Runtime;
using System.Linq;
using System.Threading;
using HysysPfdExtractor;

namespace Metadata_SDK
{
    /// <summary>
    /// 单例的装饰类, 可以对单例对象进行进一步的包装, 方便统一的管理.
    /// </summary>
    public class SingletonsDeco : IDisposable
    {
        private bool disposed = false;

        /// <summary>
        /// Created eagerly when the type is initialised, so GetInstance always returns this one
        /// object.
        /// </summary>
        private static readonly SingletonsDeco singletonsInstance = new SingletonsDeco();

        /// <summary>
        /// Volatile, so the unlocked null check in HysysExtractor reads the reference another
        /// thread published under the lock.
        /// </summary>
        private volatile PfdFromFileExtractor extractorInstance = null;

        private readonly object hysysObj = new object();

        /// <summary>
        /// MinValue means no timed reset has happened yet, so the first creation does not wait.
        /// </summary>
        private DateTime _beginResetTime = DateTime.MinValue;

        /// <summary>
        /// Private constructor to prevent instance creation
        /// </summary>
        private SingletonsDeco()
        {
        }

        /// <summary>
        /// A static property to get the singleton instance, the major entrance of this singleton class.
        /// </summary>
        public static SingletonsDeco GetInstance()
        {
            return singletonsInstance;
        }

        public PfdFromFileExtractor HysysExtractor
        {
            get
            {
                // The outer check skips the lock once an extractor exists. The inner check stops
                // two threads that both saw null from creating two extractors.
                if (extractorInstance == null)
                {
                    lock (hysysObj)
                    {
                        if (extractorInstance == null)
                        {
                            // Runs while holding the lock, so other callers of the property or the
                            // resets block for the whole delay.
                            Wait4TokenReleased();

                            // The timeout is half of HysysExecuteTimeOut, so a value of 60 passes
                            // 30.
                            extractorInstance = new PfdFromFileExtractor(true, MetadataSDK.HysysExecuteTimeOut / 2);
                        }
                    }
                }

                return extractorInstance;
            }
        }

        /// <summary>
        /// 重置之后, 需要等待一段时间让Hysys完成释放工作.
        /// </summary>
        private void Wait4TokenReleased()
        {
            // Sleeps in one-second steps, so the real wait can run up to a second past the delay.
            while (DateTime.Now.Subtract(_beginResetTime).TotalMilliseconds < MetadataSDK.HysysResetDelaySecond) {
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Records no reset time, so the next access builds a new extractor without the delay
        /// ResetHysys imposes.
        /// </summary>
        public void ResetHysysExtractor()
        {
            lock (hysysObj)
            {
                try
                {
                    if (extractorInstance == null) {
                        return;
                    }

                    // If Dispose throws, the error is dropped, but the broken instance is cleared all
                    // the same, so the next access builds a new one.
                    extractorInstance.Dispose();

                    extractorInstance = null;
                }
                catch { extractorInstance = null; }
            }
        }

        public void ResetHysys()
        {
            lock (hysysObj)
            {
                try
                {
                    if (extractorInstance == null) {
                        return;
                    }

                    extractorInstance.Dispose();

                    extractorInstance = null;

                    // Wait4TokenReleased measures the delay from this moment.
                    _beginResetTime = DateTime.Now;
                }
                catch
                {
                    extractorInstance = null;
                    _beginResetTime = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// 这表示你可以使用using语句了.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);

            //告诉GC, 这个对象应该已经清理了, 因为已经Dispose了, 而不应该在进入Finalizer环节了.
            GC.SuppressFinalize(this);
        }

        // Dispose(bool disposing) executes in two distinct scenarios.
        // If disposing equals true, the method has been called directly
        // or indirectly by a user's code. Managed and unmanaged resources
        // can be disposed.
        // If disposing equals false, the method has been called by the
        // runtime from inside the finalizer and you should not reference
        // other objects. Only unmanaged resources can be disposed.
        protected virtual void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (!this.disposed)
            {
                // On the finalizer path the extractor is left alone, and the disposed flag turns
                // repeat calls into no-ops.
                if (disposing)
                {
                    // Dispose managed resources.
                    lock (hysysObj)
                    {
                        if (extractorInstance != null)
                        {
                            extractorInstance.Dispose();
                            extractorInstance = null;
                        }
                    }
                }

                // Note disposing has been done.
                disposed = true;
            }
        }

        // This finalizer will run only if the Dispose method does not get called.
        // It gives your base class the opportunity to finalize.
        ~SingletonsDeco()
        {
            Dispose(false);
        }

    }
}
