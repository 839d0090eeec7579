/*
 * Stores an IntPtr in Unity-serializable fields, keeping a 64-bit or 32-bit value depending on the
 * process pointer size at construction.
 */
using System;
using UnityEngine;

[Serializable]
internal class SerializedIntPtr {
    [SerializeField]
    private int value32;
    [SerializeField]
    private long value64;
    [SerializeField]
    private bool is64Bit;

    public SerializedIntPtr(IntPtr value) {
        if(IntPtr.Size == 8) {
            is64Bit = true;
            value64 = value.ToInt64();
        } else {
            value32 = value.ToInt32();
        }
    }

    /// <summary>
    /// The width is chosen by is64Bit, which is fixed at construction, so the setter writes the
    /// same field that the getter reads.
    /// </summary>
    public IntPtr Value {
        get {
            if(is64Bit) {
                return new IntPtr(value64);
            } else {
                return new IntPtr(value32);
            }
        }
        set {
            if(is64Bit) {
                value64 = value.ToInt64();
            } else {
                value32 = value.ToInt32();
            }
        }
    }

    public static IntPtr ToIntPtr(SerializedIntPtr value) {
        return value.Value;
    }

    public static SerializedIntPtr FromIntPtr(IntPtr value) {
        return new SerializedIntPtr(value);
    }
}
