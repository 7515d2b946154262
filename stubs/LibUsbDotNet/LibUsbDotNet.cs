// Replacement for LibUsbDotNet over libusb-1.0 (Debian's libusb-1.0-0): only the members
// that src/Read.Write.cs calls, each doing its work through libusb.
using System;
using System.Runtime.InteropServices;
using LibUsbDotNet.Main;

namespace LibUsbDotNet.Main
{
    public class UsbDeviceFinder
    {
        public UsbDeviceFinder(int vid, int pid)
        {
            Vid = vid;
            Pid = pid;
        }

        public int Vid { get; }
        public int Pid { get; }
    }

    // None, or a failed transfer's libusb error code.
    public enum ErrorCode
    {
        None = 0
    }

    /// <summary>
    /// Only Ep01 is defined in this stub, while LibUsbDotNet's ReadEndpointID also names Ep02
    /// through Ep15.
    /// </summary>
    public enum ReadEndpointID : byte
    {
        Ep01 = 0x81
    }

    /// <summary>
    /// As with reading, only Ep01 is defined in this stub, while LibUsbDotNet's WriteEndpointID
    /// names Ep02 through Ep15 as well.
    /// </summary>
    public enum WriteEndpointID : byte
    {
        Ep01 = 0x01
    }
}

// Read.Write.cs only imports this namespace; a namespace stands in metadata only with a type in it.
namespace LibUsbDotNet.Descriptors
{
    internal static class Descriptors { }
}

namespace LibUsbDotNet
{
    internal static class LibUsb
    {
        private const string Lib = "libusb-1.0.so.0";

        [DllImport(Lib)] public static extern int libusb_init(out IntPtr ctx);
        [DllImport(Lib)] public static extern void libusb_exit(IntPtr ctx);
        [DllImport(Lib)] public static extern IntPtr libusb_open_device_with_vid_pid(IntPtr ctx, ushort vid, ushort pid);
        [DllImport(Lib)] public static extern void libusb_close(IntPtr handle);
        [DllImport(Lib)] public static extern int libusb_set_configuration(IntPtr handle, int configuration);
        [DllImport(Lib)] public static extern int libusb_claim_interface(IntPtr handle, int interfaceNumber);
        [DllImport(Lib)] public static extern int libusb_release_interface(IntPtr handle, int interfaceNumber);
        [DllImport(Lib)] public static extern unsafe int libusb_bulk_transfer(IntPtr handle, byte endpoint, byte* data, int length, out int transferred, uint timeout);
    }

    public interface IUsbDevice
    {
        bool SetConfiguration(byte config);
        bool ClaimInterface(int interfaceID);
        bool ReleaseInterface(int interfaceID);
    }

    // A libusb device is a whole device: it can select its configuration and claim interfaces.
    public class UsbDevice : IUsbDevice
    {
        private static IntPtr context;
        private IntPtr handle;

        private UsbDevice(IntPtr handle)
        {
            this.handle = handle;
        }

        public bool IsOpen => handle != IntPtr.Zero;

        public static UsbDevice OpenUsbDevice(UsbDeviceFinder finder)
        {
            if (context == IntPtr.Zero && LibUsb.libusb_init(out context) != 0)
                return null;
            // A finder matches the device whose ids equal its own; no USB id lies outside 0..0xffff.
            if (finder.Vid != (ushort)finder.Vid || finder.Pid != (ushort)finder.Pid)
                return null;
            IntPtr handle = LibUsb.libusb_open_device_with_vid_pid(context, (ushort)finder.Vid, (ushort)finder.Pid);
            return handle == IntPtr.Zero ? null : new UsbDevice(handle);
        }

        public static void Exit()
        {
            if (context != IntPtr.Zero)
                LibUsb.libusb_exit(context);
            context = IntPtr.Zero;
        }

        public bool Close()
        {
            LibUsb.libusb_close(handle);
            handle = IntPtr.Zero;
            return true;
        }

        public bool SetConfiguration(byte config) => LibUsb.libusb_set_configuration(handle, config) == 0;

        public bool ClaimInterface(int interfaceID) => LibUsb.libusb_claim_interface(handle, interfaceID) == 0;

        public bool ReleaseInterface(int interfaceID) => LibUsb.libusb_release_interface(handle, interfaceID) == 0;

        public UsbEndpointReader OpenEndpointReader(ReadEndpointID readEndpointID) => new UsbEndpointReader(handle, (byte)readEndpointID);

        public UsbEndpointWriter OpenEndpointWriter(WriteEndpointID writeEndpointID) => new UsbEndpointWriter(handle, (byte)writeEndpointID);
    }

    public abstract class UsbEndpointBase
    {
        private readonly IntPtr handle;
        private readonly byte endpoint;

        protected UsbEndpointBase(IntPtr handle, byte endpoint)
        {
            this.handle = handle;
            this.endpoint = endpoint;
        }

        // One bulk transfer into or out of buffer[offset .. offset + count].
        protected unsafe ErrorCode Transfer(byte[] buffer, int offset, int count, int timeout, out int transferLength)
        {
            fixed (byte* data = buffer.AsSpan(offset, count))
                return (ErrorCode)LibUsb.libusb_bulk_transfer(handle, endpoint, data, count, out transferLength, (uint)timeout);
        }
    }

    public class UsbEndpointReader : UsbEndpointBase
    {
        internal UsbEndpointReader(IntPtr handle, byte endpoint) : base(handle, endpoint) { }

        public ErrorCode Read(byte[] buffer, int offset, int count, int timeout, out int transferLength) =>
            Transfer(buffer, offset, count, timeout, out transferLength);
    }

    public class UsbEndpointWriter : UsbEndpointBase
    {
        internal UsbEndpointWriter(IntPtr handle, byte endpoint) : base(handle, endpoint) { }

        public ErrorCode Write(byte[] buffer, int offset, int count, int timeout, out int transferLength) =>
            Transfer(buffer, offset, count, timeout, out transferLength);
    }
}
