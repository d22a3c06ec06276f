// The far end of a serial cable, for the stand-ins of the program's serial devices (scale, pole
// display, cash drawer): a pseudo-terminal pair. The program opens the slave side (Path) as its
// serial port; the device reads and writes the master side. The modem lines the program sets on
// open are answered by stubs/serial/ptylines.c, which the test host loads with LD_PRELOAD.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

public abstract class PtyPort : IDisposable
{
    [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
    [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
    [DllImport("libc", SetLastError = true)] static extern int ptsname_r(int fd, StringBuilder buf, IntPtr len);
    [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
    [DllImport("libc")] static extern int close(int fd);
    [DllImport("libc")] static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc")] static extern void cfmakeraw(byte[] termios);
    [DllImport("libc")] static extern int tcsetattr(int fd, int when, byte[] termios);
    const int O_RDWR = 2, O_NOCTTY = 0x100;

    readonly FileStream _master;
    readonly int _slave;
    volatile bool _stopped;

    /// <summary>The serial port name the program is given: the slave side, e.g. /dev/pts/3.</summary>
    public readonly string Path;

    protected PtyPort()
    {
        _master = new FileStream("/dev/ptmx", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
        int fd = (int)_master.SafeFileHandle.DangerousGetHandle();
        var name = new StringBuilder(128);
        if (grantpt(fd) != 0 || unlockpt(fd) != 0 || ptsname_r(fd, name, (IntPtr)name.Capacity) != 0)
            throw new IOException("no pseudo-terminal: errno " + Marshal.GetLastWin32Error());
        Path = name.ToString();
        // Held open so the line stays up between the program's opens of the port (a master side
        // whose slave is closed reads as an I/O error).
        _slave = open(Path, O_RDWR | O_NOCTTY);
        // A raw line, as a serial port is: no echo of what the device sends before the program
        // has opened the port and set its own mode.
        var mode = new byte[256];
        if (tcgetattr(_slave, mode) == 0) { cfmakeraw(mode); tcsetattr(_slave, 0, mode); }
        new Thread(Listen) { IsBackground = true, Name = "pty " + Path }.Start();
    }

    /// <summary>Bytes the program wrote to the port, as they arrive.</summary>
    protected abstract void Received(byte[] data);

    /// <summary>Bytes to the program, as the device sends them down the line.</summary>
    protected void Send(byte[] data)
    {
        lock (_master) { _master.Write(data, 0, data.Length); _master.Flush(); }
    }

    void Listen()
    {
        var buf = new byte[512];
        while (!_stopped)
        {
            try
            {
                int n = _master.Read(buf, 0, buf.Length);
                if (n <= 0) return;
                var data = new byte[n];
                Array.Copy(buf, data, n);
                Received(data);
            }
            catch (Exception) { return; }   // the line closed (or the device was put away)
        }
    }

    /// <summary>Waits (up to <paramref name="ms"/>) until <paramref name="done"/> holds.</summary>
    protected static bool Until(Func<bool> done, int ms)
    {
        DateTime end = DateTime.Now.AddMilliseconds(ms);
        while (!done()) { if (DateTime.Now > end) return false; Thread.Sleep(20); }
        return true;
    }

    public virtual void Dispose()
    {
        _stopped = true;
        close(_slave);
        try { _master.Dispose(); } catch { }
    }
}
