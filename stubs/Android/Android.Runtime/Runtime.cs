// Stand-in for Android.Runtime (Mono.Android): JNI handle ownership, the app's Resource class and its id refresh.
using System;

namespace Android.Runtime
{
    public enum JniHandleOwnership
    {
        DoNotTransfer = 0,
        TransferLocalRef = 1,
        TransferGlobalRef = 2,
    }

    /// <summary>
    /// Names the app's Resource class; the stand-in finds the app's resources through it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ResourceDesignerAttribute : Attribute
    {
        public ResourceDesignerAttribute(string fullName)
        {
            FullName = fullName;
        }

        public string FullName { get; }

        public bool IsApplication { get; set; }
    }

    /// <summary>
    /// On Android this copies library resource ids into the app's Resource class. Here the app's
    /// Resource class is the only one, so its ids already are the final ones.
    /// </summary>
    public static class ResourceIdManager
    {
        public static void UpdateIdValues()
        {
        }
    }
}
