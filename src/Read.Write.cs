/*
 * Runs a named-pipe server that lets another process drive one USB device through one-byte
 * commands: 0x00 opens a device by vendor and product id, 0x01 writes bytes to endpoint 1, 0x02
 * reads an exact byte count from endpoint 1, and 0x03 reads up to a byte count. Each request is
 * one command byte followed by its arguments, and each reply begins with a status byte, 0x00
 * meaning success. The open command must come first, because it sets the shared device, reader and
 * writer that the other commands use. The loop only ends through an exception, after which the
 * device is released, closed and the USB library shut down.
 */
using System;
using System.Collections.Generic;
using System.Text;

using LibUsbDotNet;
using LibUsbDotNet.Descriptors;
using LibUsbDotNet.Main;

namespace Examples
{
    class ReadWrite
    {
        /// <summary>
        /// Shared across all commands; replaced each time command 0x00 succeeds and cleaned up in
        /// the finally block of Main.
        /// </summary>
        public static UsbDevice MyUsbDevice;
        public static UsbDeviceFinder MyUsbFinder;
        /// <summary>
        /// Null until command 0x00 succeeds and set back to null when a later open closes the old
        /// device; calling Read or Write while null throws, which the command handlers turn into
        /// status 0xe0.
        /// </summary>
        private static UsbEndpointReader reader;
        private static UsbEndpointWriter writer;
        /// <summary>
        /// Starting ids only; the open command overwrites both before they are used, so a device is
        /// never opened with these values.
        /// </summary>
        private static int vid = 1137;
        private static int pid = 5888;

        // Pipe functions
        [System.Runtime.InteropServices.DllImport("pipecomdll.dll")]
        static extern int openpipeserver([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string name);
        [System.Runtime.InteropServices.DllImport("pipecomdll.dll")]
        static extern int closepipeserver();
        [System.Runtime.InteropServices.DllImport("pipecomdll.dll")]
        static extern int writepipeserver(uint len, byte[] data);
        /// <summary>
        /// Every call here passes equal minimum and maximum lengths, so the caller checks that the
        /// return value equals that length and treats any other value as a short read.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("pipecomdll.dll")]
        static extern int readpipeserver(uint minlen, uint maxlen, byte[] data);

        private string cmdLine = System.Text.RegularExpressions.Regex.Replace(Environment.CommandLine, "^\".+?\"^.*? |^.*? ", "", System.Text.RegularExpressions.RegexOptions.Singleline);

        public static int Main(string[] args)
        {
            // Declared outside the try so the outer catch can put the last USB error code in front
            // of the exception message.
            ErrorCode ec = ErrorCode.None;
            int retVal;

            try
            {
                ///////////////// Pipes
                if (openpipeserver("rwusbirai") < 0) {
                    throw new Exception("Can't create pipe server");
                }

                // The loop has no exit condition; a disconnect, or any exception not caught inside
                // a command, leaves it through the outer catch.
                Console.WriteLine("Started...");
                while (true) {
                    byte []cmd = new byte[1];
                    int readsize = readpipeserver(1, 1, cmd);
                    if (readsize == -1) {
                        throw new Exception("Client disconnected, exiting");
                    }
                    // Return -1 means the client has gone; any other value of zero or below just
                    // restarts the wait for a command byte.
                    if (readsize <= 0) {
                        continue;
                    }
                    // Every branch writes exactly one reply per request, so the client can read
                    // one status byte and then decide whether more data follows.
                    switch (cmd[0])
                    {
                        // Read
                        case 0x03:
                            byte []len3 = new byte[4];
                            if (readpipeserver(4, 4, len3) != 4) {
                                byte []err_len3 = new byte[1];
                                err_len3[0] = 0xfe;
                                writepipeserver(1, err_len3);
                                break;
                            }
                            // BitConverter uses the host's byte order, so the client must send
                            // lengths in that same order.
                            UInt32 plen3 = BitConverter.ToUInt32(len3, 0);
                            // Bytes 0 to 4 are kept for the header: a status byte and a 4-byte
                            // received count, with device data stored from offset 5.
                            byte[] ret3 = new byte[plen3 + 5];
                            int recv3 = 0;
                            try {
                                // Waits at most 1000 ms; a short read is still success here,
                                // unlike command 0x02.
                                ec = reader.Read(ret3, 5, (int)plen3, 1000, out recv3);
                                if (ec != ErrorCode.None) {
                                    byte[] err3 = new byte[1];
                                    err3[0] = 0xa0;
                                    writepipeserver(1, err3);
                                } else {
                                    ret3[0] = 0x00; // OK
                                    // Example: asking for 64 bytes and receiving 10 gives a reply
                                    // of 15 bytes, 0x00, the count 10 as four bytes, then the 10
                                    // data bytes.
                                    BitConverter.GetBytes(recv3).CopyTo(ret3, 1);
                                    writepipeserver((uint)recv3 + 5, ret3);
                                }
                            } catch (Exception) {
                                byte[] err3 = new byte[1];
                                err3[0] = 0xe0;
                                writepipeserver(1, err3);
                            }
                            break;
                        // Read Int
                        case 0x02:
                            byte []len2 = new byte[4];
                            if (readpipeserver(4, 4, len2) != 4) {
                                byte []err_len2 = new byte[1];
                                err_len2[0] = 0xfe;
                                writepipeserver(1, err_len2);
                                break;
                            }
                            UInt32 plen2 = BitConverter.ToUInt32(len2, 0);
                            // One leading byte holds the status; the device data follows from
                            // offset 1.
                            byte[] ret2 = new byte[plen2 + 1];
                            int recv2;
                            try {
                                ec = reader.Read(ret2, 1, (int)plen2, 1000, out recv2);
                                // Any count other than the requested length is treated as failure,
                                // so the client either gets all plen bytes or a single 0xa0 byte.
                                if (ec != ErrorCode.None || recv2 != plen2) {
                                    byte[] err2 = new byte[1];
                                    err2[0] = 0xa0;
                                    writepipeserver(1, err2);
                                } else {
                                    ret2[0] = 0x00; // OK
                                    // The reply has a fixed size of plen plus 1, so the client
                                    // needs no length field to parse it.
                                    writepipeserver(plen2 + 1, ret2);
                                }
                            } catch (Exception) {
                                byte[] err2 = new byte[1];
                                err2[0] = 0xe0;
                                writepipeserver(1, err2);
                            }
                            break;
                        case 0x01:
                            // Write
                            byte []len = new byte[4];
                            if (readpipeserver(4, 4, len) != 4) {
                                byte []err_len = new byte[1];
                                err_len[0] = 0xfe;
                                writepipeserver(1, err_len);
                                break;
                            }
                            UInt32 plen = BitConverter.ToUInt32(len, 0);
                            // Payload bytes follow the 4-byte length on the pipe and must all
                            // arrive in one read, or the command ends with 0xfe.
                            byte[] data = new byte[plen];
                            if (readpipeserver(plen, plen, data) != plen)
                            {
                                byte []err_len = new byte[1];
                                err_len[0] = 0xfe;
                                writepipeserver(1, err_len);
                                break;
                            }
                            int trans;
                            try {
                                ec = writer.Write(data, 0, (int)plen, 1000, out trans);
                                // A partial transfer is reported as failure (0xd0) just like an
                                // error code.
                                if (ec != ErrorCode.None || trans != plen) {
                                    byte[] err = new byte[1];
                                    err[0] = 0xd0;
                                    writepipeserver(1, err);
                                } else {
                                    byte[] err_ok = new byte[1];
                                    err_ok[0] = 0x00;
                                    writepipeserver(1, err_ok);
                                }
                            } catch (Exception) {
                                byte[] err = new byte[1];
                                err[0] = 0xe0;
                                writepipeserver(1, err);
                            }
                            break;
                        // Open command: the client sends a 2-byte vendor id then a 2-byte product
                        // id, each in host byte order.
                        case 0x00:
                            byte[] vids = new byte[2];
                            byte[] pids = new byte[2];

                            if (readpipeserver(2, 2, vids) != 2) {
                                byte []err_len = new byte[1];
                                err_len[0] = 0xfe;
                                writepipeserver(1, err_len);
                                break;
                            }
                            if (readpipeserver(2, 2, pids) != 2) {
                                byte []err_len = new byte[1];
                                err_len[0] = 0xfe;
                                writepipeserver(1, err_len);
                                break;
                            }
                            try {
                                // The new ids are stored before the open is tried, so they stay
                                // changed even when the open then fails.
                                vid = BitConverter.ToUInt16(vids, 0);
                                pid = BitConverter.ToUInt16(pids, 0);

                                // Release and close the device that an earlier open left open.
                                if (MyUsbDevice != null && MyUsbDevice.IsOpen)
                                {
                                    (MyUsbDevice as IUsbDevice)?.ReleaseInterface(0);
                                    // Reader and writer belong to the closed device, so they are
                                    // cleared before new ones are opened.
                                    MyUsbDevice.Close();
                                    reader = null;
                                    writer = null;
                                }

                                // Matches on vendor and product id only, so with several matching
                                // devices attached the library picks which one opens.
                                MyUsbFinder = new UsbDeviceFinder(vid, pid);

                                // Find and open the usb device.
                                MyUsbDevice = UsbDevice.OpenUsbDevice(MyUsbFinder);

                                // If the device is open and ready
                                if (MyUsbDevice == null) throw new Exception("Device Not Found.");

                                // If this is a "whole" usb device (libusb-win32, linux libusb)
                                // it will have an IUsbDevice interface. If not (WinUSB) the 
                                // variable will be null indicating this is an interface of a 
                                // device.
                                IUsbDevice wholeUsbDevice = MyUsbDevice as IUsbDevice;
                                // Configuration 1 and interface 0 are fixed; a device that needs
                                // other values cannot be used through this command.
                                if (!ReferenceEquals(wholeUsbDevice, null))
                                {
                                    // This is a "whole" USB device. Before it can be used, 
                                    // the desired configuration and interface must be selected.

                                    // Select config #1
                                    wholeUsbDevice.SetConfiguration(1);
                                
                                    // Claim interface #0.
                                    wholeUsbDevice.ClaimInterface(0);
                                }
                            
                                // open read endpoint 1.
                                reader = MyUsbDevice.OpenEndpointReader(ReadEndpointID.Ep01);
                            
                                // open write endpoint 1.
                                writer = MyUsbDevice.OpenEndpointWriter(WriteEndpointID.Ep01);

                                // Success is sent only after both endpoints have opened, so a 0x00
                                // reply means reads and writes can start.
                                byte[] err_ok = new byte[1];
                                err_ok[0] = 0x00;
                                writepipeserver(1, err_ok);
                            } catch (Exception) {
                                // Any failure in finding, configuring or opening the device gives
                                // 0xf0, whatever its cause.
                                byte[] err = new byte[1];
                                err[0] = 0xf0;
                                writepipeserver(1, err);
                                break;
                            }
                            break;
                        // Unknown command bytes get 0xff and are otherwise ignored; no arguments
                        // are read for them.
                        default:
                            byte[] err_cmd = new byte[1];
                            err_cmd[0] = 0xff;
                            writepipeserver(1, err_cmd);
                            break;
                    }
                }
            }
            catch (Exception ex) {
                Console.WriteLine();
                // Example: an exception with message "Client disconnected, exiting" while ec is
                // None prints just that message.
                Console.WriteLine((ec != ErrorCode.None ? ec + ":" : String.Empty) + ex.Message);
                retVal = -1;
            }
            finally
            {
                // Runs on every exit path, so the claimed interface is released and the device
                // closed even after an error.
                if (MyUsbDevice != null)
                {
                    if (MyUsbDevice.IsOpen)
                    {
                        // If this is a "whole" usb device (libusb-win32, linux libusb-1.0)
                        // it exposes an IUsbDevice interface. If not (WinUSB) the 
                        // 'wholeUsbDevice' variable will be null indicating this is 
                        // an interface of a device; it does not require or support 
                        // configuration and interface selection.
                        IUsbDevice wholeUsbDevice = MyUsbDevice as IUsbDevice;
                        if (!ReferenceEquals(wholeUsbDevice, null))
                        {
                            // Release interface #0.
                            wholeUsbDevice.ReleaseInterface(0);
                        }

                        MyUsbDevice.Close();
                    }

                    // UsbDevice.Exit is only reached when a device was opened at some point,
                    // because it sits inside this null check.
                    MyUsbDevice = null;

                    // Free usb resources
                    UsbDevice.Exit();
                }
            }
            // Only reachable after the outer catch has set retVal, so the program always returns
            // -1.
            return retVal;
        }
    }
}
