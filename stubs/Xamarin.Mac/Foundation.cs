// Stand-in for Xamarin.Mac's Foundation (headless), written from the callers in this repository: the
// Register/Export/Outlet/Action attributes, NSObject (BeginInvokeOnMainThread queues on NSApplication's main-thread
// queue), NSString, NSNumber, NSData, NSUrl, NSDictionary; NSBundle.MainBundle reads Info.plist from the current
// directory (then the app's).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace Foundation;

[AttributeUsage(AttributeTargets.Class)]
public class RegisterAttribute : Attribute
{
    public RegisterAttribute(string name) { Name = name; }
    public string Name { get; }
}

[AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor)]
public class ExportAttribute : Attribute
{
    public ExportAttribute(string selector) { Selector = selector; }
    public string Selector { get; }
}

[AttributeUsage(AttributeTargets.Method)]
public class ActionAttribute : ExportAttribute
{
    public ActionAttribute(string selector) : base(selector) { }
}

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public class OutletAttribute : Attribute { }

public class NSObject : IDisposable
{
    static long lastHandle;

    /// <summary>
    /// Handle is a counter value in this stub, not a native object pointer as in Xamarin.Mac.
    /// </summary>
    public NSObject() { Handle = (IntPtr)Interlocked.Increment(ref lastHandle); }
    public NSObject(IntPtr handle) { Handle = handle != IntPtr.Zero ? handle : (IntPtr)Interlocked.Increment(ref lastHandle); }
    public NSObject(NSCoder coder) : this() { }

    public IntPtr Handle { get; }
    public NSObject Self => this;

    public virtual void AwakeFromNib() { }

    /// <summary>
    /// Dispose does nothing here, unlike Xamarin.Mac, where it releases the native reference.
    /// </summary>
    public void Dispose() { }

    public void BeginInvokeOnMainThread(Action action) => AppKit.NSApplication.PostToMainThread(action);
    public void InvokeOnMainThread(Action action) => AppKit.NSApplication.InvokeOnMainThreadAndWait(action);

    /// <summary>
    /// Null gives null here, where Xamarin.Mac's FromObject gives NSNull.Null.
    /// </summary>
    public static NSObject FromObject(object obj) => obj switch
    {
        null => null,
        NSObject o => o,
        string s => new NSString(s),
        bool or int or long or float or double or decimal => new NSNumber(obj),
        _ => throw new ArgumentException("Don't know how to convert " + obj.GetType() + " to an NSObject"),
    };
}

public class NSString : NSObject
{
    readonly string value;
    public NSString(string str) { value = str ?? ""; }
    public override string ToString() => value;
    public override bool Equals(object obj) => obj is NSString s && s.value == value;
    public override int GetHashCode() => value.GetHashCode();
}

public class NSNumber : NSObject
{
    readonly object value;
    public NSNumber(object value) { this.value = value; }
    public override string ToString() => value is bool b ? (b ? "1" : "0") : Convert.ToString(value, CultureInfo.InvariantCulture);
}

public enum NSDataBase64EncodingOptions : ulong { None = 0 }
public enum NSDataBase64DecodingOptions : ulong { None = 0 }

public class NSData : NSObject
{
    readonly byte[] bytes;
    protected NSData(byte[] data) { bytes = data ?? new byte[0]; }

    public NSData(string base64String, NSDataBase64DecodingOptions options) { bytes = Convert.FromBase64String(base64String.Trim()); }

    public static NSData FromArray(byte[] buffer) => new NSData((byte[])buffer.Clone());
    public static NSData FromFile(string path) => File.Exists(path) ? new NSData(File.ReadAllBytes(path)) : null;

    public nuint Length => (nuint)bytes.Length;
    public byte[] ToArray() => (byte[])bytes.Clone();
    public Stream AsStream() => new MemoryStream(bytes, false);
    public string GetBase64EncodedString(NSDataBase64EncodingOptions options) => Convert.ToBase64String(bytes);
}

public class NSUrl : NSObject
{
    public NSUrl(string urlString) { AbsoluteString = urlString ?? ""; }
    public static NSUrl FromFilename(string path) => new NSUrl(new Uri(System.IO.Path.GetFullPath(path)).AbsoluteUri);

    public string AbsoluteString { get; }
    public string Path => !Uri.TryCreate(AbsoluteString, UriKind.Absolute, out var uri) ? AbsoluteString
        : uri.IsFile ? uri.LocalPath : Uri.UnescapeDataString(uri.AbsolutePath);
    public override string ToString() => AbsoluteString;
}

public class NSUrlRequest : NSObject
{
    public NSUrlRequest(NSUrl url) { Url = url; }
    public NSUrl Url { get; }
}

public class NSDictionary : NSObject
{
    internal readonly Dictionary<string, NSObject> Entries = new();
    public NSObject this[string key] => key != null && Entries.TryGetValue(key, out var v) ? v : null;

    // An XML property list's <dict>: <key>s with values as NSString (<true/> as "true"), nested dicts.
    internal static NSDictionary FromPlist(XElement dict)
    {
        var result = new NSDictionary();
        foreach (var e in dict?.Elements("key") ?? new XElement[0])
            if (e.ElementsAfterSelf().FirstOrDefault() is XElement v && v.Name != "key")
                result.Entries[e.Value] = v.Name == "dict" ? FromPlist(v) : new NSString(v.IsEmpty ? v.Name.LocalName : v.Value);
        return result;
    }
}

public class NSBundle : NSObject
{
    NSDictionary info;
    public static NSBundle MainBundle { get; } = new();

    public NSDictionary InfoDictionary => info ??= NSDictionary.FromPlist(
        new[] { Environment.CurrentDirectory, AppDomain.CurrentDomain.BaseDirectory }.Select(d => System.IO.Path.Combine(d, "Info.plist"))
            .Where(File.Exists).Select(p => XDocument.Load(p).Root?.Element("dict")).FirstOrDefault());
}

public class NSCoder : NSObject { }

public class NSNotification : NSObject
{
    internal NSNotification(string name) { Name = name; }
    public string Name { get; }
}
