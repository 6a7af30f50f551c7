using System;
using System.Runtime.InteropServices;

namespace CommunityInstaller
{
    /// <summary>
    /// A Win32 resource embedded in the running executable, such as the package in RT_RCDATA ("#10").
    /// </summary>
    public class Resource
    {
        private readonly string _name;
        private readonly string _type;

        public Resource(string name, string type)
        {
            _name = name;
            _type = type;
        }

        public bool Exists() => Find() != IntPtr.Zero;

        public byte[] ReadAll()
        {
            var module = NativeMethods.GetModuleHandle(null);
            var info = Find();
            if (info == IntPtr.Zero)
                throw new InvalidOperationException($"Resource {_name} not found");
            var size = NativeMethods.SizeofResource(module, info);
            var data = NativeMethods.LockResource(NativeMethods.LoadResource(module, info));
            var bytes = new byte[size];
            Marshal.Copy(data, bytes, 0, (int)size);
            return bytes;
        }

        private IntPtr Find() => NativeMethods.FindResource(NativeMethods.GetModuleHandle(null), _name, _type);

        private static class NativeMethods
        {
            [DllImport("kernel32", CharSet = CharSet.Unicode)]
            public static extern IntPtr GetModuleHandle(string moduleName);

            [DllImport("kernel32", CharSet = CharSet.Unicode)]
            public static extern IntPtr FindResource(IntPtr module, string name, string type);

            [DllImport("kernel32")]
            public static extern uint SizeofResource(IntPtr module, IntPtr resourceInfo);

            [DllImport("kernel32")]
            public static extern IntPtr LoadResource(IntPtr module, IntPtr resourceInfo);

            [DllImport("kernel32")]
            public static extern IntPtr LockResource(IntPtr resourceData);
        }
    }
}
