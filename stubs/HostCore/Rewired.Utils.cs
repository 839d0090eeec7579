// Stand-in for the host input system's core assembly: utilities (namespaces Rewired.Utils, Rewired.Utils.*).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Rewired.Config;
using UnityEngine;

namespace Rewired.Utils
{
    public static class MathTools
    {
        public static int Min(int a, int b)
        {
            return a < b ? a : b;
        }

        public static int Clamp(int value, int min, int max)
        {
            return value < min ? min : (value > max ? max : value);
        }

        public static float Clamp(float value, float min, float max)
        {
            return value < min ? min : (value > max ? max : value);
        }

        public static float Clamp01(float value)
        {
            return Clamp(value, 0f, 1f);
        }

        public static int Abs(int value)
        {
            return Math.Abs(value);
        }

        public static float Abs(float value)
        {
            return Math.Abs(value);
        }

        public static int Sign(int value)
        {
            return Math.Sign(value);
        }

        public static float Sign(float value)
        {
            return Math.Sign(value);
        }

        public static bool Approximately(float a, float b)
        {
            return Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);
        }

        public static float Sqrt(float value)
        {
            return (float)Math.Sqrt(value);
        }

        public static float Pow(float value, float power)
        {
            return (float)Math.Pow(value, power);
        }

        public static float Atan2(float y, float x)
        {
            return (float)Math.Atan2(y, x);
        }

        /// <summary>The angle in degrees moved into 0..360.</summary>
        public static float ClampAngle360(float angle)
        {
            angle %= 360f;
            return angle < 0f ? angle + 360f : angle;
        }

        /// <summary>Angle in degrees from one vector to the other, signed by the turn direction around the axis.</summary>
        public static float SignedAngle(Vector3 from, Vector3 to, Vector3 axis)
        {
            float angle = Vector3.Angle(from, to);
            return Vector3.Dot(axis, Vector3.Cross(from, to)) < 0f ? -angle : angle;
        }

        /// <summary>Maps a value linearly from one range onto another.</summary>
        public static float ValueInNewRange(float value, float oldMin, float oldMax, float newMin, float newMax)
        {
            return (value - oldMin) * (newMax - newMin) / (oldMax - oldMin) + newMin;
        }
    }

    public static class ArrayTools
    {
        public static void Fill<T>(T[] array, T value)
        {
            for (int i = 0; i < array.Length; i++)
            {
                array[i] = value;
            }
        }
    }

    public static class MiscTools
    {
        /// <summary>A Guid made of the first 16 bytes of the SHA-256 hash of the UTF-8 text.</summary>
        public static Guid CreateGuidHashSHA256(string text)
        {
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(text));
            byte[] bytes = new byte[16];
            Array.Copy(hash, bytes, 16);
            return new Guid(bytes);
        }

        /// <summary>A Guid made of the first 16 bytes of the SHA-1 hash of the UTF-8 text.</summary>
        public static Guid CreateGuidHashSHA1(string text)
        {
            byte[] hash = SHA1.HashData(Encoding.UTF8.GetBytes(text));
            byte[] bytes = new byte[16];
            Array.Copy(hash, bytes, 16);
            return new Guid(bytes);
        }

        /// <summary>A Guid holding the vendor id in its first and the product id in its second field, the rest zero.</summary>
        public static Guid CreateHIDProductGuid(int vendorId, int productId)
        {
            return new Guid(vendorId, (short)productId, 0, new byte[8]);
        }

        public static IntPtr OffsetIntPtr(this IntPtr pointer, int offset)
        {
            return IntPtr.Add(pointer, offset);
        }
    }

    public static class StringTools
    {
        /// <summary>The device string without control characters and surrounding white space; null gives an empty string.</summary>
        public static string SanitizeDeviceString(this string text)
        {
            if (text == null)
            {
                return string.Empty;
            }
            StringBuilder builder = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                if (!char.IsControl(text[i]))
                {
                    builder.Append(text[i]);
                }
            }
            return builder.ToString().Trim();
        }
    }

    public static class CollectionTools
    {
        /// <summary>The value stored under the key as T (converted when it is another number type), or T's default.</summary>
        public static T GetDictionaryValueSafe<T>(this Dictionary<string, object> dictionary, string key)
        {
            object value;
            if (dictionary == null || key == null || !dictionary.TryGetValue(key, out value) || value == null)
            {
                return default(T);
            }
            if (value is T)
            {
                return (T)value;
            }
            try
            {
                return (T)Convert.ChangeType(value, typeof(T));
            }
            catch (Exception)
            {
                return default(T);
            }
        }
    }

    public static class InputTools
    {
        /// <summary>The identifier with surrounding white space removed.</summary>
        public static string FormatHardwareIdentifierString(string identifier)
        {
            return identifier == null ? string.Empty : identifier.Trim();
        }

        /// <summary>
        /// Moves the value relative to its zero point, scales each side onto 0..1 by the distance
        /// from zero to min or max, applies the dead zone and inverts; the result is clamped to -1..1.
        /// </summary>
        public static float GetCalibratedAxisValueClamped(float value, float zero, float min, float max, float deadZone, bool invert)
        {
            float result = value - zero;
            float range = result >= 0f ? max - zero : zero - min;
            result = range > 0f ? result / range : 0f;
            float magnitude = Math.Abs(result);
            if (magnitude <= deadZone)
            {
                result = 0f;
            }
            else if (deadZone > 0f)
            {
                result = Math.Sign(result) * (magnitude - deadZone) / (1f - deadZone);
            }
            if (invert)
            {
                result = -result;
            }
            return MathTools.Clamp(result, -1f, 1f);
        }

        /// <summary>Forces a hat to 4-way use: diagonal directions never count.</summary>
        public static bool HandleForced4WayHatsOnUnknownControllers(int direction, ref HatType hatType)
        {
            hatType = HatType.Hat_4_Way;
            return direction % 2 == 0;
        }
    }

    /// <summary>Pooled temporary lists; dispose the holder to give the list back.</summary>
    public static class TempListPool
    {
        public static TList<T> GetTList<T>(int capacity)
        {
            return Pool<T>.Get(capacity);
        }

        public sealed class TList<T> : IDisposable
        {
            public readonly List<T> list;

            internal TList(int capacity)
            {
                list = new List<T>(capacity);
            }

            public void Dispose()
            {
                list.Clear();
                Pool<T>.Return(this);
            }
        }

        private static class Pool<T>
        {
            private static readonly Stack<TList<T>> free = new Stack<TList<T>>();

            public static TList<T> Get(int capacity)
            {
                lock (free)
                {
                    if (free.Count > 0)
                    {
                        return free.Pop();
                    }
                }
                return new TList<T>(capacity);
            }

            public static void Return(TList<T> item)
            {
                lock (free)
                {
                    free.Push(item);
                }
            }
        }
    }

    /// <summary>
    /// Button values of one update loop. A button stays effectively pressed until the frame flag
    /// is cleared once it was pressed, so a press released within a frame is still seen.
    /// </summary>
    public class ButtonLoopData
    {
        public readonly bool[] value;
        public readonly bool[] wasTrueThisFrame;
        public readonly bool[] effectiveValue;
        public readonly double[] time;

        public ButtonLoopData(int count)
        {
            value = new bool[count];
            wasTrueThisFrame = new bool[count];
            effectiveValue = new bool[count];
            time = new double[count];
        }

        public void SetValue(int index, bool newValue)
        {
            value[index] = newValue;
            if (newValue)
            {
                wasTrueThisFrame[index] = true;
            }
            effectiveValue[index] = newValue || wasTrueThisFrame[index];
        }

        public void SetValue(int index, bool newValue, double timestamp)
        {
            SetValue(index, newValue);
            time[index] = timestamp;
        }

        public void ClearWasTrueThisFrame()
        {
            for (int i = 0; i < value.Length; i++)
            {
                wasTrueThisFrame[i] = false;
                effectiveValue[i] = value[i];
            }
        }
    }

    /// <summary>Button values kept per enabled update loop; values set here reach every loop.</summary>
    public class ButtonLoopSet
    {
        private readonly List<UpdateLoopType> loops = new List<UpdateLoopType>();
        private readonly ButtonLoopData[] data;
        private int currentIndex;

        public ButtonLoopSet(UpdateLoopSetting updateLoops, int buttonCount)
        {
            EnumConverter.ToUpdateLoopTypes(updateLoops, loops);
            data = new ButtonLoopData[loops.Count];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = new ButtonLoopData(buttonCount);
            }
        }

        public ButtonLoopData Current => data[currentIndex];

        public void SetValue(int index, bool value, double timestamp)
        {
            for (int i = 0; i < data.Length; i++)
            {
                data[i].SetValue(index, value, timestamp);
            }
        }

        public void SetUpdateLoop(UpdateLoopType updateLoop)
        {
            int index = loops.IndexOf(updateLoop);
            if (index >= 0)
            {
                currentIndex = index;
            }
        }
    }
}

namespace Rewired.Utils.Attributes
{
    /// <summary>Marks a static method passed to native code as a callback; carries no behaviour.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type type)
        {
        }
    }
}

namespace Rewired.Utils.Classes.Data
{
    /// <summary>A dictionary that also keeps insertion order: the int indexer reads by position.</summary>
    public class IndexedDictionary<TKey, TValue>
    {
        private readonly List<TKey> keys = new List<TKey>();
        private readonly List<TValue> values = new List<TValue>();

        public int Count => values.Count;

        public TValue this[int index] => values[index];

        public void Add(TKey key, TValue value)
        {
            if (keys.Contains(key))
            {
                throw new ArgumentException("An item with the same key has already been added.");
            }
            keys.Add(key);
            values.Add(value);
        }

        public TValue GetValue(TKey key)
        {
            int index = keys.IndexOf(key);
            if (index < 0)
            {
                throw new KeyNotFoundException(key.ToString());
            }
            return values[index];
        }

        public void Clear()
        {
            keys.Clear();
            values.Clear();
        }
    }

    /// <summary>Unmanaged memory of a fixed length, freed on Dispose.</summary>
    public sealed class NativeBuffer : IDisposable
    {
        private IntPtr pointer;

        public NativeBuffer(int length)
        {
            Length = length;
            pointer = Marshal.AllocHGlobal(length);
            for (int i = 0; i < length; i++)
            {
                Marshal.WriteByte(pointer, i, 0);
            }
        }

        public int Length { get; }

        public IntPtr Pointer => pointer;

        public byte this[int index]
        {
            get
            {
                CheckIndex(index);
                return Marshal.ReadByte(pointer, index);
            }
            set
            {
                CheckIndex(index);
                Marshal.WriteByte(pointer, index, value);
            }
        }

        public void Write(byte value, int index)
        {
            this[index] = value;
        }

        public static implicit operator IntPtr(NativeBuffer buffer)
        {
            return buffer == null ? IntPtr.Zero : buffer.pointer;
        }

        private void CheckIndex(int index)
        {
            if (index < 0 || index >= Length)
            {
                throw new ArgumentOutOfRangeException("index");
            }
        }

        public void Dispose()
        {
            if (pointer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pointer);
                pointer = IntPtr.Zero;
            }
        }
    }

    /// <summary>A value with its data type.</summary>
    public struct TypeWrapper
    {
        public enum DataType
        {
            None,
            Float,
            Int,
            Bool
        }

        public readonly DataType type;
        private readonly double value;

        public TypeWrapper(float value)
        {
            type = DataType.Float;
            this.value = value;
        }

        public static explicit operator float(TypeWrapper wrapper)
        {
            return (float)wrapper.value;
        }
    }

    /// <summary>
    /// Messages handed to background workers, which call the handler for each in the order they
    /// were queued and pause sleepMilliseconds after each. When maxQueueLength messages are
    /// waiting, a new one replaces the oldest (or is dropped when dropNewest is set).
    /// </summary>
    public sealed class ThreadedMessageQueue<T> : IDisposable
    {
        private readonly BlockingCollection<T> queue = new BlockingCollection<T>();
        private readonly int maxQueueLength;
        private readonly int sleepMilliseconds;
        private readonly bool dropNewest;
        private readonly Action<T> handler;
        private readonly List<Thread> workers = new List<Thread>();
        private readonly CancellationTokenSource stop = new CancellationTokenSource();

        public ThreadedMessageQueue(int threadCount, int maxQueueLength, int sleepMilliseconds, bool dropNewest, Action<T> handler)
        {
            this.maxQueueLength = maxQueueLength;
            this.sleepMilliseconds = sleepMilliseconds;
            this.dropNewest = dropNewest;
            this.handler = handler;
            for (int i = 0; i < Math.Max(1, threadCount); i++)
            {
                Thread worker = new Thread(Run);
                worker.IsBackground = true;
                workers.Add(worker);
                worker.Start();
            }
        }

        public void Enqueue(T message)
        {
            if (queue.IsAddingCompleted)
            {
                return;
            }
            if (maxQueueLength > 0 && queue.Count >= maxQueueLength)
            {
                T dropped;
                if (dropNewest || !queue.TryTake(out dropped))
                {
                    return;
                }
            }
            queue.Add(message);
        }

        private void Run()
        {
            try
            {
                foreach (T message in queue.GetConsumingEnumerable(stop.Token))
                {
                    if (stop.IsCancellationRequested)
                    {
                        return;
                    }
                    handler(message);
                    if (sleepMilliseconds > 0)
                    {
                        stop.Token.WaitHandle.WaitOne(sleepMilliseconds);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Stops the workers: messages still waiting are dropped, and a handler that is running is
        /// waited for (unless Dispose is called from a worker), so no handler runs after this returns.
        /// </summary>
        public void Dispose()
        {
            queue.CompleteAdding();
            stop.Cancel();
            foreach (Thread worker in workers)
            {
                if (worker != Thread.CurrentThread)
                {
                    worker.Join();
                }
            }
        }
    }
}

namespace Rewired.Utils.Classes.Utility
{
    /// <summary>Pool that creates items on demand and keeps returned ones for reuse.</summary>
    public class ObjectPool<T> where T : class
    {
        private readonly Stack<T> free;
        private readonly Func<T> create;
        private readonly Action<T> onReturn;

        public ObjectPool(int initialCapacity, Func<T> create, Action<T> onReturn)
        {
            free = new Stack<T>(initialCapacity);
            this.create = create;
            this.onReturn = onReturn;
        }

        public T Get()
        {
            lock (free)
            {
                if (free.Count > 0)
                {
                    return free.Pop();
                }
            }
            return create();
        }

        public void Return(T item)
        {
            if (onReturn != null)
            {
                onReturn(item);
            }
            lock (free)
            {
                free.Push(item);
            }
        }
    }

    /// <summary>Hands out ids for objects so native callbacks can find them again from an id.</summary>
    public class ObjectInstanceTracker
    {
        private readonly Dictionary<uint, object> instances = new Dictionary<uint, object>();
        private uint nextId = 1;

        public static ObjectInstanceTracker Default { get; } = new ObjectInstanceTracker();

        public uint Register(object instance)
        {
            lock (instances)
            {
                uint id = nextId++;
                instances.Add(id, instance);
                return id;
            }
        }

        public void Unregister(uint id)
        {
            lock (instances)
            {
                instances.Remove(id);
            }
        }

        public bool TryGetInstance<T>(uint id, out T instance) where T : class
        {
            object value;
            lock (instances)
            {
                instances.TryGetValue(id, out value);
            }
            instance = value as T;
            return instance != null;
        }
    }

    public abstract class StopwatchBase
    {
        public abstract double elapsedSeconds { get; set; }
    }

    /// <summary>
    /// Running clock. Global is shared; setting elapsedSeconds moves the clock to that reading,
    /// after which it keeps running from there.
    /// </summary>
    public class Stopwatch : StopwatchBase
    {
        private static readonly Stopwatch global = new Stopwatch();
        private readonly System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
        private double offset;

        public static Stopwatch Global => global;

        public override double elapsedSeconds
        {
            get { return watch.Elapsed.TotalSeconds + offset; }
            set { offset = value - watch.Elapsed.TotalSeconds; }
        }
    }
}

namespace Rewired.Utils.Interfaces
{
    /// <summary>Present so that `using Rewired.Utils.Interfaces;` resolves; the plug-in uses no type of this namespace.</summary>
    internal static class NamespaceMarker
    {
    }
}

namespace Rewired.Utils.Platforms.Windows
{
    /// <summary>Present so that `using Rewired.Utils.Platforms.Windows;` resolves; the plug-in uses no type of this namespace.</summary>
    internal static class NamespaceMarker
    {
    }
}
