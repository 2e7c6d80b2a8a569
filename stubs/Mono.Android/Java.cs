// Stand-in for Mono.Android's Java.Lang, Java.Lang.Reflect, Java.Util and Java.IO types that the app calls.
using System;
using System.IO;
using System.Reflection;

namespace Java.Lang
{
    public interface ICharSequence
    {
    }

    public class Object : IDisposable
    {
        internal object Value;

        public Object()
        {
        }

        internal Object(object value)
        {
            Value = value;
        }

        public Class Class => new Class(GetType());

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        public override string ToString() => Value?.ToString() ?? base.ToString();

        public static explicit operator bool(Object o) => (bool)o.Value;
    }

    public class Class : Object
    {
        private readonly Type type;

        internal Class(Type type)
        {
            this.type = type;
        }

        public Reflect.Method GetMethod(string name)
        {
            var flags = BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            // Matches the name ignoring case and also finds non-public methods. A name with no
            // parameterless match gives null. Java's getMethod is case-sensitive, finds only
            // public methods, and throws NoSuchMethodException when nothing matches.
            var m = type.GetMethod(name, flags, null, Type.EmptyTypes, null);
            return m == null ? null : new Reflect.Method(m);
        }
    }

    public class Integer : Object, IConvertible
    {
        private readonly int v;

        public Integer(int value) : base(value)
        {
            v = value;
        }

        public int IntValue() => v;

        public static explicit operator int(Integer i) => i.v;

        public TypeCode GetTypeCode() => TypeCode.Int32;
        public bool ToBoolean(IFormatProvider p) => Convert.ToBoolean(v);
        public byte ToByte(IFormatProvider p) => Convert.ToByte(v);
        public char ToChar(IFormatProvider p) => Convert.ToChar(v);
        public DateTime ToDateTime(IFormatProvider p) => Convert.ToDateTime(v);
        public decimal ToDecimal(IFormatProvider p) => v;
        public double ToDouble(IFormatProvider p) => v;
        public short ToInt16(IFormatProvider p) => Convert.ToInt16(v);
        public int ToInt32(IFormatProvider p) => v;
        public long ToInt64(IFormatProvider p) => v;
        public sbyte ToSByte(IFormatProvider p) => Convert.ToSByte(v);
        public float ToSingle(IFormatProvider p) => v;
        public string ToString(IFormatProvider p) => v.ToString(p);
        public object ToType(Type t, IFormatProvider p) => Convert.ChangeType(v, t, p);
        public ushort ToUInt16(IFormatProvider p) => Convert.ToUInt16(v);
        public uint ToUInt32(IFormatProvider p) => Convert.ToUInt32(v);
        public ulong ToUInt64(IFormatProvider p) => Convert.ToUInt64(v);
    }

    public class String : Object, ICharSequence
    {
        public String(string s) : base(s)
        {
        }
    }

    public class StringBuilder : Object
    {
        private readonly System.Text.StringBuilder sb;

        public StringBuilder(int capacity)
        {
            sb = new System.Text.StringBuilder(capacity);
        }

        public StringBuilder Append(string s)
        {
            sb.Append(s);
            return this;
        }

        public override string ToString() => sb.ToString();
    }

    public class Thread : Object
    {
        private readonly System.Threading.Thread t = System.Threading.Thread.CurrentThread;

        public static Thread CurrentThread() => new Thread();

        // Java priorities 1..10 (5 normal) mapped onto .NET's five levels.
        public int Priority
        {
            get => 1 + (int)t.Priority * 2;
            // Values round down to the five levels: setting 10 gives Highest (4), which reads back
            // as 9, and setting 6 reads back as 5. Java's getPriority returns the priority that
            // was set.
            set => t.Priority = (System.Threading.ThreadPriority)Math.Clamp((value - 1) / 2, 0, 4);
        }
    }
}

namespace Java.Lang.Reflect
{
    public class Method : Object
    {
        private readonly MethodInfo m;

        internal Method(MethodInfo m)
        {
            this.m = m;
        }

        public Object Invoke(Object obj, params Object[] args)
        {
            var r = m.Invoke(obj, Array.ConvertAll(args ?? new Object[0], a => a?.Value ?? a));
            return r == null ? null : r as Object ?? new Object(r);
        }
    }
}

namespace Java.Util
{
    public class UUID : Java.Lang.Object
    {
        internal readonly Guid Guid;

        internal UUID(Guid guid)
        {
            Guid = guid;
        }

        /// <summary>
        /// Guid.Parse also accepts forms such as unhyphenated or braced text, and throws
        /// FormatException on bad input. Java's UUID.fromString expects the hyphenated form and
        /// throws IllegalArgumentException.
        /// </summary>
        public static UUID FromString(string s) => new UUID(Guid.Parse(s));

        public override string ToString() => Guid.ToString();

        public override bool Equals(object o) => o is UUID u && u.Guid == Guid;

        public override int GetHashCode() => Guid.GetHashCode();
    }

    public class TimeZone : Java.Lang.Object
    {
        public static TimeZone Default { get; set; } = new TimeZone(TimeZoneInfo.Local);

        internal readonly TimeZoneInfo Info;

        private TimeZone(TimeZoneInfo info)
        {
            Info = info;
        }

        // Like Java, an unknown id gives GMT.
        public static TimeZone GetTimeZone(string id) =>
            new TimeZone(TimeZoneInfo.TryFindSystemTimeZoneById(id, out var tz) ? tz : TimeZoneInfo.Utc);
    }
}

namespace Java.IO
{
    public class IOException : System.Exception
    {
        public IOException(string message) : base(message)
        {
        }
    }

    public class File : Java.Lang.Object
    {
        private readonly string path;

        public File(string path)
        {
            this.path = path.Length > 1 ? path.TrimEnd('/') : path;
        }

        public string AbsolutePath => System.IO.Path.GetFullPath(path);

        public string Name => System.IO.Path.GetFileName(path);

        public bool Exists() => System.IO.File.Exists(path) || Directory.Exists(path);

        // Like Java: one level only, false if it exists or the parent is missing.
        public bool Mkdir()
        {
            if (Exists() || !Directory.Exists(System.IO.Path.GetDirectoryName(AbsolutePath)))
            {
                return false;
            }
            Directory.CreateDirectory(path);
            return true;
        }

        public bool SetExecutable(bool on) => SetMode(UnixFileMode.UserExecute, on);

        public bool SetReadable(bool on) => SetMode(UnixFileMode.UserRead, on);

        public bool SetWritable(bool on) => SetMode(UnixFileMode.UserWrite, on);

        private bool SetMode(UnixFileMode bit, bool on)
        {
            if (!Exists())
            {
                return false;
            }
            var mode = System.IO.File.GetUnixFileMode(path);
            System.IO.File.SetUnixFileMode(path, on ? mode | bit : mode & ~bit);
            return true;
        }

        public override string ToString() => path;
    }
}
