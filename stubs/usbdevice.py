# Stand-in for the USB device that the bridge drives (VID 0x0471, PID 0x1700 unless given; config 1,
# interface 0, bulk endpoints 0x01 OUT and 0x81 IN): a loopback device emulated with umockdev,
# which answers libusb's usbdevfs ioctls. What is written to 0x01 is read back from 0x81.
# Usage: /usr/bin/python3 stubs/usbdevice.py [VID PID] -- COMMAND...
# Runs COMMAND with umockdev's preload on this device and exits with its exit code.
import errno
import os
import struct
import subprocess
import sys
import threading

import gi
gi.require_version('UMockdev', '1.0')
from gi.repository import UMockdev

NODE = '/dev/bus/usb/001/001'
DESCRIPTORS = ('1201000200000040%s000100000001' '090220000101008032'
               '0904000002ff000000' '07050102400000' '07058102400000')
DEVICE = '''P: /devices/usb1/1-1
N: bus/usb/001/001
E: SUBSYSTEM=usb
E: DEVTYPE=usb_device
E: DEVNAME=%s
A: busnum=1\\n
A: devnum=1\\n
H: descriptors=%s
'''


def ioc(direction, nr, size):
    return direction << 30 | size << 16 | ord('U') << 8 | nr


GET_CAPABILITIES = ioc(2, 26, 4)
SETCONFIGURATION = ioc(2, 5, 4)
CLAIMINTERFACE = ioc(2, 15, 4)
RELEASEINTERFACE = ioc(2, 16, 4)
SUBMITURB = ioc(2, 10, 56)
DISCARDURB = ioc(0, 11, 0)
REAPURBNDELAY = ioc(1, 13, 8)
# zero packet, bulk continuation, no packet size limit: a bulk transfer is one URB
CAPABILITIES = 7


# struct usbdevfs_urb on 64-bit: endpoint at 1, status at 4, buffer at 16, buffer_length at 24,
# actual_length at 28. The node is a regular file, always ready to poll: libusb reaps in a loop.
class Loopback:
    def __init__(self):
        self.lock = threading.Lock()
        self.queue = bytearray()
        self.waiting = []  # IN URBs with their buffers, until the queue has bytes
        self.done = []  # URBs to reap

    def finish(self, urb, status, data=b''):
        urb.update(4, struct.pack('<i', status))
        urb.update(28, struct.pack('<i', len(data)))
        self.done.append(urb)

    def serve(self):
        while self.waiting and self.queue:
            urb, buffer = self.waiting.pop(0)
            data = bytes(self.queue[:len(buffer.retrieve())])
            del self.queue[:len(data)]
            buffer.update(0, data)
            self.finish(urb, 0, data)

    def submit(self, arg):
        urb = arg.resolve(0, 56)
        fields = urb.retrieve()
        endpoint, length = fields[1], struct.unpack_from('<i', fields, 24)[0]
        buffer = urb.resolve(16, length)
        if endpoint == 0x01:
            data = bytes(buffer.retrieve())
            self.queue += data
            self.finish(urb, 0, data)
        elif endpoint == 0x81:
            self.waiting.append((urb, buffer))
        else:
            return -errno.ENOENT
        self.serve()
        return 0

    def reap(self, arg):
        if not self.done:
            return -errno.EAGAIN
        arg.resolve(0, 8).set_ptr(0, self.done.pop(0))
        return 0

    def discard(self, arg):
        address, = struct.unpack('<Q', bytes(arg.retrieve()))
        for urb, buffer in self.waiting:
            if urb.client_addr == address:
                self.waiting.remove((urb, buffer))
                self.finish(urb, -errno.ENOENT)
                return 0
        return -errno.EINVAL

    def handle(self, handler, client):
        request, arg = client.get_request(), client.get_arg()
        with self.lock:
            if request == GET_CAPABILITIES:
                arg.resolve(0, 4).update(0, struct.pack('<I', CAPABILITIES))
                result = 0
            elif request in (SETCONFIGURATION, CLAIMINTERFACE, RELEASEINTERFACE):
                result = 0
            elif request == SUBMITURB:
                result = self.submit(arg)
            elif request == REAPURBNDELAY:
                result = self.reap(arg)
            elif request == DISCARDURB:
                result = self.discard(arg)
            else:
                return False
        client.complete(-1 if result else 0, -result)
        return True


def main(command, vid=0x0471, pid=0x1700):
    testbed = UMockdev.Testbed.new()
    testbed.add_from_string(DEVICE % (NODE, DESCRIPTORS % struct.pack('<HH', vid, pid).hex()))
    device = Loopback()
    handler = UMockdev.IoctlBase()
    handler.connect('handle-ioctl', device.handle)
    testbed.attach_ioctl(NODE, handler)
    preload = ' '.join(filter(None, ['libumockdev-preload.so.0', os.environ.get('LD_PRELOAD')]))
    env = dict(os.environ, UMOCKDEV_DIR=testbed.get_root_dir(), LD_PRELOAD=preload,
               DOTNET_EnableDiagnostics_Debugger='0')
    code = subprocess.call(command, env=env)
    del testbed
    return code


if __name__ == '__main__':
    args = sys.argv[1:]
    ids, command = (args[:args.index('--')], args[args.index('--') + 1:]) if '--' in args else ([], args)
    sys.exit(main(command, *(int(i, 16) for i in ids)))
