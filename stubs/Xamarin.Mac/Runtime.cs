// Stand-in for Xamarin.Mac's System.nfloat (a double underneath), ObjCRuntime.Selector, CoreFoundation.DispatchQueue
// and CoreAnimation.CALayer, written from the callers in this repository.
using CoreGraphics;
using Foundation;

namespace System
{
    public readonly struct nfloat : IEquatable<nfloat>
    {
        readonly double v;
        public nfloat(double value) { v = value; }

        public static implicit operator nfloat(int value) => new(value);
        public static implicit operator nfloat(float value) => new(value);
        /// <summary>
        /// Implicit here, so a double becomes an nfloat silently; Xamarin.Mac's nfloat only accepts
        /// a double through an explicit cast.
        /// </summary>
        public static implicit operator nfloat(double value) => new(value);
        public static implicit operator double(nfloat value) => value.v;
        public static explicit operator float(nfloat value) => (float)value.v;
        public static explicit operator int(nfloat value) => (int)value.v;

        public static nfloat operator -(nfloat a) => new(-a.v);
        public static nfloat operator +(nfloat a, nfloat b) => new(a.v + b.v);
        public static nfloat operator -(nfloat a, nfloat b) => new(a.v - b.v);
        public static nfloat operator *(nfloat a, nfloat b) => new(a.v * b.v);
        public static nfloat operator /(nfloat a, nfloat b) => new(a.v / b.v);
        public static bool operator ==(nfloat a, nfloat b) => a.v == b.v;
        public static bool operator !=(nfloat a, nfloat b) => a.v != b.v;
        public static bool operator <(nfloat a, nfloat b) => a.v < b.v;
        public static bool operator >(nfloat a, nfloat b) => a.v > b.v;
        public static bool operator <=(nfloat a, nfloat b) => a.v <= b.v;
        public static bool operator >=(nfloat a, nfloat b) => a.v >= b.v;

        public bool Equals(nfloat other) => v.Equals(other.v);
        public override bool Equals(object obj) => obj is nfloat n && v.Equals(n.v);
        public override int GetHashCode() => v.GetHashCode();
        public override string ToString() => v.ToString();
    }
}

namespace ObjCRuntime
{
    public class Selector
    {
        public Selector(string name) { Name = name; }
        public string Name { get; }
        public override string ToString() => Name;
    }
}

namespace CoreFoundation
{
    public class DispatchQueue
    {
        /// <summary>
        /// Only stores the label: no queue is made, unlike CoreFoundation's DispatchQueue, which
        /// creates a serial dispatch queue.
        /// </summary>
        public DispatchQueue(string label) { Label = label; }
        public string Label { get; }
    }
}

namespace CoreAnimation
{
    public class CALayer : NSObject
    {
        public CGRect Frame { get; set; }
        public CALayer[] Sublayers { get; set; }
    }
}
