// Stand-in for the phone: its USB serial port (a pty linked as COMn in the working folder, with
// async-HDLC framing), and the device-arrival broadcast to the X display (WM_DEVICECHANGE).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace PhoneStandIn
{
    // Async HDLC as src/pkt_buffer.cs builds it: 0x7E, escaped payload and CRC (low byte first), 0x7E.
    public static class Hdlc
    {
        public static ushort Crc(byte[] data, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int b = 0; b < 8; b++)
                    crc = (ushort)(((crc & 1) != 0) ? ((crc >> 1) ^ 0x8408) : (crc >> 1));
            }
            return (ushort)~crc;
        }

        public static byte[] Frame(byte[] payload)
        {
            ushort fcs = Crc(payload, payload.Length);
            List<byte> f = new List<byte>(payload.Length + 8) { 0x7E };
            foreach (byte b in payload) Put(f, b);
            Put(f, (byte)fcs);
            Put(f, (byte)(fcs >> 8));
            f.Add(0x7E);
            return f.ToArray();
        }

        static void Put(List<byte> f, byte b)
        {
            if (b == 0x7E || b == 0x7D) { f.Add(0x7D); f.Add((byte)(b ^ 0x20)); }
            else f.Add(b);
        }
    }

    // A pty playing the phone's COM port. The reader thread deframes requests and hands each good
    // payload to the handler; its reply is framed and written ~5 ms later by the writer thread.
    public sealed class PtyPort
    {
        const int O_RDWR = 2, O_NOCTTY = 0x100, O_NONBLOCK = 0x800, F_GETFL = 3, F_SETFL = 4;
        const int TCSANOW = 0, POLLIN = 1, EINTR = 4, EAGAIN = 11;
        public const int ReplyDelayMs = 5;

        [StructLayout(LayoutKind.Sequential)]
        struct PollFd { public int fd; public short events; public short revents; }

        [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
        [DllImport("libc", SetLastError = true)] static extern int ptsname_r(int fd, byte[] buf, UIntPtr len);
        [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] static extern IntPtr read(int fd, byte[] buf, UIntPtr count);
        [DllImport("libc", SetLastError = true)] static extern IntPtr write(int fd, byte[] buf, UIntPtr count);
        [DllImport("libc", SetLastError = true)] static extern int poll([In, Out] PollFd[] fds, ulong nfds, int timeout);
        [DllImport("libc", SetLastError = true)] static extern int fcntl(int fd, int cmd, int arg);
        [DllImport("libc", SetLastError = true)] static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] static extern void cfmakeraw(byte[] termios);
        [DllImport("libc", SetLastError = true)] static extern int tcsetattr(int fd, int action, byte[] termios);
        [DllImport("libc", SetLastError = true)] static extern int symlink(string target, string linkpath);

        public readonly string Name;      // "COM12"
        public readonly string SlavePath; // "/dev/pts/3"
        readonly int master, slave;
        readonly Func<byte[], byte[]> handler;
        readonly BlockingCollection<KeyValuePair<DateTime, byte[]>> replies = new BlockingCollection<KeyValuePair<DateTime, byte[]>>();
        readonly Thread reader, writer;
        volatile bool stopping;

        public PtyPort(string name, Func<byte[], byte[]> handler)
        {
            Name = name;
            this.handler = handler;
            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new IOException("openpt failed, errno " + Marshal.GetLastWin32Error());
            byte[] nameBuf = new byte[128];
            if (ptsname_r(master, nameBuf, (UIntPtr)nameBuf.Length) != 0) throw new IOException("ptsname failed");
            SlavePath = Encoding.ASCII.GetString(nameBuf, 0, Array.IndexOf(nameBuf, (byte)0));
            // Our own slave fd stays open while the port exists: a master with no slave open reads EIO.
            slave = open(SlavePath, O_RDWR | O_NOCTTY);
            if (slave < 0) throw new IOException("open " + SlavePath + " failed, errno " + Marshal.GetLastWin32Error());
            byte[] tio = new byte[256];   // struct termios is 60 bytes on Linux
            if (tcgetattr(slave, tio) != 0) throw new IOException("tcgetattr failed");
            cfmakeraw(tio);               // no echo, no CR/LF translation
            if (tcsetattr(slave, TCSANOW, tio) != 0) throw new IOException("tcsetattr failed");
            fcntl(master, F_SETFL, fcntl(master, F_GETFL, 0) | O_NONBLOCK);

            RemoveLink(name);
            if (symlink(SlavePath, name) != 0) throw new IOException("symlink " + name + " failed, errno " + Marshal.GetLastWin32Error());

            reader = new Thread(ReadLoop) { IsBackground = true, Name = name + " reader" };
            writer = new Thread(WriteLoop) { IsBackground = true, Name = name + " writer" };
            reader.Start();
            writer.Start();
        }

        // Unplug: stop both threads, close master and slave, remove the COMn link.
        public void Close()
        {
            stopping = true;
            replies.CompleteAdding();
            reader.Join(2000);
            writer.Join(2000);
            close(master);
            close(slave);
            RemoveLink(Name);
        }

        // Removes ./NAME if it is a link to a pty (one this program made); anything else is left.
        public static bool RemoveLink(string name)
        {
            try
            {
                Mono.Unix.UnixSymbolicLinkInfo link = new Mono.Unix.UnixSymbolicLinkInfo(name);
                if (link.Exists && link.IsSymbolicLink && link.ContentsPath.StartsWith("/dev/pts/"))
                {
                    link.Delete();
                    return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        void ReadLoop()
        {
            byte[] buf = new byte[8192];
            PollFd[] pfd = new PollFd[1];
            List<byte> frame = new List<byte>();
            bool gathering = false, escape = false;
            while (!stopping)
            {
                pfd[0].fd = master; pfd[0].events = POLLIN; pfd[0].revents = 0;
                if (poll(pfd, 1, 100) <= 0) continue;
                long n = (long)read(master, buf, (UIntPtr)buf.Length);
                if (n <= 0)
                {
                    int err = Marshal.GetLastWin32Error();
                    if (n < 0 && err != EAGAIN && err != EINTR) Thread.Sleep(50);
                    continue;
                }
                for (int i = 0; i < n; i++)
                {
                    byte b = buf[i];
                    if (b == 0x7E)
                    {
                        // A flag ends a frame and may also open the next one; an empty gather restarts.
                        if (gathering && frame.Count > 0) Deliver(frame.ToArray());
                        frame.Clear();
                        gathering = true;
                        escape = false;
                    }
                    else if (!gathering) { }                       // hunting for the first flag
                    else if (b == 0x7D) escape = true;
                    else { frame.Add(escape ? (byte)(b ^ 0x20) : b); escape = false; }
                }
            }
        }

        void Deliver(byte[] raw)
        {
            if (raw.Length < 3) return;
            ushort fcs = Hdlc.Crc(raw, raw.Length - 2);
            if (raw[raw.Length - 2] != (byte)fcs || raw[raw.Length - 1] != (byte)(fcs >> 8))
            {
                Program.Log(Name + ": dropped a frame with a bad CRC (" + raw.Length + " bytes)");
                return;
            }
            byte[] payload = new byte[raw.Length - 2];
            Array.Copy(raw, payload, payload.Length);
            byte[] reply;
            try { reply = handler(payload); }
            catch (Exception e) { Program.Log(Name + ": handler error " + e.Message); return; }
            if (reply != null && !stopping)
            {
                try { replies.Add(new KeyValuePair<DateTime, byte[]>(DateTime.UtcNow.AddMilliseconds(ReplyDelayMs), Hdlc.Frame(reply))); }
                catch (InvalidOperationException) { }           // closing
            }
        }

        void WriteLoop()
        {
            foreach (KeyValuePair<DateTime, byte[]> item in replies.GetConsumingEnumerable())
            {
                TimeSpan wait = item.Key - DateTime.UtcNow;
                if (wait > TimeSpan.Zero) Thread.Sleep(wait);
                byte[] data = item.Value;
                int done = 0;
                DateTime giveUp = DateTime.UtcNow.AddSeconds(3);
                while (done < data.Length && !stopping)
                {
                    byte[] rest = new byte[data.Length - done];
                    Array.Copy(data, done, rest, 0, rest.Length);
                    long n = (long)write(master, rest, (UIntPtr)rest.Length);
                    if (n > 0) { done += (int)n; continue; }
                    if (DateTime.UtcNow > giveUp) { Program.Log(Name + ": reply dropped, nobody reads the port"); break; }
                    Thread.Sleep(2);                             // pty buffer full (EAGAIN)
                }
            }
        }
    }

    // WM_DEVICECHANGE/DBT_DEVICEARRIVAL as Windows broadcasts it: Mono's Windows Forms turns an X
    // ClientMessage of type _SWF_PostMessageAtom into that message for the window's WndProc.
    public static class X11
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int ErrorHandler(IntPtr display, IntPtr errorEvent);

        [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr display);
        [DllImport("libX11.so.6")] static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
        [DllImport("libX11.so.6")] static extern IntPtr XDefaultRootWindow(IntPtr display);
        [DllImport("libX11.so.6")] static extern int XQueryTree(IntPtr display, IntPtr w, out IntPtr root, out IntPtr parent, out IntPtr children, out int count);
        [DllImport("libX11.so.6")] static extern int XFree(IntPtr data);
        [DllImport("libX11.so.6")] static extern int XSendEvent(IntPtr display, IntPtr w, bool propagate, IntPtr mask, long[] ev);
        [DllImport("libX11.so.6")] static extern int XFlush(IntPtr display);
        [DllImport("libX11.so.6")] static extern IntPtr XSetErrorHandler(ErrorHandler handler);

        const int WM_DEVICECHANGE = 0x219, DBT_DEVICEARRIVAL = 0x8000;
        // Windows may vanish while the tree is walked: ignore X errors instead of exiting.
        static readonly ErrorHandler IgnoreErrors = (d, e) => 0;
        static bool handlerSet;

        // Returns how many windows were sent the message; 0 and no error when there is no display.
        public static int BroadcastDeviceArrival()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))) return 0;
            try
            {
                if (!handlerSet) { XSetErrorHandler(IgnoreErrors); handlerSet = true; }
                IntPtr display = XOpenDisplay(IntPtr.Zero);
                if (display == IntPtr.Zero) return 0;
                IntPtr atom = XInternAtom(display, "_SWF_PostMessageAtom", false);
                List<IntPtr> windows = new List<IntPtr>();
                Walk(display, XDefaultRootWindow(display), windows);
                foreach (IntPtr w in windows)
                {
                    long[] ev = new long[24];               // XEvent on 64-bit, as longs
                    ev[0] = 33;                             // ClientMessage
                    ev[2] = 1;                              // send_event
                    ev[3] = display.ToInt64();
                    ev[4] = w.ToInt64();
                    ev[5] = atom.ToInt64();
                    ev[6] = 32;                             // format
                    ev[7] = w.ToInt64();                    // hwnd
                    ev[8] = WM_DEVICECHANGE;
                    ev[9] = DBT_DEVICEARRIVAL;
                    ev[10] = 0;                             // lParam
                    XSendEvent(display, w, false, IntPtr.Zero, ev);
                }
                XFlush(display);
                XCloseDisplay(display);
                return windows.Count;
            }
            catch (Exception e)
            {
                Program.Log("broadcast failed: " + e.Message);
                return 0;
            }
        }

        static void Walk(IntPtr display, IntPtr window, List<IntPtr> into)
        {
            IntPtr root, parent, children;
            int count;
            if (XQueryTree(display, window, out root, out parent, out children, out count) == 0) return;
            IntPtr[] kids = new IntPtr[count];
            if (count > 0) Marshal.Copy(children, kids, 0, count);
            if (children != IntPtr.Zero) XFree(children);
            foreach (IntPtr kid in kids)
            {
                into.Add(kid);
                Walk(display, kid, into);
            }
        }
    }
}
