// Stand-in for Android's Java interop types on this machine.
using System;

namespace Java.Lang
{
    /// <summary>
    /// Java interop types with no Java peer: Dispose does nothing here, whereas Xamarin's
    /// Java.Lang.Object releases its Java handle.
    /// </summary>
    public class Object : IDisposable
    {
        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}

namespace Java.IO
{
    public class IOException : System.Exception
    {
        public IOException(string message = null) : base(message)
        {
        }
    }
}

namespace Java.Util
{
    public sealed class UUID : Java.Lang.Object
    {
        private readonly Guid value;

        private UUID(Guid value)
        {
            this.value = value;
        }

        public static UUID FromString(string name) => new UUID(Guid.Parse(name));

        public override bool Equals(object obj) => obj is UUID other && other.value == value;

        public override int GetHashCode() => value.GetHashCode();
    }

    public sealed class Locale : Java.Lang.Object
    {
        public static Locale Default => new Locale { Language = StandIn.Phone.Language };

        public string Language { get; private set; }
    }
}
